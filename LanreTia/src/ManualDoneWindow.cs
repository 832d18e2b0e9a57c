/*
 * Shows a small window for one editing session with the file name, an upload-status card and a
 * done button, all built in code by the constructor. Present shows the window and starts a
 * one-second timer. Each tick asks the status callback about the session and rewrites the card
 * text, and a null reply closes the window. The done button passes the session id to the done
 * callback. ManualEditStatusText turns a status and the current time into localized age text.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LanreTia.Core;
using WinRT.Interop;

namespace LanreTia;

/// <summary>
/// A null LastUploadedAt selects the no-upload wording, and Dirty wraps the age text in the
/// pending-upload message.
/// </summary>
internal sealed record ManualEditStatus(
    string SessionId,
    string Filename,
    DateTimeOffset? LastUploadedAt,
    bool Dirty);

internal static class ManualEditStatusText
{
    /// <summary>
    /// Builds the age text first, so a dirty status still reports when the last upload happened,
    /// inside the pending message.
    /// </summary>
    public static string Format(ManualEditStatus status, DateTimeOffset now)
    {
        var age = FormatAge(status.LastUploadedAt, now);
        if (!status.Dirty) return age;
        return L10n.T("done-upload-pending", age);
    }

    private static string FormatAge(DateTimeOffset? uploaded, DateTimeOffset now)
    {
        if (uploaded is null) return L10n.T("done-upload-none");
        var age = now - uploaded.Value;
        // An upload time later than now would give a negative age, so it is clamped to zero and
        // reads as just now.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalSeconds < 10) return L10n.T("done-upload-just-now");
        // Thresholds are checked in ascending order and counts are truncated: 45 s gives 45
        // seconds, 90 s gives the one-minute text, 59 min 50 s gives 59 minutes.
        if (age.TotalSeconds < 60) return L10n.T("done-upload-seconds", (int)age.TotalSeconds);
        if (age.TotalMinutes < 2) return L10n.T("done-upload-minute");
        if (age.TotalMinutes < 60) return L10n.T("done-upload-minutes", (int)age.TotalMinutes);
        if (age.TotalHours < 2) return L10n.T("done-upload-hour");
        // This line is reached only at two hours or more, so 3 h 40 min reports 3 hours.
        return L10n.T("done-upload-hours", Math.Max(2, (int)age.TotalHours));
    }
}

internal sealed class ManualDoneWindow : Window
{
    private readonly string _sessionId;
    /// <summary>
    /// Both callbacks are keyed by the session id, and a null status means the window should close.
    /// </summary>
    private readonly Func<string, Task<ManualEditStatus?>> _status;
    private readonly Func<string, Task> _done;
    private readonly TextBlock _uploadStatus;
    private readonly Button _doneButton;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    /// <summary>
    /// Stops ticks from overlapping while an earlier status call is still awaited, because the call
    /// may take longer than the one-second interval.
    /// </summary>
    private bool _updating;

    public ManualDoneWindow(ManualEditStatus initial, Func<string, Task<ManualEditStatus?>> status, Func<string, Task> done)
    {
        _sessionId = initial.SessionId;
        _status = status;
        _done = done;
        Title = "LanreTia";

        var secondaryText = ResourceBrush("TextFillColorSecondaryBrush");

        var panel = new StackPanel { Spacing = 16, Padding = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = initial.Filename,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = L10n.T("done-body"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = secondaryText
        });
        _uploadStatus = new TextBlock
        {
            Text = ManualEditStatusText.Format(initial, DateTimeOffset.UtcNow),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        var statusCard = new Border
        {
            Child = _uploadStatus,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        // Theme brushes are applied only when the resource exists; otherwise the card keeps its
        // default look.
        var cardBackground = ResourceBrush("CardBackgroundFillColorDefaultBrush");
        var cardBorder = ResourceBrush("CardStrokeColorDefaultBrush");
        if (cardBackground is not null) statusCard.Background = cardBackground;
        if (cardBorder is not null) statusCard.BorderBrush = cardBorder;
        panel.Children.Add(statusCard);
        _doneButton = new Button { Content = L10n.T("done-button"), MinWidth = 104, HorizontalAlignment = HorizontalAlignment.Right };
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) &&
            style is Style accentStyle)
        {
            _doneButton.Style = accentStyle;
        }
        _doneButton.Click += Done_Click;
        panel.Children.Add(_doneButton);
        Content = panel;
        // If the Mica backdrop cannot be created, the error is ignored and the window keeps its
        // default background.
        try { SystemBackdrop = new MicaBackdrop(); } catch { }
        ConfigureWindow();
        // The timer is tied to the dispatcher queue of the calling thread, so the window must be
        // built on a UI thread.
        _timer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += Refresh_Tick;
        // Stopping the timer on close keeps later ticks from running against a closed window.
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// The timer starts only here, so the status text stays at its initial value until the first
    /// call. If showing fails before the timer starts, the window is activated but not refreshed.
    /// </summary>
    public void Present(bool activate = true)
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd)).Show(activate);
            if (activate) FileOpeners.BringHwndToFront(hwnd);
            _timer.Start();
        }
        catch (Exception ex)
        {
            DeskLog.Line("done present: " + ex.Message);
            Activate();
        }
    }

    private async void Refresh_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        if (_updating) return;
        _updating = true;
        try
        {
            var state = await _status(_sessionId);
            // A null status means the session no longer exists, so the window closes itself.
            if (state is null) { Close(); return; }
            _uploadStatus.Text = ManualEditStatusText.Format(state, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            DeskLog.Line("done refresh: " + ex.Message);
        }
        finally
        {
            _updating = false;
        }
    }

    private async void Done_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks repeat clicks while the callback runs. It is enabled again
        // only if the callback throws.
        _doneButton.IsEnabled = false;
        try { await _done(_sessionId); }
        catch (Exception ex)
        {
            DeskLog.Line("done close: " + ex.Message);
            _doneButton.IsEnabled = true;
        }
    }

    private void ConfigureWindow()
    {
        try
        {
            var id = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            var appWindow = AppWindow.GetFromWindowId(id);
            appWindow.Title = Title;
            appWindow.IsShownInSwitchers = true;
            appWindow.Resize(new Windows.Graphics.SizeInt32(500, 310));
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (File.Exists(icon)) appWindow.SetIcon(icon);
            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsMaximizable = false;
                presenter.IsResizable = false;
            }
            var area = DisplayArea.GetFromWindowId(id, DisplayAreaFallback.Primary);
            // Centers the fixed 500×310 size in the work area. For example, a 1920×1040 area at
            // the origin gives x = 710 and y = 365.
            var x = area.WorkArea.X + ((area.WorkArea.Width - 500) / 2);
            var y = area.WorkArea.Y + ((area.WorkArea.Height - 310) / 2);
            appWindow.Move(new Windows.Graphics.PointInt32(x, y));
        }
        catch (Exception ex)
        {
            DeskLog.Line("done window: " + ex.Message);
        }
    }

    private static Brush? ResourceBrush(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush
            ? brush
            : null;
}
