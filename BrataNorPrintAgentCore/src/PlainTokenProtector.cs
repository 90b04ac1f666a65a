namespace BrataNor.PrintAgent.Core;

/// <summary>
/// An ITokenProtector that stores the blob verbatim, with no at-rest encryption.
/// </summary>
public sealed class PlainTokenProtector : ITokenProtector
{
    /// <summary>
    /// Returns the very array it was given, not a copy.
    /// </summary>
    public byte[] Protect(byte[] plain) => plain;
    public byte[] Unprotect(byte[] stored) => stored;
}
