/*
 * Checks a server settings document before use. The JSON must hold string fields for the base URL,
 * issue time and signature, and the URL must match the origin it was fetched from. The issue time
 * must lie within 30 seconds of now, and an Ed25519 signature over a canonical byte string must
 * verify against the embedded public key. Every failure surfaces as the same UnsignedConfig error.
 * SignFixture signs the same canonical form with a private seed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LanreTia.Core;

public static class ConfigSignature
{
    public const string PublicKeyBase64 = "++OR0UBcbuSDYfG9x6cJmcUfLCEfgOzl/+uCEg+iuro=";
    public static readonly TimeSpan MaxSkew = TimeSpan.FromSeconds(30);
    public static byte[] Canonical(string publicBaseUrl, string issuedAt)
    {
        // Outer whitespace and trailing slashes are removed, so an origin written with a final
        // slash signs the same bytes as one without. The bytes are "v1", the origin and the issue
        // text, joined by newlines.
        var origin = publicBaseUrl.Trim().TrimEnd('/');
        return Encoding.UTF8.GetBytes("v1\n" + origin + "\n" + issuedAt);
    }
    public static void Verify(byte[] json, string fetchedOrigin, DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        JsonElement root;
        try { root = JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { throw HelperException.UnsignedConfig(); }
        if (root.ValueKind != JsonValueKind.Object || !TryString(root, "public_base_url", out var origin) || !TryString(root, "issued_at", out var issued) || !TryString(root, "sig", out var sigB64)) throw HelperException.UnsignedConfig();
        byte[] sig;
        byte[] key;
        try { sig = Convert.FromBase64String(sigB64); key = Convert.FromBase64String(PublicKeyBase64); }
        catch (FormatException) { throw HelperException.UnsignedConfig(); }
        if (!OriginNorm.Matches(origin, fetchedOrigin)) throw HelperException.UnsignedConfig();
        var issuedAt = ParseInstant(issued);
        // Skew is checked in both directions. An issue time 31 s ahead of or behind now is
        // rejected, while exactly 30 s passes.
        if (!issuedAt.HasValue || Abs(t - issuedAt.Value) > MaxSkew) throw HelperException.UnsignedConfig();
        var canonical = Canonical(origin, issued);
        var publicKey = new Ed25519PublicKeyParameters(key, 0);
        var verifier = new Ed25519Signer();
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(canonical, 0, canonical.Length);
        if (!verifier.VerifySignature(sig)) throw HelperException.UnsignedConfig();
    }
    public static string SignFixture(string publicBaseUrl, string issuedAt, byte[] seed)
    {
        var canonical = Canonical(publicBaseUrl, issuedAt);
        var priv = new Ed25519PrivateKeyParameters(seed, 0);
        var signer = new Ed25519Signer();
        signer.Init(true, priv);
        signer.BlockUpdate(canonical, 0, canonical.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }
    private static TimeSpan Abs(TimeSpan t) => t < TimeSpan.Zero ? -t : t;
    private static bool TryString(JsonElement obj, string name, out string value)
    {
        // The out value is assigned before any early return, because C# requires it on every path.
        value = "";
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return false;
        value = el.GetString() ?? "";
        return true;
    }
    private static DateTimeOffset? ParseInstant(string raw)
    {
        // Z-suffixed forms with up to six fractional digits are tried first. Any other form the
        // invariant parser accepts is the fallback, and times without an offset are taken as UTC.
        if (DateTimeOffset.TryParseExact(raw, ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFF'Z'"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exact))
            return exact;
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var general))
            return general;
        return null;
    }
}
