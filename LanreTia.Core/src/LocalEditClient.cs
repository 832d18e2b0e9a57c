using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LanreTia.Core;

/// <summary>HTTP client for a site's `/local-edit/*` endpoints. The wire-level
/// calls are injected via <see cref="IHttpPerforming"/>; by default an
/// HttpClient implementation is used.</summary>
public sealed class LocalEditClient
{
    /// <summary>
    /// Performs the wire-level calls; it is set once at construction, and passing null there
    /// selects the HttpClient-backed implementation.
    /// </summary>
    private readonly IHttpPerforming _http;

    public LocalEditClient(IHttpPerforming? http = null)
        => _http = http ?? new HttpClientPerforming();

    // --- File operations ---

    public async Task<GetResult> Get(Uri fileUrl, string token, string dest, CancellationToken ct = default)
    {
        var req = BaseRequest(fileUrl, token, HttpMethod.Get);
        using var response = await _http.Download(req, dest, ct).ConfigureAwait(false);
        // Download hands back no body bytes, so ThrowIfNeeded gets an empty array: a 423 then
        // yields a null owner and lock, and other failures carry empty text.
        await ThrowIfNeeded(response, []).ConfigureAwait(false);
        // Content-Type is the full header string, parameters such as charset included; both values
        // may be null.
        return new GetResult { Etag = Etag(response), ContentType = response.Content.Headers.ContentType?.ToString() };
    }

    public async Task<string?> Put(Uri fileUrl, string token, string lockId, string file, CancellationToken ct = default)
    {
        var req = BaseRequest(fileUrl, token, HttpMethod.Put);
        // The lock id from Lock travels in the X-Galvilia-Lock header, as it does in Refresh and
        // Unlock.
        req.Headers.TryAddWithoutValidation("X-Galvilia-Lock", lockId);
        var (body, response) = await _http.Upload(req, file, ct).ConfigureAwait(false);
        await ThrowIfNeeded(response, body).ConfigureAwait(false);
        return Etag(response);
    }

    // --- Lock management ---

    public Task<LockInfo> Lock(Uri fileUrl, string token, CancellationToken ct = default)
        => PostJson(Suffix(fileUrl, "lock"), token, null, ct);

    public Task<LockInfo> Refresh(Uri fileUrl, string token, string lockId, CancellationToken ct = default)
        => PostJson(Suffix(Suffix(fileUrl, "lock"), "refresh"), token, lockId, ct);

    public async Task Unlock(Uri fileUrl, string token, string lockId, CancellationToken ct = default)
    {
        var req = BaseRequest(Suffix(fileUrl, "unlock"), token, HttpMethod.Post);
        req.Headers.TryAddWithoutValidation("X-Galvilia-Lock", lockId);
        var (body, response) = await _http.Perform(req, null, ct).ConfigureAwait(false);
        // 200 and 204 return early; any other status goes to ThrowIfNeeded, which lets the
        // remaining 2xx codes pass and throws for the rest.
        if (response.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.NoContent) return;
        await ThrowIfNeeded(response, body).ConfigureAwait(false);
    }

    // --- Origin discovery ---

    /// <summary>Fetch `{origin}/local-edit/origin`.</summary>
    public async Task<byte[]> FetchOriginConfig(string origin, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(origin.TrimEnd('/') + "/local-edit/origin", UriKind.Absolute, out var url))
            throw HelperException.InvalidFileUrl(origin);
        // No token is passed, so the request carries no Authorization header, and the body is
        // returned as raw bytes.
        var req = BaseRequest(url, null, HttpMethod.Get);
        var (data, response) = await _http.Perform(req, null, ct).ConfigureAwait(false);
        await ThrowIfNeeded(response, data).ConfigureAwait(false);
        return data;
    }

    // --- Internals ---

    private async Task<LockInfo> PostJson(Uri url, string? token, string? lockId, CancellationToken ct)
    {
        var req = BaseRequest(url, token, HttpMethod.Post);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (lockId is not null)
            req.Headers.TryAddWithoutValidation("X-Galvilia-Lock", lockId);
        var (data, response) = await _http.Perform(req, null, ct).ConfigureAwait(false);
        await ThrowIfNeeded(response, data).ConfigureAwait(false);
        var lockInfo = DecodeLock(data);
        // A reply without an integer timeout_seconds gets 600: {"lock":"L1"} yields Lock L1, Owner
        // null and TimeoutSeconds 600.
        lockInfo.TimeoutSeconds ??= 600;
        return lockInfo;
    }

    private static HttpRequestMessage BaseRequest(Uri url, string? token, HttpMethod method)
    {
        var req = new HttpRequestMessage(method, PreferIpv4Loopback(url));
        req.Headers.TryAddWithoutValidation("User-Agent", "LanreTia/1.0");
        // A null or empty token leaves Authorization out entirely rather than sending an empty
        // bearer.
        if (!string.IsNullOrEmpty(token))
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        return req;
    }

    private static Uri PreferIpv4Loopback(Uri url)
        => url.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            ? new UriBuilder(url) { Host = "127.0.0.1" }.Uri
            : url;

    /// <summary>
    /// Joins with exactly one slash whether or not the URL already ends in one.
    /// </summary>
    private static Uri Suffix(Uri url, string component)
        => new(url.AbsoluteUri.TrimEnd('/') + "/" + component);

    private static string? Etag(HttpResponseMessage response)
    {
        // The typed ETag keeps its quotes; when it is absent, the first raw header value is
        // returned as sent.
        if (response.Headers.ETag is not null)
            return response.Headers.ETag.Tag;
        if (response.Headers.TryGetValues("ETag", out var values))
            return values.FirstOrDefault();
        if (response.Headers.TryGetValues("Etag", out values))
            return values.FirstOrDefault();
        return null;
    }

    private static LockInfo DecodeLock(byte[] data)
    {
        // An empty body gives a LockInfo with every field null, which PostJson then completes with
        // the 600-second default.
        if (data.Length == 0)
            return new LockInfo();
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(data);
            // A field is taken only when it has the expected JSON type, so a numeric lock or a
            // string timeout counts as absent.
            string? lockId = doc.TryGetProperty("lock", out var l) && l.ValueKind == JsonValueKind.String
                ? l.GetString() : null;
            string? owner = doc.TryGetProperty("owner", out var o) && o.ValueKind == JsonValueKind.String
                ? o.GetString() : null;
            int? timeout = doc.TryGetProperty("timeout_seconds", out var t) && t.TryGetInt32(out var ts) ? ts : null;
            return new LockInfo { Lock = lockId, Owner = owner, TimeoutSeconds = timeout };
        }
        catch (JsonException)
        {
            // Malformed JSON is handled like an empty body, so the lock call itself still
            // succeeds.
            return new LockInfo();
        }
    }

    private static Task ThrowIfNeeded(HttpResponseMessage response, byte[] body)
    {
        int status = (int)response.StatusCode;
        // Any 2xx, including 201 or 206, counts as success.
        if (status is >= 200 and < 300) return Task.CompletedTask;

        string text = Encoding.UTF8.GetString(body);
        var fields = new Dictionary<string, string>();
        try
        {
            // A JSON-object error body is flattened into name-to-text pairs: {"owner":"u1","n":3}
            // gives owner → u1 and n → 3, while any other body leaves the map empty.
            var doc = JsonSerializer.Deserialize<JsonElement>(body);
            if (doc.ValueKind == JsonValueKind.Object)
                foreach (var prop in doc.EnumerateObject())
                    fields[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()!
                        : prop.Value.ToString();
        }
        catch (JsonException) { /* not a JSON error body */ }

        // Only 401, 409, 412 and 423 map to specific errors, and 423 carries the owner and lock
        // fields when present; a status such as 404 or 500 becomes a generic error holding the
        // body decoded as UTF-8.
        throw status switch
        {
            401 => HelperException.Unauthorized(),
            409 => HelperException.Conflict(),
            412 => HelperException.PreconditionFailed(),
            423 => HelperException.Locked(fields.GetValueOrDefault("owner"), fields.GetValueOrDefault("lock")),
            _ => HelperException.Http(status, text),
        };
    }
}
