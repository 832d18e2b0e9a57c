/*
 * Edits OriginTrust settings through one long-lived window. Present copies the allowed sites, the
 * read-only managed sites and the prompt flag into the controls each time the window is shown.
 * Done writes them back through Apply, then hides the window. A title-bar close is cancelled and
 * turned into a hide, so the same instance can be presented again, and only ForceClose really
 * closes it. Edits left without pressing Done are lost, because the next Present reloads the text
 * box from the stored list.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanreTia.Core;

namespace LanreTia;

/// <summary>
/// Allowed sites (one per line; a line removed forgets the site), managed sites, the prompt for
/// unknown sites, and the log. Closing only hides the window; Quit closes it for good.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private readonly OriginTrust _trust;
    private readonly TextBox _allowed;
    private readonly TextBlock _managed;
    private readonly ToggleSwitch _prompt;
    /// <summary>
    /// Set only by ForceClose, so the Closing handler lets that one close through.
    /// </summary>
    private bool _forceClose;

    public SettingsWindow(OriginTrust trust)
    {
        _trust = trust;
        Title = "LanreTia — " + L10n.T("settings-title");
        var panel = new StackPanel { Spacing = 8, Padding = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = L10n.T("settings-allowed-sites"), FontSize = 16 });
        // AcceptsReturn makes this a multi-line box holding one site per line, which Apply splits
        // back apart.
        _allowed = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 120, PlaceholderText = L10n.T("settings-allowed-hint") };
        panel.Children.Add(_allowed);
        panel.Children.Add(new TextBlock { Text = L10n.T("settings-allowed-hint"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = L10n.T("settings-managed-sites"), FontSize = 16 });
        _managed = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_managed);
        _prompt = new ToggleSwitch { Header = L10n.T("settings-prompt") };
        panel.Children.Add(_prompt);
        panel.Children.Add(new TextBlock { Text = L10n.T("settings-prompt-hint"), TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var log = new Button { Content = L10n.T("settings-open-log") };
        // ShellOpen.OpenFile brings forward an editor that already shows the log instead of
        // opening a second one.
        log.Click += (_, _) => ShellOpen.OpenFile(Paths.LogFile(null));
        var done = new Button { Content = L10n.T("settings-done") };
        // Apply logs its own failures, so the window hides even when saving failed.
        done.Click += (_, _) => { Apply(); AppWindow.Hide(); };
        buttons.Children.Add(log);
        buttons.Children.Add(done);
        panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel };
        AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 560));
        AppWindow.Closing += (_, args) =>
        {
            if (_forceClose) return;
            // Cancelling the close keeps the window object alive for the next Present.
            args.Cancel = true;
            AppWindow.Hide();
        };
    }

    /// <summary>Shows the window with the stored settings.</summary>
    public void Present()
    {
        // Apply splits on both '\r' and '\n', so this separator and one typed by the user both
        // read back as line breaks.
        _allowed.Text = string.Join("\r", _trust.AllowedSites);
        var managed = _trust.ManagedSites;
        // An empty managed list shows the localized "none" text instead of a blank line.
        _managed.Text = managed.Count == 0 ? L10n.T("settings-none") : string.Join("\n", managed);
        _prompt.IsOn = _trust.PromptUnknownOrigins;
        AppWindow.Show(true);
        Activate();
    }

    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>Sites no longer listed are removed, new valid ones allowed; other lines are ignored.</summary>
    private void Apply()
    {
        try
        {
            // Lines are trimmed and empty ones dropped. Lines for which OriginNorm.Parse gives
            // null are removed by OfType<string>. The ordinal set collapses duplicates, so the
            // same site typed twice is allowed once.
            var listed = _allowed.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(OriginNorm.Parse).OfType<string>().ToHashSet(StringComparer.Ordinal);
            // Stored sites missing from the parsed list are removed, which is how deleting a line
            // forgets a site.
            foreach (var site in _trust.AllowedSites.Where(s => !listed.Contains(s))) _trust.Remove(site);
            // Allow is called for every listed site, including ones already stored.
            foreach (var site in listed) _trust.Allow(site);
            // Saved last, so if an earlier step throws, the flag keeps its old value while the
            // changes already made stay made.
            _trust.PromptUnknownOrigins = _prompt.IsOn;
        }
        catch (Exception e)
        {
            DeskLog.Line($"settings save: {e.Message}");
        }
    }
}
