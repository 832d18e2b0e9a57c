/*
 * Implements the helper's local HTTP endpoint for browser pages. TryReadMessage pulls one
 * size-capped message off a stream, Parse turns it into an HttpRequestView, LoopbackHandler.Handle
 * routes it, and HttpResponseView.ToBytes renders the reply with Connection: close. Routed are
 * preflight OPTIONS, GET /status and POST /open. LoopbackCors decides cross-origin access per
 * request: /status echoes any Origin that OriginNorm.Parse accepts, while /open and the other
 * preflights need an origin the TrustedOrigin delegate accepts. /open also requires a valid
 * pairing MAC over a challenge and ChallengeHistory.CheckFreshAndRecord to accept that challenge
 * before OnOpen gets the parsed launch request.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LanreTia.Core;

/// <summary>Exact-Origin policy for the loopback responses.</summary>
public abstract record LoopbackCors
{
    /// <summary>
    /// Adds no CORS headers, so the browser blocks the page from reading the response.
    /// </summary>
    public sealed record None : LoopbackCors;

    /// <summary>
    /// Echoes this exact Origin value in Access-Control-Allow-Origin rather than a wildcard.
    /// </summary>
    public sealed record Exact(string Origin) : LoopbackCors;

    /// <summary>
    /// Same lists that Json writes into the CORS headers.
    /// </summary>
    public const string AllowHeaders = "Content-Type, X-LanreTia-Challenge, X-LanreTia-Mac";
    public const string AllowMethods = "GET, POST, OPTIONS";

    /// <summary>
    /// Callers test for None by type with is, not by reference to this instance.
    /// </summary>
    public static readonly LoopbackCors NoneValue = new None();

    /// <summary>The /status read: a valid origin is echoed even without pairing,
    /// so the page can learn what to pair first.</summary>
    public static LoopbackCors Status(string? origin)
        => origin is null || OriginNorm.Parse(origin) is null
            ? NoneValue
            : new Exact(origin);

    /// <summary>The state-changing routes (/open, OPTIONS): pairing-gated.</summary>
    public static bool OriginTrusted(string? origin, Func<string, bool> trusted)
        => origin is not null && trusted(origin);

    /// <summary>
    /// Echoes the origin only when the caller has already found it trusted; a null origin never
    /// gets CORS headers.
    /// </summary>
    public static LoopbackCors IfAllowed(string? origin, bool trusted)
        => trusted && origin is not null
            ? new Exact(origin)
            : NoneValue;
}

/// <summary>The JSON body served at `GET /status`.</summary>
public sealed class LoopbackStatus
{
    public bool Ok { get; set; } = true;
    public string Name { get; set; } = "LanreTia";
    public string Version { get; set; } = "1.0";
    public int Open { get; set; }
    public int Recovery { get; set; }
}

/// <summary>Thread-safe holder of the open and recovery counts.</summary>
public sealed class LiveStatus
{
    /// <summary>
    /// Guards both counts together, so Snapshot never pairs the open count from one Set with the
    /// recovery count from another.
    /// </summary>
    private readonly object _lock = new();
    private int _open;
    private int _recovery;

    public void Set(int open, int recovery)
    {
        lock (_lock) { _open = open; _recovery = recovery; }
    }

    public LoopbackStatus Snapshot()
    {
        lock (_lock)
            return new LoopbackStatus
            {
                Ok = true,
                Name = "LanreTia",
                Version = "1.0",
                Open = _open,
                Recovery = _recovery,
            };
    }
}

/// <summary>What the native runner hands to <see cref="LoopbackHandler"/> once a
/// request has been parsed off its listener socket.</summary>
public sealed class HttpRequestView
{
    public string Method { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>
    /// Keys compare case-sensitively, so c and C are different parameters.
    /// </summary>
    public Dictionary<string, string> Query { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Case-insensitive; the request's own headers as sent.</summary>
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public byte[] Body { get; init; } = [];

    public string? Header(string name)
        => Headers.TryGetValue(name, out var v) ? v : null;
}

/// <summary>A response the runner writes back verbatim.</summary>
public sealed class HttpResponseView
{
    public int Status { get; init; }
    /// <summary>
    /// ToBytes writes Content-Length and Connection itself, then these entries in enumeration
    /// order.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body { get; init; } = [];

    /// <summary>HTTP/1.1 response bytes, ready to write to the socket.</summary>
    public byte[] ToBytes()
    {
        // Codes outside this table, including the 404 that Handle returns, get the reason phrase
        // Error.
        string reason = Status switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            413 => "Payload Too Large",
            _ => "Error",
        };
        var head = new StringBuilder();
        head.Append(CultureInfo.InvariantCulture, $"HTTP/1.1 {Status} {reason}\r\n");
        head.Append(CultureInfo.InvariantCulture, $"Content-Length: {Body.Length}\r\n");
        head.Append("Connection: close\r\n");
        foreach (var (k, v) in Headers)
        {
            head.Append(k);
            head.Append(": ");
            head.Append(v);
            head.Append("\r\n");
        }
        head.Append("\r\n");
        // The head is ASCII-encoded, so a non-ASCII character in a header turns into '?'; the body
        // bytes follow unchanged.
        var headBytes = Encoding.ASCII.GetBytes(head.ToString());
        var outBytes = new byte[headBytes.Length + Body.Length];
        Buffer.BlockCopy(headBytes, 0, outBytes, 0, headBytes.Length);
        Buffer.BlockCopy(Body, 0, outBytes, headBytes.Length, Body.Length);
        return outBytes;
    }
}

/// <summary>Request-line + headers + optional fixed-length body parser for the
/// loopback channel. No chunked transfer, no keep-alive.</summary>
public static class LoopbackHttp
{
    /// <summary>
    /// Limits in bytes: 8 KiB request line, 16 KiB for the whole head, 64 KiB POST body.
    /// </summary>
    public const int MaxRequestLine = 8 * 1024;
    public const int MaxHeaders = 16 * 1024;
    public const int MaxOpenBody = 64 * 1024;

    /// <summary>The detail Parse gives a POST whose body has not all arrived yet.</summary>
    private const string IncompleteBody = "incomplete body";

    public static HttpRequestView Parse(byte[] raw)
    {
        // The offset points at the blank line, so head excludes the closing CRLF CRLF and the body
        // starts four bytes later.
        int headerEnd = FindHeaderEnd(raw);
        if (headerEnd < 0)
            throw HelperException.Io("incomplete HTTP request");

        string head = Encoding.ASCII.GetString(raw, 0, headerEnd);
        var lines = head.Split("\r\n");
        if (lines.Length == 0)
            throw HelperException.Io("empty request");

        if (lines[0].Length > MaxRequestLine)
            throw HelperException.Io("request line too long");

        // Splitting into at most three parts keeps the protocol version together; only method and
        // target are used.
        var parts = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            throw HelperException.Io("bad request line");

        // The method is upper-cased, so get is accepted as GET; any method outside the three
        // routed ones is refused here.
        string method = parts[0].ToUpperInvariant();
        if (method is not ("GET" or "POST" or "OPTIONS"))
            throw HelperException.Io("method not allowed");

        string target = parts[1];
        string path = target;
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        int q = target.IndexOf('?');
        if (q >= 0)
        {
            path = target[..q];
            // Pairs split on &, and + becomes a space before percent-decoding: c=a%2Bb+c gives c =
            // "a+b c". A key without = maps to an empty value, and a repeated key keeps its last
            // value.
            foreach (var pair in target[(q + 1)..].Split('&'))
            {
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair[..eq];
                string v = eq < 0 ? "" : pair[(eq + 1)..];
                query[Uri.UnescapeDataString(k.Replace('+', ' '))] =
                    Uri.UnescapeDataString(v.Replace('+', ' '));
            }
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The limit counts the whole head, request line included: a 6 KiB request line plus 11 KiB
        // of headers fails even though each part is within its own limit.
        if (Encoding.ASCII.GetByteCount(head) > MaxHeaders)
            throw HelperException.Io("headers too large");
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            // Lines without a colon are dropped; a repeated header keeps its last value, with
            // names compared case-insensitively.
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            string key = line[..colon].Trim();
            string val = line[(colon + 1)..].Trim();
            headers[key] = val;
        }

        // Only Content-Length framing is handled, so any Transfer-Encoding header is refused
        // outright.
        if (headers.ContainsKey("Transfer-Encoding"))
            throw HelperException.Io("transfer-encoding not allowed");

        int bodyStart = headerEnd + 4;
        byte[] body = [];
        // Only POST reads a body; any bytes after the head of a GET or OPTIONS are ignored.
        if (method == "POST")
        {
            // A missing, non-numeric or negative Content-Length rejects the POST; Content-Length:
            // 0 is accepted.
            if (!headers.TryGetValue("Content-Length", out var cl) ||
                !int.TryParse(cl, NumberStyles.Integer, CultureInfo.InvariantCulture, out int length) ||
                length < 0)
            {
                throw HelperException.Io("content-length required");
            }
            if (length > MaxOpenBody)
                throw HelperException.Io("body too large");
            body = new byte[length];
            // Bytes beyond the declared length are ignored.
            if (raw.Length - bodyStart < length)
                throw HelperException.Io(IncompleteBody);
            Buffer.BlockCopy(raw, bodyStart, body, 0, length);
        }

        return new HttpRequestView
        {
            Method = method,
            Path = path,
            Query = query,
            Headers = headers,
            Body = body,
        };
    }

    /// <summary>
    /// Returns the index of the first \r of the first CRLF CRLF, or -1; a buffer that starts with
    /// \r\n\r\n gives 0.
    /// </summary>
    private static int FindHeaderEnd(byte[] raw)
    {
        for (int i = 0; i + 3 < raw.Length; i++)
            if (raw[i] == '\r' && raw[i + 1] == '\n' && raw[i + 2] == '\r' && raw[i + 3] == '\n')
                return i;
        return -1;
    }

    /// <summary>Read one HTTP message from a stream. Returns false when the
    /// stream ends before any data arrives or a size limit is exceeded.</summary>
    public static bool TryReadMessage(Stream stream, out byte[] raw)
    {
        raw = [];
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        bool headersDone = false;
        int contentLength = 0;
        while (true)
        {
            int n = stream.Read(chunk, 0, chunk.Length);
            if (n <= 0)
                break;
            buffer.Write(chunk, 0, n);
            // The total cap is 8192 + 16384 + 65536 + 64 = 90176 bytes, checked after every read.
            if (buffer.Length > MaxRequestLine + MaxHeaders + MaxOpenBody + 64)
                return false;
            var snapshot = buffer.ToArray();
            if (!headersDone)
            {
                int headerEnd = FindHeaderEnd(snapshot);
                if (headerEnd < 0)
                {
                    // If no blank line has appeared within 24576 bytes, the read gives up.
                    if (snapshot.Length > MaxRequestLine + MaxHeaders)
                        return false;
                    continue;
                }
                headersDone = true;
                try
                {
                    // The head is parsed once it is whole; a GET or OPTIONS returns at once
                    // without waiting for more bytes, and for a POST the parsed body length sets
                    // how much to wait for.
                    var view = Parse(snapshot);
                    contentLength = view.Body.Length;
                    if (view.Method != "POST")
                    {
                        raw = snapshot;
                        return true;
                    }
                }
                catch (HelperException e)
                {
                    // A POST body still in flight is parsed again after the next read; any other
                    // parse error still returns true with the bytes read so far, so the message is
                    // passed on rather than dropped.
                    if (e.Detail == IncompleteBody)
                    {
                        headersDone = false;
                        continue;
                    }
                    raw = snapshot;
                    return true;
                }
            }
            int he = FindHeaderEnd(buffer.ToArray());
            // Reading stops once the head plus the expected body is buffered, or when the stream
            // ends.
            if (he >= 0 && buffer.Length >= he + 4 + contentLength)
                break;
        }
        raw = buffer.ToArray();
        // A stream that ends before any byte arrives returns false; otherwise the gathered bytes
        // are returned.
        return raw.Length > 0;
    }
}

/// <summary>Per-method handling for the loopback computer channel.</summary>
public sealed class LoopbackHandler
{
    /// <summary>
    /// The defaults trust no origin, accept no MAC, offer no MACs and ignore opens, so an
    /// unconfigured handler rejects every /status read and every /open.
    /// </summary>
    public Func<LoopbackStatus> Status { get; set; } = () => new LoopbackStatus();
    public Func<string, bool> TrustedOrigin { get; set; } = _ => false;
    public Func<string, string, IReadOnlyList<string>> PairingMacs { get; set; } = (_, _) => Array.Empty<string>();
    public Func<string, string, string, bool> PairingValid { get; set; } = (_, _, _) => false;
    public Action<LaunchRequest, string> OnOpen { get; set; } = (_, _) => { };
    public ChallengeHistory Challenges { get; set; } = new();

    public HttpResponseView Handle(HttpRequestView request)
    {
        string? originHeader = request.Header("Origin");

        // A /status preflight succeeds for any parseable Origin; every other path needs a trusted
        // one. Success is 204 with no body, and a refusal is 403 with no CORS headers.
        if (request.Method == "OPTIONS")
        {
            if (request.Path == "/status")
            {
                var cors = LoopbackCors.Status(originHeader);
                bool allowed = cors is not LoopbackCors.None;
                return Json(allowed ? 204 : 403, allowed ? "" : "{\"ok\":false}", cors);
            }
            bool trusted = LoopbackCors.OriginTrusted(originHeader, TrustedOrigin);
            return Json(trusted ? 204 : 403, trusted ? "" : "{\"ok\":false}",
                LoopbackCors.IfAllowed(originHeader, trusted));
        }

        if (request.Method == "GET" && request.Path == "/status")
            return StatusResponse(request, originHeader);

        if (request.Method == "POST" && request.Path == "/open")
            return OpenResponse(request, originHeader);

        // Any other method and path pair gets 404 with no CORS headers.
        return Json(404, "{\"ok\":false}", LoopbackCors.NoneValue);
    }

    private HttpResponseView StatusResponse(HttpRequestView request, string? originHeader)
    {
        var cors = LoopbackCors.Status(originHeader);
        // A missing or unparseable Origin gets a bare 403; a parseable but untrusted one gets 403
        // with CORS headers, so the page can read the refusal.
        if (cors is LoopbackCors.None)
            return Json(403, "{\"ok\":false}", LoopbackCors.NoneValue);
        if (!LoopbackCors.OriginTrusted(originHeader, TrustedOrigin))
            return Json(403, "{\"ok\":false}", cors);

        var status = Status();
        var statusObj = new Dictionary<string, object?>
        {
            ["ok"] = status.Ok,
            ["name"] = status.Name,
            ["version"] = status.Version,
            ["open"] = status.Open,
            ["recovery"] = status.Recovery,
        };
        // When c holds a challenge that ParseChallenge accepts, macs are computed for the
        // normalized origin, not the raw header; an unusable challenge just leaves macs out.
        if (request.Query.TryGetValue("c", out var c))
        {
            var challenge = PairingMac.ParseChallenge(c);
            if (challenge is not null && originHeader is not null)
            {
                var key = OriginNorm.Parse(originHeader);
                if (key is not null)
                    statusObj["macs"] = PairingMacs(key, challenge);
            }
        }
        return Json(200, JsonSerializer.Serialize(statusObj), cors);
    }

    private HttpResponseView OpenResponse(HttpRequestView request, string? originHeader)
    {
        // Checks run in order: trusted origin (403), MAC over the challenge (401), challenge
        // freshness (401), body parsing (400).
        bool trusted = LoopbackCors.OriginTrusted(originHeader, TrustedOrigin);
        var cors = LoopbackCors.IfAllowed(originHeader, trusted);
        if (!trusted)
            return Json(403, "{\"ok\":false}", cors);

        string? challenge = PairingMac.ParseChallenge(request.Header("X-LanreTia-Challenge") ?? "");
        string? mac = request.Header("X-LanreTia-Mac")?.Trim();
        var key = originHeader is null ? null : OriginNorm.Parse(originHeader);
        // The MAC is checked against the normalized origin; a missing challenge header is parsed
        // as an empty string.
        bool macOk = key is not null && challenge is not null &&
            !string.IsNullOrEmpty(mac) && PairingValid(key, challenge, mac);
        if (!macOk)
            return Json(401, "{\"ok\":false}", cors);

        // Freshness is checked and recorded only after the MAC passes, so a request with a bad MAC
        // never records its challenge.
        if (challenge is null || !Challenges.CheckFreshAndRecord(challenge))
            return Json(401, "{\"ok\":false}", cors);

        try
        {
            // Any exception, from parsing or from OnOpen itself, becomes 400; OnOpen receives the
            // raw Origin header, not its normalized form.
            var launch = LaunchRequest.ParseOpenBody(request.Body);
            OnOpen(launch, originHeader!);
            return Json(200, "{\"ok\":true}", cors);
        }
        catch
        {
            return Json(400, "{\"ok\":false}", cors);
        }
    }

    private static HttpResponseView Json(int status, string body, LoopbackCors cors)
    {
        // An empty body is sent without a Content-Type, as in the 204 preflight replies.
        var bytes = string.IsNullOrEmpty(body) ? [] : Encoding.UTF8.GetBytes(body);
        var view = new HttpResponseView { Status = status, Body = bytes };
        if (bytes.Length > 0)
            view.Headers["Content-Type"] = "application/json";
        // Vary: Origin is set because the echoed value changes with each request's Origin;
        // Allow-Private-Network answers browsers that check before a page reaches a loopback
        // address.
        if (cors is LoopbackCors.Exact exact)
        {
            view.Headers["Access-Control-Allow-Origin"] = exact.Origin;
            view.Headers["Vary"] = "Origin";
            view.Headers["Access-Control-Allow-Methods"] = LoopbackCors.AllowMethods;
            view.Headers["Access-Control-Allow-Headers"] = LoopbackCors.AllowHeaders;
            view.Headers["Access-Control-Allow-Private-Network"] = "true";
        }
        return view;
    }
}
