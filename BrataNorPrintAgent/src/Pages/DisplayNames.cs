/*
 * Maps carrier codes and paper-size hints to readable labels. An empty string becomes null, and
 * any other unknown value, null included, passes through unchanged.
 */
namespace BrataNor.PrintAgent.Pages;

/// Turns agent codes into words a worker can read.
public static class DisplayNames
{
    /// <summary>
    /// A null code matches no literal arm, so the discard arm returns null.
    /// </summary>
    public static string? Carrier(string? code) => code switch
    {
        "auspost" => "Australia Post",
        "auspost_mypost" => "MyPost Business",
        "startrack" => "StarTrack",
        "fedex" => "FedEx",
        "tge_ipec" => "Team Global Express",
        "tnt_au" => "TNT",
        "aramex" => "Aramex",
        "dhl_express" => "DHL Express",
        "" => null,
        _ => code,
    };

    public static string? Paper(string? hint) => hint switch
    {
        "100x150" => "100 × 150 mm",
        "" => null,
        _ => hint,
    };
}
