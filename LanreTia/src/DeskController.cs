/*
 * Connects the shell process to the session engine. Start builds the cache root, origin trust,
 * engine and a loopback listener whose handler calls back into this instance, then starts a
 * named-pipe loop for enroll messages and a two-minute heartbeat. A launch goes through OpenFile,
 * which gates the origin, hands the request to the engine, arms a per-session watcher and opens
 * the file through the UI dispatcher. Watcher callbacks drive uploads, manual-mode events and
 * session close. Most paths that change session state end in RefreshCountsAsync, which updates
 * Live and raises Changed; the watcher table is shared across threads under one lock.
 */
using System.IO.Pipes;
using LanreTia.Core;

namespace LanreTia;

/// <summary>
/// Connects Core to the shell: loopback callbacks, per-ticket watchers, tray state,
/// and user notifications.
/// The resident EXE owns this; loopback serves only while it is alive.
/// </summary>
public sealed class DeskController
{
    /// <summary>
    /// The constructor sets this, so it points at the most recently built controller; the first
    /// loopback OnOpen lambda reaches the controller through it.
    /// </summary>
    public static DeskController? Current { get; private set; }

    /// <summary>Counts live states for the tray, off the in-memory mirror.</summary>
    public LiveStatus Live { get; } = new();

    public OriginTrust Trust { get; }
    /// <summary>
    /// Raised at the end of RefreshCountsAsync. Because that method awaits with
    /// ConfigureAwait(false), subscribers may be called on a thread-pool thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>A session's watcher switched into manual mode. Carries the session id.</summary>
    public event Action<string>? ManualModeEntered;

    /// <summary>Manual mode ended or was cleared: editor closed, completed, discarded,
    /// or the file was launched again. Carries the session id.</summary>
    public event Action<string>? ManualModeExited;

    /// <summary>
    /// Only Start calls this, and every construction overwrites Current.
    /// </summary>
    private DeskController(string cacheRoot, OriginTrust trust, SessionEngine engine, LoopbackListener? loopback)
    {
        CacheRoot = cacheRoot;
        Trust = trust;
        Engine = engine;
        _loopback = loopback;
        Current = this;
    }

    /// <summary>
    /// Order matters: the handler must exist before the listener, and the listener before the
    /// controller. The handler's OnOpen and Status are then rebound to the controller. Any
    /// enrollment prompt is resolved before the pipe loop and heartbeat start.
    /// </summary>
    public static DeskController Start(string? enrollUrl)
    {
        var root = Paths.CacheRoot();
        // The folder is restricted before logging, trust and the session store are pointed at it.
        CacheAcl.RestrictToCurrentUser(root);
        DeskLog.SetRoot(root);
        ShellIntegration.Register();
        var trust = new OriginTrust(root, new DpapiProtector());
        var engine = new SessionEngine(new SessionStore(root), client: null);
        var live = new LiveStatus();
        var handler = new LoopbackHandler
        {
            Status = () => live.Snapshot(),
            TrustedOrigin = origin => trust.IsAllowed(origin),
            PairingMacs = (origin, challenge) => PairingMac.Macs(trust.Pairings(origin), origin, challenge),
            PairingValid = (origin, challenge, mac) => PairingMac.Verify(mac, trust.Pairings(origin), origin, challenge),
        };
        handler.OnOpen = (req, asking) => Current?.OnOpen(req, asking);
        var loopback = new LoopbackListener(handler);
        var controller = new DeskController(root, trust, engine, loopback);
        // Now that `controller` exists the loopback serves this instance's own engine.
        handler.OnOpen = (req, asking) => controller.OnOpen(req, asking);
        // Each status request blocks the loopback thread on fresh engine counts, so the reply
        // reflects the store rather than the last cached numbers.
        handler.Status = () =>
        {
            controller.RefreshCountsAsync().GetAwaiter().GetResult();
            return controller.Live.Snapshot();
        };

        // A failed listener start is only logged. The controller is still returned and pipe IPC
        // and the heartbeat still run, but no loopback requests are served.
        if (!loopback.Start())
            DeskLog.Line(L10n.T("notify-loopback-failed"));

        if (!string.IsNullOrEmpty(enrollUrl))
        {
            // A null result from the dialog means nothing is applied.
            var message = TaskDialogs.PromptEnroll(enrollUrl, trust);
            if (message is not null) controller.ApplyEnroll(message);
        }

        controller.StartIpc();
        // The first tick comes after 120 s and then every 120 s. The timer is kept in a field so
        // QuitAsync can dispose it.
        controller._heartbeat = new Timer(_ => _ = controller.HeartbeatAsync(), null,
            dueTime: TimeSpan.FromSeconds(120), period: TimeSpan.FromSeconds(120));
        return controller;
    }

    /// <summary>
    /// Called from Start and from the pipe loop, so it may run on a background thread. Any
    /// exception, including one from RequireSecure, is logged and the message is dropped.
    /// </summary>
    public void ApplyEnroll(EnrollMessage message)
    {
        try
        {
            var site = OriginNorm.Parse(message.Site);
            if (site is null) { DeskLog.Line("setup deny invalid site"); return; }
            OriginNorm.RequireSecure(site);
            var secret = PairingMac.ParseSecret(message.Secret);
            if (secret is null) { DeskLog.Line("setup deny invalid secret"); return; }
            // Site and secret are validated before the action is read, so a malformed deny is
            // logged as invalid rather than as a deny.
            if (message.Action == "deny") { DeskLog.Line($"setup deny origin={site}"); return; }
            var gate = new OriginGate(Trust, _client);
            var evaluated = gate.EvaluateSite(site);
            // Allow adds only the pairing. Prompt together with action "allow" adds the origin to
            // the allow list and then the pairing. Prompt with any other action, or any other
            // evaluation, is logged as ignored.
            if (evaluated is SiteEvaluate.Allow)
            {
                Trust.AddPairing(site, secret);
                DeskLog.Line($"setup connect origin={site}");
            }
            else if (evaluated is SiteEvaluate.Prompt && message.Action == "allow")
            {
                Trust.Allow(site);
                Trust.AddPairing(site, secret);
                DeskLog.Line($"setup prompt origin={site}");
            }
            else
                DeskLog.Line($"setup ignore origin={site}");
        }
        catch (Exception e)
        {
            DeskLog.Line($"setup failed: {e.Message}");
        }
    }

    /// <summary>
    /// Each server instance takes one client and one message. Cancellation from QuitAsync ends the
    /// loop. Other errors are logged and retried after 200 ms; if cancellation arrives during that
    /// delay, the delay throws and the task ends.
    /// </summary>
    private void StartIpc()
    {
        _ipcCts = new CancellationTokenSource();
        var token = _ipcCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The previous server is disposed before a new one is created, so only one is
                    // held. It lives in a field so QuitAsync can dispose it.
                    _pipe?.Dispose();
                    _pipe = InstanceIpc.CreateServer();
                    await _pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                    var message = InstanceIpc.Read(_pipe);
                    if (message is not null) ApplyEnroll(message);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    DeskLog.Line($"pipe: {e.Message}");
                    await Task.Delay(200, token).ConfigureAwait(false);
                }
            }
        }, token);
    }

    /// <summary>
    /// The loopback callback returns void, so the task is discarded; OpenFile catches its own
    /// exceptions.
    /// </summary>
    private void OnOpen(LaunchRequest request, string? askingOrigin)
    {
        _ = OpenFile(request, askingOrigin);
    }

    /// <summary>Evaluate the origin and open the file unless the origin still needs a prompt.</summary>
    public async Task OpenFile(LaunchRequest request, string? askingOrigin)
    {
        try
        {
            var gate = new OriginGate(Trust, _client);
            var evaluated = await gate.Evaluate(request.Locator, askingOrigin).ConfigureAwait(false);
            // An origin that still needs a prompt returns here without any notification, open or
            // count refresh.
            if (evaluated is OriginEvaluate.Prompt) return;
            Notify?.Invoke(L10n.T("notify-opening-title", request.Locator.Filename), L10n.T("notify-opening-body"));
            var snap = await Engine.HandleLaunch(request).ConfigureAwait(false);
            // The watcher is armed before the file is checked, so a session whose download failed
            // is still watched.
            Watch(snap);
            await RefreshCountsAsync().ConfigureAwait(false);
            // Continuations run off the UI thread after ConfigureAwait(false), so the shell open
            // is dispatched through RunOnUi.
            if (File.Exists(snap.FilePath)) RunOnUi(() => ShellOpen.OpenFile(snap.FilePath));
            else
            {
                // When the engine recorded no error, a generic "not downloaded" text is shown
                // instead.
                var err = snap.State.LastError ?? L10n.T("notify-file-not-downloaded");
                DeskLog.Line($"could not download {snap.State.LogLabel}: {err}");
                Notify?.Invoke(L10n.T("notify-could-not-open-title", snap.State.Filename), err);
            }
        }
        catch (HelperException e) when (e.Kind == HelperErrorKind.Locked)
        {
            DeskLog.Line($"could not lock: held by {e.Owner ?? "another client"}");
            Notify?.Invoke(L10n.T("notify-file-locked-title"),
                e.Owner is null ? L10n.T("notify-locked-other") : L10n.T("notify-locked-by", e.Owner));
            await RefreshCountsAsync().ConfigureAwait(false);
        }
        catch (HelperException e) when (e.Kind == HelperErrorKind.Unauthorized)
        {
            DeskLog.Line("ticket expired — use Edit locally again");
            Notify?.Invoke(L10n.T("notify-ticket-expired-title"), L10n.T("notify-ticket-expired-body"));
            await RefreshCountsAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            DeskLog.Line($"could not open: {e.Message}");
            Notify?.Invoke("LanreTia", UserFacing(e));
            await RefreshCountsAsync().ConfigureAwait(false);
        }
    }

    private readonly LoopbackListener? _loopback;
    private readonly LocalEditClient _client = new();
    private CancellationTokenSource? _ipcCts;
    private NamedPipeServerStream? _pipe;
    private Timer? _heartbeat;

    /// <summary>
    /// Keyed by session id, with at most one watcher per session. It is read and written only under
    /// _watchLock, because watcher callbacks, engine continuations and UI calls arrive on different
    /// threads.
    /// </summary>
    private readonly Dictionary<string, SessionWatcher> _watchers = new();
    private readonly object _watchLock = new();

    /// <summary>Optional hook for the UI shell (set by App).</summary>
    public Action<string, string>? Notify { get; set; }

    /// <summary>Marshals WinUI actions onto the UI thread when present.</summary>
    public Action<Action>? InvokeUi { get; set; }

    /// <summary>Core results may be on a background continuation; shell calls need UI dispatch.</summary>
    private void RunOnUi(Action action)
    {
        // Without a dispatcher, the action runs inline on the calling thread.
        if (InvokeUi is not null) InvokeUi(action);
        else action();
    }

    public SessionEngine Engine { get; }
    public string CacheRoot { get; }

    private void Watch(SessionSnapshot snap)
    {
        // Clear any stale manual presentation from an earlier ticket window before
        // the watcher is armed again.
        ManualModeExited?.Invoke(snap.State.SessionId);
        lock (_watchLock)
        {
            // A relaunch of the same session disposes the old watcher before replacing it, so two
            // watchers never fire for one id.
            if (_watchers.TryGetValue(snap.State.SessionId, out var existing)) { existing.Dispose(); _watchers.Remove(snap.State.SessionId); }
            var w = new SessionWatcher(snap.Directory, snap.FilePath, snap.State.SessionId,
                OnChanged, OnClosed, OnManual, OnAutoDetected);
            _watchers[snap.State.SessionId] = w;
        }
    }

    private void Unwatch(string id)
    {
        lock (_watchLock)
        {
            // An unknown id is a no-op.
            if (_watchers.TryGetValue(id, out var w)) { w.Dispose(); _watchers.Remove(id); }
        }
    }

    private void OnChanged(string id)
    {
        _ = MaybePutAsync(id);
    }

    private async Task MaybePutAsync(string id)
    {
        // The engine decides whether the change needs an upload; counts are refreshed afterwards
        // either way.
        await Engine.MaybePut(id).ConfigureAwait(false);
        await RefreshCountsAsync().ConfigureAwait(false);
    }

    private void OnClosed(string id)
    {
        _ = ClosedAsync(id);
    }

    private void OnManual(string id)
    {
        // The event is raised synchronously. The notification follows asynchronously and is shown
        // only if the engine still knows the session.
        ManualModeEntered?.Invoke(id);
        _ = NotifyManualAsync(id);
    }

    private async Task NotifyManualAsync(string id)
    {
        var status = await ManualStatus(id).ConfigureAwait(false);
        if (status is not null)
            Notify?.Invoke(L10n.T("notify-manual-title", status.Filename), L10n.T("notify-manual-body"));
    }

    private void OnAutoDetected(string id)
    {
        // The watcher detected the editor again, so manual mode is cleared.
        ManualModeExited?.Invoke(id);
    }

    /// <summary>True while the session's watcher is in manual mode.</summary>
    public bool IsManual(string id) { lock (_watchLock) return _watchers.TryGetValue(id, out var w) && w.IsManual; }

    /// <summary>Session ids currently in manual mode.</summary>
    public IReadOnlyList<string> ManualSessionIds()
    {
        // The ids are copied into a list inside the lock, so callers can enumerate them without
        // holding it.
        lock (_watchLock)
            return _watchers.Where(kv => kv.Value.IsManual).Select(kv => kv.Key).ToList();
    }

    internal async Task<ManualEditStatus?> ManualStatus(string id)
    {
        var snap = await Engine.Get(id).ConfigureAwait(false);
        // Returns null when the engine has no session for the id.
        return snap is null ? null : new ManualEditStatus(id, snap.State.Filename,
            snap.State.LastUploadedAt, snap.State.Dirty);
    }

    /// <summary>
    /// Completing from the UI takes the same path as an editor close.
    /// </summary>
    internal Task CompleteEditing(string id) => ClosedAsync(id);

    /// <summary>Editor closed or editing completed: stop watching and let the engine
    /// finish the session.</summary>
    private async Task ClosedAsync(string id)
    {
        // The watcher is disposed first, then the engine finishes the session, then manual mode is
        // cleared. A null label from the engine means no "closed" notification is shown.
        Unwatch(id);
        var label = await Engine.EditorClosed(id).ConfigureAwait(false);
        ManualModeExited?.Invoke(id);
        if (label is not null)
            Notify?.Invoke(L10n.T("notify-closed-title", label), L10n.T("notify-closed-body"));
        await RefreshCountsAsync().ConfigureAwait(false);
    }

    private async Task HeartbeatAsync()
    {
        await Engine.Heartbeat().ConfigureAwait(false);
        await RefreshCountsAsync().ConfigureAwait(false);
    }

    public async Task RefreshCountsAsync()
    {
        // The open count is awaited before the recovery count; both are stored before Changed
        // fires.
        Live.Set(await Engine.OpenCount().ConfigureAwait(false), await Engine.RecoveryCount().ConfigureAwait(false));
        Changed?.Invoke();
    }

    public async Task ShowInFolder(string id)
    {
        var dir = await Engine.DirectoryOf(id).ConfigureAwait(false);
        var file = await Engine.LocalFile(id).ConfigureAwait(false);
        RunOnUi(() =>
        {
            // The local file is preferred over its directory. When the engine returns neither,
            // nothing happens.
            if (file is not null) ShellOpen.Reveal(file);
            else if (dir is not null) ShellOpen.Reveal(dir);
        });
    }

    public async Task OpenLocal(string id)
    {
        var file = await Engine.LocalFile(id).ConfigureAwait(false);
        if (file is not null) RunOnUi(() => ShellOpen.OpenFile(file));
    }

    public async Task SaveCopy(string id, nint hwnd)
    {
        var file = await Engine.LocalFile(id).ConfigureAwait(false);
        // hwnd is passed to the shell as the owner of the save dialog.
        if (file is not null) RunOnUi(() => ShellOpen.SaveCopy(hwnd, file));
    }

    public async Task RetryUpload(string id)
    {
        // Unauthorized asks the user to launch again to rebind. Any other failure is shown through
        // UserFacing. Counts are refreshed in every case.
        try { await Engine.RetryUpload(id).ConfigureAwait(false); }
        catch (HelperException e) when (e.Kind == HelperErrorKind.Unauthorized)
        {
            Notify?.Invoke(L10n.T("notify-ticket-expired-title"), L10n.T("notify-ticket-rebind-body"));
        }
        catch (Exception e)
        {
            Notify?.Invoke(L10n.T("notify-upload-failed-title"), UserFacing(e));
        }
        await RefreshCountsAsync().ConfigureAwait(false);
    }

    public async Task Discard(string id)
    {
        // An engine failure is only logged; the watcher is still removed and manual mode is still
        // cleared.
        try { await Engine.Discard(id).ConfigureAwait(false); }
        catch (Exception e) { DeskLog.Line($"discard: {e.Message}"); }
        Unwatch(id);
        ManualModeExited?.Invoke(id);
        await RefreshCountsAsync().ConfigureAwait(false);
    }

    public async Task QuitAsync()
    {
        // Shutdown order: stop the heartbeat, cancel the pipe loop, give engine cleanup at most 30
        // s, then dispose watchers, the listener and the pipe. WaitAsync throws on timeout and the
        // empty catch swallows it, but the cleanup task itself is not cancelled.
        _heartbeat?.Dispose();
        _ipcCts?.Cancel();
        try { await Engine.QuitCleanup().WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false); }
        catch { }
        lock (_watchLock)
        {
            foreach (var w in _watchers.Values) w.Dispose();
            _watchers.Clear();
        }
        _loopback?.Dispose();
        // Disposing the pipe after cancellation releases any server still waiting for a
        // connection.
        _pipe?.Dispose();
    }

    /// <summary>
    /// Each HelperErrorKind maps to localized text, with Detail or HttpStatus where the key takes
    /// them. Locked without an owner uses the generic text. Any other exception, or any kind not
    /// listed, shows the raw exception message.
    /// </summary>
    private static string UserFacing(Exception ex) => ex switch
    {
        HelperException h when h.Kind == HelperErrorKind.InvalidLaunchUrl => L10n.T("error-invalid-launch-url", h.Detail),
        HelperException h when h.Kind == HelperErrorKind.InvalidFileUrl => L10n.T("error-invalid-file-url", h.Detail),
        HelperException h when h.Kind == HelperErrorKind.Unauthorized => L10n.T("error-unauthorized"),
        HelperException h when h.Kind == HelperErrorKind.Locked => h.Owner is null ? L10n.T("error-locked-other") : L10n.T("error-locked-by", h.Owner),
        HelperException h when h.Kind == HelperErrorKind.Conflict => L10n.T("error-conflict"),
        HelperException h when h.Kind == HelperErrorKind.PreconditionFailed => L10n.T("error-precondition"),
        HelperException h when h.Kind == HelperErrorKind.Http => L10n.T("error-http", h.HttpStatus, h.Detail),
        HelperException h when h.Kind == HelperErrorKind.Unreadable => L10n.T("error-unreadable"),
        HelperException h when h.Kind == HelperErrorKind.Io => L10n.T("error-io", h.Detail),
        HelperException h when h.Kind == HelperErrorKind.InsecureOrigin => L10n.T("error-insecure-origin", h.Detail),
        HelperException h when h.Kind == HelperErrorKind.UnsignedConfig => L10n.T("error-unsigned-config"),
        HelperException h when h.Kind == HelperErrorKind.OriginDenied => L10n.T("error-origin-denied", h.Detail),
        _ => ex.Message,
    };
}
