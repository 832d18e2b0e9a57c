namespace LanreTia.Core;

/// <summary>
/// Canonical origin form — the single comparison unit for locators, config origins, and
/// allowlists. <c>scheme://host[:port]</c>, lowercase scheme and host, loopback spellings mapped
/// to 127.0.0.1, default ports omitted.
/// </summary>
public static class OriginNorm
{
    public static string? From(Uri url)
    {
        if (!url.IsAbsoluteUri) return null;
        var scheme = url.Scheme.ToLowerInvariant();
        if (!(scheme is "http" or "https")) return null;
        var raw = url.Host;
        if (string.IsNullOrEmpty(raw)) return null;
        var host = IsLoopbackHost(raw) ? "127.0.0.1" : raw.ToLowerInvariant();
        var defaultPort = scheme == "https" ? 443 : 80;
        var portPart = url.IsDefaultPort || url.Port == defaultPort ? "" : $":{url.Port}";
        return $"{scheme}://{host}{portPart}";
    }

    public static string? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri) ? From(uri) : null;
    }

    /// <summary>Equality under the shared normalization.</summary>
    public static bool Matches(string a, string b) => Parse(a) == Parse(b);

    public static string? Host(string origin) =>
        Parse(origin) is { } n && Uri.TryCreate(n, UriKind.Absolute, out var uri) ? uri.Host : null;

    /// <summary>Same host, ports and schemes ignored (locator vs. config cross-check).</summary>
    public static bool SameHost(string a, string b) =>
        Host(a) is { } h1 && Host(b) is { } h2 && h1 == h2;

    public static bool IsLoopback(string origin) =>
        Uri.TryCreate(Parse(origin) ?? origin, UriKind.Absolute, out var uri) && IsLoopbackHost(uri.Host);

    /// <summary>HTTPS is required; plain HTTP is accepted only for loopback hosts.</summary>
    public static void RequireSecure(string origin)
    {
        var n = Parse(origin);
        if (n is null || !Uri.TryCreate(n, UriKind.Absolute, out var uri))
            throw HelperException.InsecureOrigin(origin);
        if (uri.Scheme == "https") return;
        if (uri.Scheme == "http" && IsLoopbackHost(uri.Host)) return;
        throw HelperException.InsecureOrigin(origin);
    }

    public static bool IsLoopbackHost(string host)
    {
        var h = host.ToLowerInvariant();
        // Uri.Host returns IPv6 literals in brackets, such as [::1], so the brackets are stripped
        // before matching. Other 127.x addresses are not treated as loopback.
        if (h.StartsWith('[') && h.EndsWith(']')) h = h[1..^1];
        return h is "localhost" or "127.0.0.1" or "::1";
    }
}
