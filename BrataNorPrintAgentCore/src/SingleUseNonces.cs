using System.Security.Cryptography;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Random nonces that are good for one use within their time to live. Held in memory only.
/// </summary>
public abstract class SingleUseNonces
{
    readonly TimeSpan _ttl;
    readonly object _gate = new();
    readonly Dictionary<string, DateTimeOffset> _deadlines = new();

    protected SingleUseNonces(TimeSpan ttl) => _ttl = ttl;

    public string Issue()
    {
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Expired nonces are dropped as new ones are issued, so unused ones don't pile up.
            foreach (var expired in _deadlines.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                _deadlines.Remove(expired);
            _deadlines[nonce] = now + _ttl;
        }
        return nonce;
    }

    /// <summary>True once for a nonce that was issued and has not expired; it is gone after.</summary>
    public bool Consume(string nonce)
    {
        lock (_gate)
            return _deadlines.Remove(nonce, out var deadline) && deadline > DateTimeOffset.UtcNow;
    }
}

/// <summary>Nonces for /pair-init → /pair-finalize.</summary>
public sealed class PairingNonces() : SingleUseNonces(Ttl)
{
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
}

/// <summary>Nonces for /connect-init → /connect.</summary>
public sealed class ConnectNonces() : SingleUseNonces(Ttl)
{
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(1);
}
