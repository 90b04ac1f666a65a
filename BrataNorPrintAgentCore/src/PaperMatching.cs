using System.Globalization;

namespace BrataNor.PrintAgent.Core;

/// <summary>A paper the current printer offers, measured in the driver's units (hundredths of an inch on most drivers).</summary>
public readonly record struct PaperOption(int Index, double Width, double Height);

/// <summary>
/// A paper choice for one request: the driver's index for the size, and whether the page must
/// be turned to use it.
/// </summary>
public readonly record struct PaperChoice(int Index, bool Landscape, double Width, double Height);

/// <summary>
/// Widths and heights are compared in driver units; unitsPerInch converts the roll width, and tie
/// and shape limits scale with them.
/// </summary>
public static class PaperMatching
{
    /// <summary>The widest label roll, in inches.</summary>
    public const double WidestRollInches = 4.5;

    /// <summary>
    /// Named sizes and sizes with a fixed millimetre value.
    /// </summary>
    private static readonly Dictionary<string, (double Width, double Height)> KnownMm = new(StringComparer.OrdinalIgnoreCase)
    {
        ["100x150"] = (100, 150),
        ["A4"] = (210, 297),
        ["A5"] = (148, 210),
        ["A6"] = (105, 148),
    };

    /// <summary>
    /// Reads a paper-hint string like "4x6", "100x150" or "A4" into a width and height, or
    /// <see langword="null"/> when there is no size to read. Width comes first, no matter the orientation.
    /// </summary>
    public static (double Width, double Height)? ParseHint(string? hint)
    {
        // Null, empty or whitespace-only hints give null.
        string key = hint?.Trim() ?? "";
        if (key.Length == 0)
            return null;
        // Named sizes match case-insensitively, so "a4" works, and yield millimetres; parsed "WxH"
        // hints keep whatever unit they were written in.
        if (KnownMm.TryGetValue(key, out (double Width, double Height) known))
            return known;
        // Lowercasing accepts "4X6", trimming accepts "4 x 6"; anything other than exactly two
        // parts, such as "4x6x1", gives null. Each side must be above 0 and below 10000.
        string[] parts = key.ToLowerInvariant().Split('x');
        return parts.Length == 2
            && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
            && w is > 0 and < 10000 && h is > 0 and < 10000
                ? (w, h)
                : null;
    }

    /// <summary>
    /// Whether a width fits on the widest label roll.
    /// </summary>
    public static bool FitsRoll(double width, double unitsPerInch) => width <= WidestRollInches * unitsPerInch;

    /// <summary>
    /// The paper for a label of <paramref name="targetWidth"/> by <paramref name="targetHeight"/>:
    /// the closest unturned size first, and for a landscape label a turned size when no unturned one
    /// matches. A label wider than the roll may match any paper. A match whose shape is too far off
    /// counts as none.
    /// </summary>
    public static PaperChoice? Nearest(IEnumerable<PaperOption> papers, double targetWidth, double targetHeight,
        double unitsPerInch = 100)
    {
        // Materialised once because Pick may enumerate the papers twice.
        var list = papers as IReadOnlyCollection<PaperOption> ?? [.. papers];
        bool targetLandscape = targetWidth > targetHeight;
        // At 100 units per inch, a tie is within 1 unit, i.e. 0.01 inch.
        double tie = unitsPerInch * 0.01; // closer than this counts as a tie

        // A label wider than the roll may match any paper, turned or not.
        if (!FitsRoll(targetWidth, unitsPerInch))
            return Pick(targetLandscape, _ => true);

        // Unturned papers first; a landscape label may fall back to a turned one.
        return Pick(preferRotated: false, rotate => !rotate)
            ?? (targetLandscape ? Pick(preferRotated: true, rotate => rotate) : null);

        PaperChoice? Pick(bool preferRotated, Func<bool, bool> allow)
        {
            PaperChoice? best = null;
            double bestDiff = double.MaxValue;
            foreach (PaperOption paper in list)
            {
                // Sizes of 1 unit or less are skipped as unusable.
                if (paper.Width <= 1 || paper.Height <= 1)
                    continue;
                // A square paper is never turned; otherwise turn when the paper's orientation
                // differs from the label's. E.g. label 600x400, paper 400x600 is turned and
                // compared as 600x400.
                bool rotate = paper.Width != paper.Height && paper.Width > paper.Height != targetLandscape;
                if (!allow(rotate))
                    continue;
                (double pw, double ph) = rotate ? (paper.Height, paper.Width) : (paper.Width, paper.Height);
                // Sum of side differences, e.g. label 400x600 on paper 425x550 gives 25 + 50 = 75.
                double diff = Math.Abs(pw - targetWidth) + Math.Abs(ph - targetHeight);
                var candidate = new PaperChoice(paper.Index, rotate, pw, ph);
                // A paper must beat the best by more than the tie margin, so on a plain tie the
                // earlier paper stays.
                if (diff < bestDiff - tie)
                {
                    best = candidate;
                    bestDiff = diff;
                }
                else if (best is { } current && Math.Abs(diff - bestDiff) <= tie
                         && rotate != current.Landscape && rotate == preferRotated)
                {
                    // On a tie between a turned and an unturned match, take the preferred orientation.
                    best = candidate;
                    bestDiff = diff;
                }
            }
            // Too different a shape is no match at all, so the caller falls back rather than printing
            // the label at a wildly wrong size on whatever stock happens to be closest.
            return best is not { } chosen || !ShapeMatches(chosen.Width, targetWidth) || !ShapeMatches(chosen.Height, targetHeight) ? null : chosen;
        }
    }

    /// <summary>
    /// Whether a paper side is near enough to the target side to print at its own size: within 25%.
    /// </summary>
    internal static bool ShapeMatches(double side, double target) => target > 0 && side / target is >= 0.75 and <= 1.25;
}
