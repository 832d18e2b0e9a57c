/*
 * A polling state machine that decides when a local editor has closed. Each Tick reports whether
 * the editor is present, and any sighting switches to Auto. In Auto, a run of absent ticks ends
 * the watch. If no editor appears within the detection window, it falls back to Manual, and a
 * later sighting turns that back into Auto.
 */
namespace LanreTia.Core;

public sealed class CloseWatch
{
    public const int DefaultCloseTicks = 5;
    public enum Mode { Detecting, Auto, Manual }
    public enum Signal { None, EnterManual, SwitchToAuto, Closed }
    private readonly TimeSpan _detectFor;
    private readonly int _closeTicks;
    private readonly TimeProvider _clock;
    private readonly DateTimeOffset _started;
    private int _emptyTicks;
    private bool _finished;
    public Mode Current { get; private set; }
    public CloseWatch(TimeSpan? detectFor = null, int closeTicks = DefaultCloseTicks, TimeProvider? clock = null)
    {
        _detectFor = detectFor ?? TimeSpan.FromSeconds(10);
        _closeTicks = closeTicks;
        _clock = clock ?? TimeProvider.System;
        _started = _clock.GetUtcNow();
    }
    public Signal Tick(bool editorPresent)
    {
        if (_finished) return Signal.None;
        if (editorPresent)
        {
            _emptyTicks = 0;
            if (Current == Mode.Manual) { Current = Mode.Auto; return Signal.SwitchToAuto; }
            Current = Mode.Auto;
            return Signal.None;
        }
        if (Current == Mode.Auto)
        {
            _emptyTicks++;
            // With the default of 5, the fifth consecutive absent tick after a sighting returns
            // Closed once, and every later tick returns None.
            if (_emptyTicks >= _closeTicks) { _finished = true; return Signal.Closed; }
            return Signal.None;
        }
        if (Current == Mode.Detecting && _clock.GetUtcNow() - _started >= _detectFor)
        {
            Current = Mode.Manual;
            return Signal.EnterManual;
        }
        return Signal.None;
    }
}
