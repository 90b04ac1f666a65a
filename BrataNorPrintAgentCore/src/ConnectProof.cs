using System.Security.Cryptography;
using System.Text;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The connect proof, agent side. The browser proves pairing knowledge by computing
/// HMAC-SHA256 keyed on the token hash over a fresh nonce. Every implementation of this
/// protocol must compute the identical values for the same (token, nonce).
/// </summary>
public static class ConnectProof
{
    // Distinct prefixes keep the key id and the grant from colliding with each other or with
    // the token hash. Byte-exact constants - every other implementation of this protocol copies them.
    const string KeyIdPrefix = "bratanor-print-agent/key-id/v1:";
    /// <summary>
    /// Changing either prefix changes every key id and grant this side computes.
    /// </summary>
    const string GrantPrefix = "bratanor-print-agent/connect/v1:";
    /// <summary>
    /// Key ids keep the first 32 of the 64 lowercase hex characters a SHA-256 digest yields.
    /// </summary>
    public const int KeyIdLength = 32;

    /// <summary>
    /// SHA-256 of the UTF-8 token, lowercase hex. The HMAC key for the grant.
    /// </summary>
    public static string TokenHash(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// The public name for a pairing: the first 32 hex chars of SHA-256 over the token hash
    /// under a distinct prefix.
    /// </summary>
    public static string KeyId(string tokenHash) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(KeyIdPrefix + tokenHash)))[..KeyIdLength];

    /// <summary>
    /// The expected proof: HMAC-SHA256(key = token hash, msg = GrantPrefix + nonce), lowercase hex.
    /// </summary>
    public static string Grant(string tokenHash, string nonce) =>
        Convert.ToHexStringLower(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(tokenHash), Encoding.UTF8.GetBytes(GrantPrefix + nonce)));

    /// <summary>
    /// Compares the presented proof against Grant in constant time.
    /// </summary>
    public static bool GrantMatches(string tokenHash, string nonce, string presented) =>
        FixedTimeEquals(Grant(tokenHash, nonce), presented);

    /// <summary>
    /// Constant-time comparison of the UTF-8 bytes of two strings.
    /// </summary>
    public static bool FixedTimeEquals(string a, string b)
    {
        var left = Encoding.UTF8.GetBytes(a);
        var right = Encoding.UTF8.GetBytes(b);
        // Unequal lengths return at once, so timing can reveal only length; a grant is always 64
        // hex characters.
        return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
    }
}
