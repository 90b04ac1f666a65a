using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The root credential and all of its lifecycle. A token is pure bearer auth: knowing it is the
/// whole of the authority.
///
/// Also owns the volatile facts about the current pairing - whether it is currently being
/// refused, and the browser passes minted against it - because each of them is cleared by the
/// same Store/Clear call.
/// </summary>
public sealed class TokenStore
{
    readonly string _path;
    readonly ITokenProtector _protector;
    readonly BrowserPasses _passes;
    /// <summary>
    /// Read and written without a lock; volatile keeps each read current across threads.
    /// </summary>
    volatile bool _pairingRejected;

    public event EventHandler? Changed;

    public TokenStore(string dataDirectory, ITokenProtector protector, Func<DateTimeOffset>? now = null)
    {
        _path = Path.Combine(dataDirectory, "pairing-token");
        _protector = protector;
        // The optional clock is shared with the passes.
        _passes = new BrowserPasses(now);
    }

    /// <summary>
    /// True once a non-empty token blob is readable.
    /// </summary>
    public bool HasToken => Read() != null;

    /// <summary>
    /// Volatile - never persisted, reset to false on every Store and Clear. While set, the
    /// token and every pass are refused on /print.
    /// </summary>
    public bool PairingRejected => _pairingRejected;

    /// <summary>
    /// Stores trimmed, non-empty token text only; empty text is ignored. Drops every browser
    /// pass and any standing rejection.
    /// </summary>
    public void Store(string token)
    {
        var trimmed = token.Trim();
        // Whitespace-only input returns silently: no write, no Changed, existing passes kept.
        // IsWellFormed is not applied here.
        if (trimmed.Length == 0) return;

        // The file is written before passes are cleared, so if the write throws the old token and
        // its passes stay in force.
        AgentPaths.WriteAtomically(_path, _protector.Protect(Encoding.UTF8.GetBytes(trimmed)));
        _passes.Clear();
        _pairingRejected = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the stored blob, drops every browser pass and returns to an unpaired state.
    /// Fires Changed regardless of whether there was anything there, which makes this a safe
    /// idempotent "just make it unpaired now" call.
    /// </summary>
    public void Clear()
    {
        // A missing file does not throw; other failures are swallowed and leave the old token
        // readable.
        try { File.Delete(_path); } catch { /* nothing to clear */ }
        _passes.Clear();
        _pairingRejected = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null when no blob exists yet, the blob is empty after trimming, or decryption throws - a corrupt or
    /// moved blob is treated the same as not having one, so the UI asks for a token again rather than crashing.
    /// </summary>
    public string? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Trimmed on read too, matching the trimmed form Store writes.
            var plain = Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path))).Trim();
            return plain.Length == 0 ? null : plain;
        }
        catch (Exception ex)
        {
            AgentLog.Write($"TokenStore.Read failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Checks the presented token against the stored one in constant time, so the comparison
    /// does not leak how many leading characters matched. Refuses while the pairing is rejected.
    /// </summary>
    public bool Validate(string? presented)
    {
        if (_pairingRejected) return false;
        var stored = Read();
        // The file is re-read on every call, so a token replaced on disk takes effect at once.
        if (presented is null || stored is null) return false;

        return ConnectProof.FixedTimeEquals(presented, stored);
    }

    /// <summary>
    /// What /print will admit: the paired token, or a live browser pass while a token is stored.
    /// Refuses outright while the pairing is rejected.
    /// </summary>
    public bool ValidatePrint(string? presented) =>
        Validate(presented) || (!_pairingRejected && HasToken && _passes.IsLive(presented));

    /// <summary>
    /// The pairing's public name: null while nothing is paired, the 32-hex key id otherwise.
    /// </summary>
    public string? PairingKeyId
    {
        get
        {
            var token = Read();
            return token is null ? null : ConnectProof.KeyId(ConnectProof.TokenHash(token));
        }
    }

    /// <summary>
    /// The grant leg: issues a browser pass when the presented grant matches the stored token's
    /// proof over the nonce, otherwise returns the refusal reason.
    /// </summary>
    public (string? Pass, PassRefusal? Refusal) IssuePass(string nonce, string grant)
    {
        var token = Read();
        if (token is null)
        {
            return (null, PassRefusal.NotPaired);
        }
        if (!ConnectProof.GrantMatches(ConnectProof.TokenHash(token), nonce, grant))
        {
            return (null, PassRefusal.GrantRefused);
        }

        // A matched grant proves pairing knowledge, so it lifts a standing rejection.
        var passClearedRejection = _pairingRejected;
        // The old value was captured above so Changed fires only when a rejection was really
        // lifted.
        _pairingRejected = false;

        // Issued after the reset, so ValidatePrint admits this pass straight away.
        var pass = _passes.Issue();
        if (passClearedRejection) Changed?.Invoke(this, EventArgs.Empty);
        return (pass, null);
    }

    /// <summary>
    /// Sets or lifts the rejection. Raising it drops every browser pass. Changed fires only when
    /// the value actually changes.
    /// </summary>
    public void SetPairingRejected(bool rejected)
    {
        if (rejected) _passes.Clear(); // a rejected pairing's passes die with it, so /print refuses at once
        // Passes are cleared even when already rejected, before the no-change return.
        if (_pairingRejected == rejected) return;
        _pairingRejected = rejected;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The grant leg's two refusal reasons.</summary>
    public enum PassRefusal { NotPaired, GrantRefused }

    /// <summary>
    /// Length window and whitespace ban, nothing more - the token is an opaque bearer string,
    /// 32 to 256 characters after trimming.
    /// </summary>
    public static bool IsWellFormed(string raw)
    {
        var t = raw.Trim();
        // E.g. 64 hex characters pass; 31 or 257 characters, or an inner space, fail. Surrounding
        // whitespace is ignored.
        return t.Length >= 32 && t.Length <= 256 && !t.Any(char.IsWhiteSpace);
    }
}
