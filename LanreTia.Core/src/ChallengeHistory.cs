/*
 * Remembers recently seen challenge strings with the time each was recorded, so a repeated
 * challenge can be rejected. Every call first drops stale entries, then caps the count, all under
 * one lock.
 */
namespace LanreTia.Core;

public sealed class ChallengeHistory
{
    private readonly TimeSpan _ttl;
    private readonly int _maxCount;
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    public ChallengeHistory(TimeSpan? ttl = null, int maxCount = 256) { _ttl = ttl ?? TimeSpan.FromSeconds(300); _maxCount = maxCount; }
    public void Record(string challenge, DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        lock (_lock) { Prune(t); _seen[challenge] = t; }
    }
    /// True when the challenge is distinct from all challenges in the live window. Atomic insert under lock.
    public bool CheckFreshAndRecord(string challenge, DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        lock (_lock)
        {
            Prune(t);
            if (_seen.ContainsKey(challenge)) return false;
            _seen[challenge] = t;
            return true;
        }
    }
    private void Prune(DateTimeOffset now)
    {
        // An entry expires only when its age is strictly greater than the ttl. With the default
        // 300 s, one recorded at t=0 still counts at t=300 s and is dropped at any later time.
        foreach (var expired in _seen.Where(kv => now - kv.Value > _ttl).Select(kv => kv.Key).ToList()) _seen.Remove(expired);
        // Once expired entries are gone, the earliest-recorded ones are removed until the cap
        // holds.
        while (_seen.Count > _maxCount) { var oldest = _seen.MinBy(kv => kv.Value); _seen.Remove(oldest.Key); }
    }
}
