// Stand-in for a web site's /local-edit API, for running and testing LanreTia here. It keeps files,
// tickets and locks in memory. It cannot sign /local-edit/origin (the private half of the embedded
// key is not ours), so the origin check answers UnsignedConfig against it.
using System.Net;
using System.Text.Json;

namespace LocalEditServer;

public sealed class LocalEditStub : IDisposable
{
    public sealed class StoredFile
    {
        public byte[] Content = [];
        public int Version = 1;
        public string? LockId;
        public string? LockOwner;
        public DateTimeOffset LockExpires;
    }

    public const int LockSeconds = 600;
    private const string Prefix = "/local-edit/files/";
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();

    /// <summary>Files by name, served at /local-edit/files/{name}.</summary>
    public Dictionary<string, StoredFile> Files { get; } = new(StringComparer.Ordinal);
    /// <summary>Valid tickets and the user each belongs to.</summary>
    public Dictionary<string, string> Tickets { get; } = new(StringComparer.Ordinal);
    public string BaseUrl { get; }

    public LocalEditStub(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public Uri FileUrl(string name) => new(BaseUrl + Prefix + Uri.EscapeDataString(name));

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { break; }
                try { lock (_lock) Handle(ctx.Request, ctx.Response); }
                catch (Exception e) { Console.Error.WriteLine("stub: " + e.Message); ctx.Response.StatusCode = 500; }
                finally { ctx.Response.Close(); }
            }
        });
    }

    private void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET" && path == "/local-edit/origin")
        {
            var issued = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            Json(res, 200, new Dictionary<string, object> { ["public_base_url"] = BaseUrl, ["issued_at"] = issued, ["sig"] = "" });
            return;
        }
        if (!path.StartsWith(Prefix, StringComparison.Ordinal)) { res.StatusCode = 404; return; }
        var rest = path[Prefix.Length..].Split('/');
        var name = Uri.UnescapeDataString(rest[0]);
        var action = string.Join('/', rest.Skip(1));
        var auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !Tickets.TryGetValue(auth[7..], out var user)) { Json(res, 401, new { error = "ticket expired" }); return; }
        if (!Files.TryGetValue(name, out var file)) { Json(res, 404, new { error = "no such file" }); return; }
        if (file.LockId is not null && file.LockExpires < DateTimeOffset.UtcNow) file.LockId = file.LockOwner = null;
        var sentLock = req.Headers["X-Galvilia-Lock"];
        var heldByOther = file.LockId is not null && file.LockOwner != user;
        // Writes, refreshes and unlocks need the caller's own lock: 423 while another user holds
        // it, 409 when the sent lock id is not the current one.
        bool NotHolding()
        {
            if (heldByOther) LockedReply(res, file);
            else if (file.LockId is null || sentLock != file.LockId) Json(res, 409, new { error = "lock not held" });
            else return false;
            return true;
        }
        switch (req.HttpMethod, action)
        {
            case ("GET", ""):
                res.StatusCode = 200;
                res.ContentType = "application/octet-stream";
                res.Headers["ETag"] = $"\"v{file.Version}\"";
                res.OutputStream.Write(file.Content);
                return;
            case ("PUT", ""):
                if (NotHolding()) return;
                using (var body = new MemoryStream()) { req.InputStream.CopyTo(body); file.Content = body.ToArray(); }
                file.Version++;
                res.Headers["ETag"] = $"\"v{file.Version}\"";
                res.StatusCode = 204;
                return;
            case ("POST", "lock"):
                if (heldByOther) { LockedReply(res, file); return; }
                file.LockId ??= Guid.NewGuid().ToString("N");
                file.LockOwner = user;
                file.LockExpires = DateTimeOffset.UtcNow.AddSeconds(LockSeconds);
                LockReply(res, file);
                return;
            case ("POST", "lock/refresh"):
                if (NotHolding()) return;
                file.LockExpires = DateTimeOffset.UtcNow.AddSeconds(LockSeconds);
                LockReply(res, file);
                return;
            case ("POST", "unlock"):
                if (NotHolding()) return;
                file.LockId = file.LockOwner = null;
                res.StatusCode = 204;
                return;
            default:
                Json(res, 404, new { error = "no such route" });
                return;
        }
    }

    private static void LockReply(HttpListenerResponse res, StoredFile file)
        => Json(res, 200, new Dictionary<string, object> { ["lock"] = file.LockId!, ["owner"] = file.LockOwner!, ["timeout_seconds"] = LockSeconds });

    private static void LockedReply(HttpListenerResponse res, StoredFile file)
        => Json(res, 423, new Dictionary<string, object> { ["owner"] = file.LockOwner!, ["lock"] = file.LockId! });

    private static void Json(HttpListenerResponse res, int status, object body)
    {
        res.StatusCode = status;
        res.ContentType = "application/json";
        res.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
    }

    public void Dispose() => _listener.Close();
}
