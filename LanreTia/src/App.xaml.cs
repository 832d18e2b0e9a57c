using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using LanreTia.Core;
using WinRT.Interop;

namespace LanreTia;

/// <summary>
/// Unpackaged WinUI 3 app: tray icon + an edit window per session.
/// Closing an edit window never closes the session; the tray does.
/// </summary>
public partial class App : Application
{
    private readonly DeskController _controller;

    private TrayIcon? _tray;
    private DispatcherQueue? _ui;
    private SettingsWindow? _settings;
    // Hidden window that owns the app lifetime.
    private Window? _lifetime;
    private bool _lifetimeForceClose;
    private (int Open, int Recovery) _counts;
    private bool _quitting;
    /// <summary>
    /// Keyed by session id with exact ordinal matching. There is at most one Done window per
    /// session.
    /// </summary>
    private readonly Dictionary<string, ManualDoneWindow> _manualWindows = new(StringComparer.Ordinal);
    /// <summary>Written on the UI thread only — see <see cref="RefreshUiState"/>.</summary>
    private IReadOnlyList<TraySession> _traySessions = [];

    public App(DeskController controller)
    {
        _controller = controller;
        InitializeComponent();
        _ui = DispatcherQueue.GetForCurrentThread();

        UnhandledException += (_, e) =>
        {
            DeskLog.Line($"ui: {e.Exception}");
            // Marking the exception handled logs it and keeps the tray app alive instead of
            // terminating.
            e.Handled = true;
        };

        _controller.Notify = (title, body) => RunOnUi(() => Toasts.Show(title, body));
        _controller.Changed += () => _ = RefreshUiState();

        // The controller completes from background tasks and must never touch XAML — so
        // it keeps one UI funnel. A session entering manual mode must not move user focus
        // when it arrives.
        _controller.InvokeUi = RunOnUi;
        _controller.ManualModeEntered += id => RunOnUi(() =>
        {
            _ = ShowManual(id, activate: false);
            _ = RefreshUiState();
        });
        _controller.ManualModeExited += id => RunOnUi(() =>
        {
            CloseManual(id);
            _ = RefreshUiState();
        });
    }

    /// <summary>
    /// Run work on the UI thread: inline when already there, queued otherwise.
    /// </summary>
    private void RunOnUi(Action action)
    {
        var q = _ui ?? DispatcherQueue.GetForCurrentThread();
        // With no dispatcher available, the work runs inline on the calling thread.
        if (q is null) { action(); return; }
        if (q.HasThreadAccess) action(); else q.TryEnqueue(() => action());
    }

    /// <summary>
    /// Queue work on the UI thread, even when already on it.
    /// </summary>
    private void PostUi(Action action)
    {
        var q = _ui ?? DispatcherQueue.GetForCurrentThread();
        if (q is null) { action(); return; }
        // Queued even when already on the UI thread, so the tray callback returns before any
        // dialog or window opens.
        q.TryEnqueue(() => action());
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Captured again at launch, so the queue belongs to the thread running the app.
        _ui = DispatcherQueue.GetForCurrentThread();

        _tray = new TrayIcon
        {
            Sessions = () => _traySessions,
            Counts = () => _counts,
        };
        _tray.SettingsClicked += () => PostUi(ShowSettings);
        _tray.QuitClicked += () => PostUi(() => _ = Quit());
        _tray.SessionAction += (id, action) => PostUi(() => _ = HandleSession(id, action));

        EnsureLifetimeWindow();

        // Notification clicks restore the unfinished edits.
        Toasts.Activated += OnNotificationActivated;
        Toasts.Register();

        _ = _controller.RefreshCountsAsync();
        _ = RefreshUiState();
    }

    private void ShowSettings()
    {
        if (_settings != null)
        {
            _settings.Present();
            return;
        }
        try
        {
            _settings = new SettingsWindow(_controller.Trust);
            _settings.Present();
        }
        catch (Exception ex)
        {
            // Reset so the next Settings click tries to create the window again.
            _settings = null;
            DeskLog.Line($"settings create: {ex}");
        }
    }

    /// <summary>One tray menu command on the UI thread.</summary>
    private async Task HandleSession(string id, string action)
    {
        switch (action)
        {
            case "open":
                await _controller.OpenLocal(id).ConfigureAwait(true);
                break;
            case "copy":
                // Without a tray handle, the save dialog gets no owner window.
                var owner = _tray?.Hwnd ?? IntPtr.Zero;
                await _controller.SaveCopy(id, owner).ConfigureAwait(true);
                break;
            case "retry":
                await _controller.RetryUpload(id).ConfigureAwait(true);
                break;
            case "discard":
                // When the user declines the confirmation, the session is left untouched.
                if (!TaskDialogs.ConfirmDiscard()) break;
                await _controller.Discard(id).ConfigureAwait(true);
                break;
            case "done":
                // The user asked for this window, so it takes focus, unlike windows opened by
                // ManualModeEntered.
                await ShowManual(id, true);
                break;
            case "folder":
                await _controller.ShowInFolder(id).ConfigureAwait(true);
                break;
        }
    }

    private async Task ShowManual(string id, bool activate)
    {
        if (PresentExisting(id, activate)) return;

        var status = await _controller.ManualStatus(id);
        // The session may have left manual mode during the await, so no window opens for it then.
        if (status is null || !_controller.IsManual(id)) return;
        // Another call may have opened the window during the await; that one is raised instead.
        if (PresentExisting(id, activate)) return;

        var win = new ManualDoneWindow(
            status,
            _controller.ManualStatus,
            _controller.CompleteEditing);
        _manualWindows[id] = win;
        win.Closed += (_, _) => _manualWindows.Remove(id);
        win.Present(activate);
    }

    /// <summary>Raises the session's Done window if one is open; false when there is none.</summary>
    private bool PresentExisting(string id, bool activate)
    {
        if (!_manualWindows.TryGetValue(id, out var existing)) return false;
        existing.Present(activate);
        return true;
    }

    private void CloseManual(string id)
    {
        // The entry is removed before Close, so the window's Closed handler finds nothing left to
        // remove.
        if (!_manualWindows.Remove(id, out var win)) return;
        win.Close();
    }

    /// <summary>Raise the Done windows already open without creating new ones.</summary>
    private void FocusManualWindows()
    {
        // Iterate over a copy, since window events can change the dictionary.
        foreach (var win in _manualWindows.Values.ToList()) win.Present();
    }

    /// <summary>
    /// The one path that opens Done windows the app does not already have open: a notification click.
    /// </summary>
    private async Task RestoreManualWindows()
    {
        var ids = _controller.ManualSessionIds();
        // With no session in manual mode, a notification click only raises the Done windows
        // already open.
        if (ids.Count == 0)
        {
            FocusManualWindows();
            return;
        }
        foreach (var id in ids)
            await ShowManual(id, activate: true);
    }

    /// <summary>
    /// Notification click. Restoring every unfinished edit covers the click
    /// on any of them, with no need to decode what the toast meant.
    /// </summary>
    private void OnNotificationActivated() => RunOnUi(() => _ = RestoreManualWindows());

    private async Task RefreshUiState()
    {
        // Publish snapshot state on the UI thread only, after the await completes.
        var snaps = await _controller.Engine.All();
        var sessions = snaps
            .Select(s => new TraySession(
                s.State.SessionId,
                s.State.Filename,
                s.State.OriginHost,
                s.State.Status,
                s.State.Dirty,
                s.State.LastError,
                s.State.NeedsRecovery,
                HasToken: s.State.Token != null,
                IsManual: _controller.IsManual(s.State.SessionId)))
            .ToList();
        var counts = _controller.Live.Snapshot();
        RunOnUi(() =>
        {
            _traySessions = sessions;
            _counts = (counts.Open, counts.Recovery);
            UpdateTray();
        });
    }

    private void UpdateTray()
    {
        if (_tray is null) return;
        _tray.SetTip("LanreTia — " + L10n.T("menu-counts", _counts.Open, _counts.Recovery));
        _tray.RefreshTheme();
    }

    /// <summary>
    /// Single shared window for the app's lifetime, so that closing the last Done window
    /// does not shut the app down. This window is never shown in the switcher and is only
    /// closed on quit.
    /// </summary>
    private void EnsureLifetimeWindow()
    {
        if (_lifetime != null) return;
        var win = new Window { Title = "LanreTia" };
        var hwnd = WindowNative.GetWindowHandle(win);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);
        appWindow.IsShownInSwitchers = false;
        appWindow.Closing += (_, args) =>
        {
            // Only Quit sets this flag. Any other close request is cancelled and the window is
            // hidden, so the app keeps running with no visible window.
            if (_lifetimeForceClose) return;
            args.Cancel = true;
            appWindow.Hide();
        };
        appWindow.Hide();
        _lifetime = win;
    }

    private async Task Quit()
    {
        // Repeated quit clicks are ignored once shutdown has begun.
        if (_quitting) return;
        _quitting = true;
        // Must be set before the lifetime window is closed, or its Closing handler cancels the
        // close and only hides it.
        _lifetimeForceClose = true;
        _lifetime?.Close();
        _lifetime = null;
        _settings?.ForceClose();
        // Iterate over a copy, because each Close raises Closed, which removes the entry from the
        // dictionary.
        foreach (var win in _manualWindows.Values.ToList())
            win.Close();
        _manualWindows.Clear();
        // The controller shuts down before notifications are unregistered and the tray is
        // disposed. Exit comes last.
        await _controller.QuitAsync().ConfigureAwait(true);
        Toasts.Activated -= OnNotificationActivated;
        Toasts.Unregister();
        _tray?.Dispose();
        Current.Exit();
    }
}
