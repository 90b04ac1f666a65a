namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Abstraction over at-rest encryption of the pairing token blob, so TokenStore does not depend
/// on a particular key store. PlainTokenProtector stores the blob unchanged.
/// </summary>
public interface ITokenProtector
{
    /// <summary>
    /// Unprotect must invert Protect exactly; TokenStore decodes its output as UTF-8 and treats any
    /// throw as no token.
    /// </summary>
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] stored);
}
