using System.Security.Cryptography;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Browser-session admission, the agent side of the connect-proof protocol: a presenter who
/// proves pairing knowledge over a nonce is handed a random pass, held in memory only, for an
/// hour; /print then admits the pass as well as the paired token.
///
/// At most Capacity passes are held; issuing one more evicts the pass with the earliest deadline.
///
/// Threading: every mutation takes _gate.
/// </summary>
public sealed class BrowserPasses
{
    /// <summary>
    /// How long a browser pass lives after it is issued.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// The live-pass ceiling.
    /// </summary>
    public const int Capacity = 64;

    readonly Func<DateTimeOffset> _now;
    readonly object _gate = new();
    // Keyed by TokenHash (plain SHA-256) of the pass value, never the value itself - the value is
    // a bearer credential and must not be retained once issued.
    readonly Dictionary<string, DateTimeOffset> _deadlines = new();

    public BrowserPasses(Func<DateTimeOffset>? now = null)
    {
        // A supplied clock replaces UTC now for both issuing and expiry checks.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Entries currently held, including any expired ones not yet swept.
    /// </summary>
    public int Count
    {
        get { lock (_gate) return _deadlines.Count; }
    }

    /// <summary>
    /// Mint a fresh pass and admit it until now + Lifetime. Sweeps expired entries first, then
    /// evicts the passes with the earliest deadlines while the store is at Capacity. Returns the
    /// value to hand back to the browser.
    /// </summary>
    public string Issue()
    {
        lock (_gate)
        {
            // Sweeping first means expired passes are dropped before any live pass is evicted.
            Sweep();
            // The >= keeps the total at Capacity after the add; e.g. 64 held passes lose one,
            // leaving 63 plus the new pass.
            while (_deadlines.Count >= Capacity)
            {
                // With a fixed Lifetime, the earliest deadline is the oldest pass.
                _deadlines.Remove(_deadlines.MinBy(kv => kv.Value).Key);
            }
            // 32 random bytes handed out as 64 hex characters; only their hash is kept below.
            var value = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            _deadlines[ConnectProof.TokenHash(value)] = _now() + Lifetime;
            return value;
        }
    }

    /// <summary>
    /// True when the presented value is a pass whose deadline has not passed.
    /// </summary>
    public bool IsLive(string? presented)
    {
        if (string.IsNullOrEmpty(presented)) return false;

        lock (_gate)
        {
            // Strict > means a pass dies at its deadline, matching Sweep's <= removal; expired
            // entries stay until the next Issue.
            return _deadlines.TryGetValue(ConnectProof.TokenHash(presented), out var deadline)
                   && deadline > _now();
        }
    }

    /// <summary>
    /// Drops every held pass.
    /// </summary>
    public void Clear()
    {
        lock (_gate) _deadlines.Clear();
    }

    void Sweep()
    {
        var now = _now();
        // Keys are copied with ToList first, because removing while enumerating the dictionary
        // would throw.
        foreach (var passValue in _deadlines.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
        {
            _deadlines.Remove(passValue);
        }
    }
}
