/*
 * Turns file-system events and a once-a-second editor check into four callbacks, each called with
 * the session id. Every matching write event restarts a one-shot 750 ms timer, so a burst of saves
 * gives one onChanged once the burst goes quiet. Each tick passes editor presence to CloseWatch
 * while holding _lock, then fires the returned signal's callback after releasing it. _disposed is
 * read under the same lock, so once Dispose has set it no event rearms the debounce timer and no
 * tick reaches CloseWatch.
 */
using LanreTia.Core;

namespace LanreTia;

/// <summary>
/// Watches one session's working file: saves (debounced) raise onChanged, and a one-second
/// <see cref="CloseWatch"/> tick fed by <see cref="FileOpeners.IsEditorPresent"/> raises onClosed,
/// onManual when no editor can be seen, and onAutoDetected when one shows up again.
/// </summary>
internal sealed class SessionWatcher : IDisposable
{
    private readonly string _file;
    private readonly string _id;
    private readonly Action<string> _onChanged, _onClosed, _onManual, _onAutoDetected;
    private readonly FileSystemWatcher _fs;
    private readonly Timer _debounce;
    private readonly Timer _tick;
    private readonly CloseWatch _watch = new();
    private readonly object _lock = new();
    private bool _disposed;

    public bool IsManual => _watch.Current == CloseWatch.Mode.Manual;

    public SessionWatcher(string dir, string file, string id, Action<string> onChanged, Action<string> onClosed,
        Action<string> onManual, Action<string> onAutoDetected)
    {
        _file = file;
        _id = id;
        _onChanged = onChanged;
        _onClosed = onClosed;
        _onManual = onManual;
        _onAutoDetected = onAutoDetected;
        // Created with no due time, so the timer stays idle until OnFileEvent arms it.
        _debounce = new Timer(_ => Fire(_onChanged));
        _fs = new FileSystemWatcher(dir)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
            IncludeSubdirectories = false,
        };
        // Editors often save through a temporary file that is renamed over the original.
        _fs.Changed += OnFileEvent;
        _fs.Created += OnFileEvent;
        _fs.Renamed += OnFileEvent;
        _fs.EnableRaisingEvents = true;
        // First check one second after construction, then every second, until Tick sees Closed and
        // stops it.
        _tick = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // Events for other files in the same folder are dropped. The path comparison ignores case,
        // as Windows paths do.
        if (!string.Equals(e.FullPath, _file, StringComparison.OrdinalIgnoreCase)) return;
        // Change resets the due time on every event and gives no period, so saves at 0, 300 and
        // 600 ms produce a single onChanged at about 1350 ms.
        lock (_lock) if (!_disposed) _debounce.Change(TimeSpan.FromMilliseconds(750), Timeout.InfiniteTimeSpan);
    }

    private void Tick()
    {
        CloseWatch.Signal signal;
        lock (_lock)
        {
            if (_disposed) return;
            signal = _watch.Tick(FileOpeners.IsEditorPresent(_file));
            // Stops the timer inside the lock as soon as Closed is seen, so no later tick feeds
            // CloseWatch after the session is reported closed.
            if (signal == CloseWatch.Signal.Closed) _tick.Change(Timeout.Infinite, Timeout.Infinite);
        }
        switch (signal)
        {
            case CloseWatch.Signal.EnterManual: Fire(_onManual); break;
            case CloseWatch.Signal.SwitchToAuto: Fire(_onAutoDetected); break;
            case CloseWatch.Signal.Closed: Fire(_onClosed); break;
        }
    }

    private void Fire(Action<string> callback)
    {
        // Callbacks run on timer threads, so an exception is logged and swallowed here rather than
        // left unhandled on a thread-pool thread.
        try { callback(_id); }
        catch (Exception e) { DeskLog.Line($"watcher: {e.Message}"); }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Only the flag is set under the lock. The watcher and timers are disposed after
            // releasing it, and a second Dispose returns here.
            if (_disposed) return;
            _disposed = true;
        }
        _fs.Dispose();
        _tick.Dispose();
        _debounce.Dispose();
    }
}
