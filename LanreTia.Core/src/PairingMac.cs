using System.Security.Cryptography;
using System.Text;

namespace LanreTia.Core;

/// <summary>
/// Proves to a paired page that this helper holds its secret: the MAC is HMAC-SHA256, keyed by the
/// pairing secret, over the normalized origin and the page's challenge, in lowercase hex.
/// </summary>
public static class PairingMac
{
    /// <summary>A challenge is 16 to 256 characters of letters, digits, '-' and '_'.</summary>
    public static string? ParseChallenge(string raw) => Token(raw, 16, 256);

    /// <summary>A secret is 32 to 256 characters of letters, digits, '-' and '_'.</summary>
    public static string? ParseSecret(string raw) => Token(raw, 32, 256);

    public static IReadOnlyList<string> Macs(IEnumerable<string> pairings, string origin, string challenge)
        => pairings.Select(secret => Convert.ToHexStringLower(Compute(secret, origin, challenge))).ToList();

    public static bool Verify(string mac, IEnumerable<string> pairings, string origin, string challenge)
    {
        byte[] given;
        try { given = Convert.FromHexString(mac.Trim()); }
        catch (FormatException) { return false; }
        var ok = false;
        foreach (var secret in pairings)
            ok |= CryptographicOperations.FixedTimeEquals(given, Compute(secret, origin, challenge));
        return ok;
    }

    private static byte[] Compute(string secret, string origin, string challenge)
        => HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(origin + "\n" + challenge));

    private static string? Token(string raw, int min, int max)
    {
        var t = (raw ?? "").Trim();
        if (t.Length < min || t.Length > max) return null;
        return t.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? t : null;
    }
}
