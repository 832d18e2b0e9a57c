using System.Security.Cryptography;
using System.Text;

namespace LanreTia.Core;

/// <summary>
/// Runs each local edit: download and lock on launch, upload on change, unlock when the editor
/// closes, lock refresh on the heartbeat. States live in memory and are written through the
/// <see cref="SessionStore"/> on every change; one operation runs at a time.
/// </summary>
public sealed class SessionEngine
{
    private readonly SessionStore _store;
    private readonly LocalEditClient _client;
    private readonly Dictionary<string, SessionState> _states = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SessionEngine(SessionStore store, LocalEditClient? client)
    {
        _store = store;
        _client = client ?? new LocalEditClient();
        foreach (var s in store.Load()) _states[s.SessionId] = s;
    }

    /// <summary>
    /// Takes the lock and downloads the file. A relaunch of a file whose local changes have not
    /// reached the server keeps the local copy and uploads it with the new ticket.
    /// </summary>
    public Task<SessionSnapshot> HandleLaunch(LaunchRequest request) => Locked(async () =>
    {
        var loc = request.Locator;
        var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(loc.FileUrl.AbsoluteUri)))[..16];
        var dir = _store.DirectoryOf(id);
        Directory.CreateDirectory(dir);
        _states.TryGetValue(id, out var old);
        var keepLocal = old is not null && (old.Dirty || old.NeedsRecovery) && File.Exists(FilePath(old));
        var state = new SessionState
        {
            SessionId = id,
            Filename = keepLocal ? old!.Filename : loc.Filename,
            OriginHost = OriginNorm.Host(loc.Origin) ?? loc.Origin,
            FileUrl = loc.FileUrl,
            Token = loc.Token,
            UploadedHash = keepLocal ? old!.UploadedHash : null,
            Etag = keepLocal ? old!.Etag : null,
        };
        var info = await _client.Lock(loc.FileUrl, loc.Token).ConfigureAwait(false);
        state.LockId = info.Lock;
        if (keepLocal)
        {
            Save(state);
            await Upload(state, force: false).ConfigureAwait(false);
            return Snap(state);
        }
        var file = FilePath(state);
        try
        {
            var got = await _client.Get(loc.FileUrl, loc.Token, file + ".part").ConfigureAwait(false);
            File.Move(file + ".part", file, overwrite: true);
            state.Etag = got.Etag;
            state.UploadedHash = Hash(file);
            Save(state);
        }
        catch (Exception e) when (e is HelperException or IOException or HttpRequestException)
        {
            state.LastError = e.Message;
            DeskLog.Line($"download {state.LogLabel}: {e.Message}");
            await TryUnlock(state).ConfigureAwait(false);
        }
        return Snap(state);
    });

    /// <summary>Uploads the local copy when it differs from what the server has; failures are kept in the state.</summary>
    public Task MaybePut(string id) => Locked(async () =>
    {
        if (_states.TryGetValue(id, out var s)) await Upload(s, force: false).ConfigureAwait(false);
        return 0;
    });

    /// <summary>
    /// Uploads the local copy again, whatever its state; failures are thrown. Once the editor has
    /// closed, a successful retry finishes the session as <see cref="EditorClosed"/> would.
    /// </summary>
    public Task RetryUpload(string id) => Locked(async () =>
    {
        if (!_states.TryGetValue(id, out var s)) return 0;
        if (await Upload(s, force: true).ConfigureAwait(false) is { } failure) throw failure;
        if (s.EditorClosed) await Finish(s).ConfigureAwait(false);
        return 0;
    });

    /// <summary>
    /// Uploads what is left and unlocks. Returns the filename when everything reached the server,
    /// null when the session is unknown or still needs recovery.
    /// </summary>
    public Task<string?> EditorClosed(string id) => Locked<string?>(async () =>
    {
        if (!_states.TryGetValue(id, out var s) || s.Status == SessionStatus.Uploaded) return null;
        s.EditorClosed = true;
        await Upload(s, force: false).ConfigureAwait(false);
        if (s.NeedsRecovery || s.Dirty) return null;
        await Finish(s).ConfigureAwait(false);
        return s.Filename;
    });

    /// <summary>Unlocks and marks the session done once the editor has closed and the server has the file.</summary>
    private async Task Finish(SessionState s)
    {
        await TryUnlock(s).ConfigureAwait(false);
        s.Status = SessionStatus.Uploaded;
        s.LockId = null;
        s.Token = null;
        Save(s);
    }

    /// <summary>Refreshes the locks of open sessions.</summary>
    public Task Heartbeat() => Locked(async () =>
    {
        foreach (var s in _states.Values.Where(s => s.Status == SessionStatus.Open && s.Token is not null && s.LockId is not null).ToList())
        {
            try
            {
                var info = await _client.Refresh(s.FileUrl!, s.Token!, s.LockId!).ConfigureAwait(false);
                if (info.Lock is not null && info.Lock != s.LockId) { s.LockId = info.Lock; Save(s); }
            }
            catch (Exception e) when (e is HelperException or HttpRequestException or TaskCanceledException)
            {
                DeskLog.Line($"refresh {s.LogLabel}: {e.Message}");
                if (e is HelperException h) { Fail(s, h); Save(s); }
            }
        }
        return 0;
    });

    /// <summary>Unlocks, then drops the local copy and the state.</summary>
    public Task Discard(string id) => Locked(async () =>
    {
        if (!_states.TryGetValue(id, out var s)) return 0;
        await TryUnlock(s).ConfigureAwait(false);
        lock (_states) _states.Remove(id);
        _store.Remove(id);
        return 0;
    });

    /// <summary>Drops the sessions that are finished; those still open or in recovery stay.</summary>
    public Task QuitCleanup() => Locked(() =>
    {
        foreach (var s in _states.Values.Where(s => s.Status == SessionStatus.Uploaded).ToList())
        {
            try { _store.Remove(s.SessionId); lock (_states) _states.Remove(s.SessionId); }
            catch (IOException e) { DeskLog.Line($"cleanup {s.LogLabel}: {e.Message}"); }
        }
        return Task.FromResult(0);
    });

    public Task<int> OpenCount() => Read(() => _states.Values.Count(s => s.Status == SessionStatus.Open));
    public Task<int> RecoveryCount() => Read(() => _states.Values.Count(s => s.NeedsRecovery));
    public Task<IReadOnlyList<SessionSnapshot>> All() => Read<IReadOnlyList<SessionSnapshot>>(() => _states.Values.Select(Snap).ToList());
    public Task<SessionSnapshot?> Get(string id) => Read(() => _states.TryGetValue(id, out var s) ? Snap(s) : null);
    public Task<string?> DirectoryOf(string id) => Read(() => _states.ContainsKey(id) ? _store.DirectoryOf(id) : null);
    public Task<string?> LocalFile(string id) => Read(() => _states.TryGetValue(id, out var s) && File.Exists(FilePath(s)) ? FilePath(s) : null);

    /// <summary>Returns the failure, kept in the state too, or null once the server has the file.</summary>
    private async Task<HelperException?> Upload(SessionState s, bool force)
    {
        var file = FilePath(s);
        try
        {
            if (!File.Exists(file)) throw HelperException.Unreadable();
            var hash = Hash(file);
            if (!force && hash == s.UploadedHash) { s.Dirty = false; return null; }
            s.Dirty = true;
            if (s.Token is null || s.FileUrl is null) throw HelperException.Unauthorized();
            s.LockId ??= (await _client.Lock(s.FileUrl, s.Token).ConfigureAwait(false)).Lock;
            var etag = await _client.Put(s.FileUrl, s.Token, s.LockId ?? "", file).ConfigureAwait(false);
            s.Etag = etag ?? s.Etag;
            s.UploadedHash = hash;
            s.Dirty = false;
            s.LastUploadedAt = DateTimeOffset.UtcNow;
            s.Status = SessionStatus.Open;
            s.NeedsRecovery = false;
            s.LastError = null;
            return null;
        }
        catch (Exception e) when (e is HelperException or IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
        {
            DeskLog.Line($"upload {s.LogLabel}: {e.Message}");
            var failure = e as HelperException ?? HelperException.Io(e.Message);
            Fail(s, failure);
            return failure;
        }
        finally
        {
            if (_states.ContainsKey(s.SessionId)) Save(s);
        }
    }

    private void Fail(SessionState s, HelperException e)
    {
        s.Status = e.Kind switch
        {
            HelperErrorKind.Unauthorized => SessionStatus.NeedsTicket,
            HelperErrorKind.Conflict or HelperErrorKind.PreconditionFailed => SessionStatus.Conflict,
            _ => SessionStatus.Error,
        };
        s.NeedsRecovery = true;
        s.LastError = e.Message;
    }

    private async Task TryUnlock(SessionState s)
    {
        if (s.FileUrl is null || s.Token is null || s.LockId is null) return;
        try { await _client.Unlock(s.FileUrl, s.Token, s.LockId).ConfigureAwait(false); }
        catch (Exception e) when (e is HelperException or HttpRequestException or TaskCanceledException) { DeskLog.Line($"unlock {s.LogLabel}: {e.Message}"); }
    }

    private void Save(SessionState s)
    {
        lock (_states) _states[s.SessionId] = s;
        _store.Save(s);
    }

    private string FilePath(SessionState s) => Path.Combine(_store.DirectoryOf(s.SessionId), s.Filename);
    private SessionSnapshot Snap(SessionState s) => new(s with { }, _store.DirectoryOf(s.SessionId), FilePath(s));

    private static string Hash(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private async Task<T> Locked<T>(Func<Task<T>> work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return await work().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private Task<T> Read<T>(Func<T> read)
    {
        lock (_states) return Task.FromResult(read());
    }
}
