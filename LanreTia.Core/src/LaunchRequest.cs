using System.Text.Json;

namespace LanreTia.Core;

/// <summary>
/// A page's request to edit one file, sent as the JSON body of POST /open:
/// {"file_url": "https://site/local-edit/files/1", "token": "…", "filename": "report.docx"}.
/// The filename is optional and defaults to the URL's last segment.
/// </summary>
public sealed record LaunchRequest(FileLocator Locator)
{
    public static LaunchRequest ParseOpenBody(byte[] body)
    {
        JsonElement root;
        try { root = JsonSerializer.Deserialize<JsonElement>(body); }
        catch (JsonException) { throw HelperException.InvalidLaunchUrl("body is not JSON"); }
        if (root.ValueKind != JsonValueKind.Object) throw HelperException.InvalidLaunchUrl("body is not an object");
        var token = Text(root, "token");
        if (string.IsNullOrEmpty(token)) throw HelperException.InvalidLaunchUrl("token missing");
        var raw = Text(root, "file_url") ?? "";
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var url) || OriginNorm.From(url) is not { } origin)
            throw HelperException.InvalidFileUrl(raw);
        var name = Path.GetFileName(Text(root, "filename") ?? "");
        if (name.Length == 0) name = Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath.TrimEnd('/')));
        if (name.Length == 0 || name is "." or "..") throw HelperException.InvalidFileUrl(raw);
        foreach (var c in Path.GetInvalidFileNameChars().Concat(['\\', ':', '*', '?', '"', '<', '>', '|']))
            name = name.Replace(c, '_');
        return new LaunchRequest(new FileLocator(origin, name, url, token));
    }

    private static string? Text(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
