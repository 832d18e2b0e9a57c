/*
 * Reads trust.json once, in the constructor; from then on the in-memory copy is the truth and each
 * change rewrites the whole file. Every read and write of that copy happens under one lock. Each
 * origin goes through OriginNorm.Parse before it is looked up or stored. An origin that does not
 * parse is never allowed, and Allow or AddPairing throw OriginDenied for it. Pairing secrets are
 * sealed by the protector and kept as base64.
 */
using System.Text;
using System.Text.Json;

namespace LanreTia.Core;

/// <summary>
/// The sites the user allowed, the managed sites an administrator listed, the prompt setting and
/// each site's pairing secrets. Kept in trust.json under the cache root; secrets are stored only
/// through the <see cref="IDataProtector"/>. Origins are compared in <see cref="OriginNorm"/> form.
/// </summary>
public sealed class OriginTrust
{
    /// <summary>
    /// The shape written to trust.json; its property names are the JSON keys.
    /// </summary>
    private sealed class Stored
    {
        public List<string> Allowed { get; set; } = [];
        public List<string> Managed { get; set; } = [];
        public bool Prompt { get; set; } = true;
        /// <summary>
        /// Keyed by normalized origin; each value is the base64 of a protected secret, never plain
        /// text.
        /// </summary>
        public Dictionary<string, List<string>> Pairings { get; set; } = new(StringComparer.Ordinal);
    }

    private readonly string _file;
    private readonly IDataProtector _protector;
    private readonly object _lock = new();
    private readonly Stored _data;

    public OriginTrust(string root, IDataProtector protector)
    {
        _file = Path.Combine(root, "trust.json");
        _protector = protector;
        Stored? loaded = null;
        try { if (File.Exists(_file)) loaded = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(_file)); }
        catch (Exception e) when (e is JsonException or IOException) { DeskLog.Line($"trust load: {e.Message}"); }
        // A missing file, the JSON literal null, or a load error all fall back to the defaults:
        // prompting on and no sites.
        _data = loaded ?? new Stored();
    }

    public bool PromptUnknownOrigins
    {
        get { lock (_lock) return _data.Prompt; }
        // Saves even when the value is unchanged.
        set { lock (_lock) { _data.Prompt = value; Save(); } }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it outside the lock.
    /// </summary>
    public IReadOnlyList<string> AllowedSites { get { lock (_lock) return _data.Allowed.ToList(); } }
    public IReadOnlyList<string> ManagedSites { get { lock (_lock) return _data.Managed.ToList(); } }

    public bool IsAllowed(string origin)
    {
        var n = OriginNorm.Parse(origin);
        if (n is null) return false;
        // Allowed entries must equal the normalized form exactly; managed entries are tested with
        // OriginNorm.Matches instead.
        lock (_lock) return _data.Allowed.Contains(n) || _data.Managed.Any(m => OriginNorm.Matches(m, n));
    }

    public void Allow(string origin)
    {
        var n = OriginNorm.Parse(origin) ?? throw HelperException.OriginDenied(origin);
        lock (_lock) { if (!_data.Allowed.Contains(n)) { _data.Allowed.Add(n); Save(); } }
    }

    /// <summary>Forgets a site the user allowed, with its pairings.</summary>
    public void Remove(string origin)
    {
        var n = OriginNorm.Parse(origin);
        if (n is null) return;
        lock (_lock) { _data.Allowed.Remove(n); _data.Pairings.Remove(n); Save(); }
    }

    public void AddPairing(string origin, string secret)
    {
        var n = OriginNorm.Parse(origin) ?? throw HelperException.OriginDenied(origin);
        lock (_lock)
        {
            // Duplicates are found by unprotecting the stored secrets and comparing plain text;
            // the nested lock in Pairings works because C# locks are reentrant on the same thread.
            if (Pairings(n).Contains(secret)) return;
            var sealedSecret = Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(secret)));
            if (!_data.Pairings.TryGetValue(n, out var list)) _data.Pairings[n] = list = [];
            list.Add(sealedSecret);
            Save();
        }
    }

    /// <summary>The site's pairing secrets in plain text; one that cannot be unprotected is skipped.</summary>
    public IReadOnlyList<string> Pairings(string origin)
    {
        var n = OriginNorm.Parse(origin);
        var secrets = new List<string>();
        lock (_lock)
        {
            // An unknown or unparsable origin gives an empty list.
            if (n is null || !_data.Pairings.TryGetValue(n, out var list)) return secrets;
            foreach (var item in list)
            {
                // Bad base64 and protector failures both land here, and only the exception type is
                // logged.
                try { secrets.Add(Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(item)))); }
                catch (Exception e) { DeskLog.Line($"pairing unreadable: {e.GetType().Name}"); }
            }
        }
        return secrets;
    }

    private void Save()
    {
        var tmp = _file + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_data));
        // The move replaces trust.json only after the new bytes are fully written, so a failed
        // write leaves the old file; IO errors go to the caller.
        File.Move(tmp, _file, overwrite: true);
    }
}
