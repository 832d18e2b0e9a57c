/*
 * Shows a notification-area icon backed by a hidden tool window whose WndProc receives the shell's
 * callbacks, and turns menu choices into events. The constructor must register the window class,
 * create the window, and load the icon before Add, because Data() copies _hwnd and _icon into
 * every shell call. Add, Modify and Dispose all build the same icon identity from Data(), and
 * _added gates them. Each time the menu opens it pulls fresh data through the Sessions and Counts
 * delegates. The chosen item is then turned into SettingsClicked, QuitClicked or SessionAction.
 */
using System.Runtime.InteropServices;
using LanreTia.Core;

namespace LanreTia;

/// <summary>
/// Win32 タスクトレイ: 通知領域アイコンと右クリックメニュー。
/// 不可視ウィンドウを 1 つだけ持つ自前の WndProc で通知を受ける。
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The shell posts this message to _hwnd for icon events, and WndProc matches it exactly.
    /// </summary>
    private const int CallbackMsg = 0x8001; // WM_APP + 1
    private const uint TrayId = 1;
    private const int IdSettings = 1;
    private const int IdQuit = 2;
    private const int IdBase = 100;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// Holding the delegate in a field keeps it from being garbage-collected while the native
    /// window class still points at it.
    /// </summary>
    private readonly NativeMethods.WndProc _wndProc;
    private IntPtr _icon;
    private bool _added;
    /// <summary>
    /// Message id the shell broadcasts when the taskbar is recreated, compared in WndProc to re-add
    /// the icon.
    /// </summary>
    private readonly uint _taskbarCreated;

    public IntPtr Hwnd => _hwnd;
    public event Action? SettingsClicked;
    public event Action? QuitClicked;
    public event Action<string, string>? SessionAction; // (session_id, "folder"|"open"|"copy"|"retry"|"done"|"discard")
    /// <summary>
    /// Both delegates are called fresh on every menu open, and the defaults give a menu with no
    /// session groups and counts of zero.
    /// </summary>
    public Func<IReadOnlyList<TraySession>> Sessions { get; set; } = () => [];
    public Func<(int Open, int Recovery)> Counts { get; set; } = () => (0, 0);

    public TrayIcon()
    {
        _wndProc = WndProc;
        var wc = new NativeMethods.WNDCLASS
        {
            lpfnWndProc = _wndProc,
            hInstance = NativeMethods.GetModuleHandleW(null),
            lpszClassName = "LanreTiaTray",
        };
        NativeMethods.RegisterClassW(ref wc); // 登録済みでも無視（1 インスタンスのみ動く前提）
        _hwnd = NativeMethods.CreateWindowExW(
            NativeMethods.WS_EX_TOOLWINDOW, "LanreTiaTray", "LanreTia",
            0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        _taskbarCreated = NativeMethods.RegisterWindowMessageW("TaskbarCreated");
        LoadIcon();
        Add();
    }

    /// <summary>
    /// タスクバーの明暗に合わせたアイコン。
    /// </summary>
    private void LoadIcon()
    {
        // Freeing the previous handle first keeps repeated RefreshTheme calls from leaking icons.
        if (_icon != IntPtr.Zero) NativeMethods.DestroyIcon(_icon);
        var name = IsDarkTaskbar() ? "StatusIcon-dark.ico" : "StatusIcon-light.ico";
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", name);
        if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, name); // 作業ビルド系の置き方
        _icon = NativeMethods.LoadImageW(IntPtr.Zero, path, NativeMethods.IMAGE_ICON, 0, 0,
                                         NativeMethods.LR_LOADFROMFILE);
    }

    private static bool IsDarkTaskbar()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when the value exists as an int equal to 0. A missing key, a missing
            // value, a non-int value or an exception all pick the light icon.
            return key?.GetValue("SystemUsesLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    /// <summary>テーマ変更時の呼び出し口。</summary>
    public void RefreshTheme() { LoadIcon(); Modify(); }

    /// <summary>ツールチップ。</summary>
    public void SetTip(string tip)
    {
        // A 200-character tip becomes its first 127 characters.
        _tip = tip.Length > 127 ? tip[..127] : tip; // szTip は終端込み 128 文字
        Modify();
    }
    private string _tip = "LanreTia";

    private void Add()
    {
        // NIM_ADD comes before NIM_SETVERSION, and version 4 changes the lParam layout that
        // WndProc decodes.
        var data = Data();
        NativeMethods.Shell_NotifyIconW(NativeMethods.NIM_ADD, ref data);
        data.uVersion = NativeMethods.NOTIFYICON_VERSION_4;
        NativeMethods.Shell_NotifyIconW(NativeMethods.NIM_SETVERSION, ref data);
        _added = true;
    }

    private void Modify()
    {
        // Before the icon is added, only the fields change, and Add later picks them up through
        // Data().
        if (!_added) return;
        var data = Data();
        NativeMethods.Shell_NotifyIconW(NativeMethods.NIM_MODIFY, ref data);
    }

    /// <summary>
    /// Every call builds a new struct from the current _icon and _tip, and the same hWnd plus uID
    /// is how the shell identifies the icon.
    /// </summary>
    private NativeMethods.NOTIFYICONDATA Data() => new()
    {
        cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = TrayId,
        uFlags = NativeMethods.NIF_MESSAGE | NativeMethods.NIF_ICON | NativeMethods.NIF_TIP |
                 NativeMethods.NIF_SHOWTIP,
        uCallbackMessage = CallbackMsg,
        hIcon = _icon,
        szTip = _tip,
        szInfo = "",
        szInfoTitle = "",
    };

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // A recreated taskbar has no icon for us, so _added is reset and the icon is added
            // again.
            if (msg == _taskbarCreated)
            {
                _added = false;
                Add();
                return IntPtr.Zero;
            }
            // Both the query and the end message raise QuitClicked, and returning 1 lets the
            // session end.
            if (msg == NativeMethods.WM_QUERYENDSESSION || msg == NativeMethods.WM_ENDSESSION)
            {
                QuitClicked?.Invoke();
                return (IntPtr)1;
            }
            if (msg == NativeMethods.WM_CLOSE) { QuitClicked?.Invoke(); return IntPtr.Zero; }
            if (msg == CallbackMsg)
        {
            // NOTIFYICON_VERSION_4 では LOWORD が通知イベント、HIWORD がアイコン ID。
            var evt = lParam.ToInt32() & 0xFFFF;
            // A left click ends in NIN_SELECT and a right click in WM_CONTEXTMENU, each after its
            // button-up, so only these two open the menu.
            if (evt is NativeMethods.WM_CONTEXTMENU or NativeMethods.NIN_SELECT)
                ShowMenu();
            // Any other icon event, such as mouse moves, is consumed here without a menu.
            return IntPtr.Zero;
        }
            return NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than thrown through the native callback, and the
            // message then gets default handling.
            DeskLog.Line($"tray: {ex.Message}");
            return NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
        }
    }

    private void ShowMenu()
    {
        NativeMethods.SetForegroundWindow(_hwnd); // これが無いとメニュー外クリックで消えない
        NativeMethods.GetCursorPos(out var cursor);
        var menu = NativeMethods.CreatePopupMenu();
        // The first item is a disabled summary line with the open and recovery counts.
        var (openCount, recoveryCount) = Counts();
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_GRAYED | NativeMethods.MF_DISABLED, UIntPtr.Zero,
            L10n.T("menu-counts", openCount, recoveryCount));
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_SEPARATOR, UIntPtr.Zero, null);

        var sessions = Sessions();
        // The two filters do not exclude each other, so a session can appear in both groups.
        var open = sessions.Where(s => s.Status == SessionStatus.Open && s.HasToken).ToList();
        var recovery = sessions.Where(s => s.NeedsRecovery).ToList();
        // Maps each dynamic command id to its session and action. For two open sessions with no
        // done item, the first gets 100 to 104 and the second gets 105 to 109.
        var ids = new List<(int Cmd, string SessionId, string Action)>();
        int next = IdBase; // 固定コマンド ID（1 設定・2 終了）と衝突しない帯
        void Group(string title, IEnumerable<TraySession> items, bool recoveryGroup)
        {
            NativeMethods.AppendMenuW(menu, NativeMethods.MF_GRAYED, UIntPtr.Zero, title);
            foreach (var snap in items)
            {
                // Precedence is Conflict, then Dirty, then LastError, then the localized status
                // name.
                var status = snap.Status == SessionStatus.Conflict ? L10n.T("status-conflict")
                    : snap.Dirty ? L10n.T("status-dirty")
                    : snap.LastError ?? StatusName(snap.Status);
                var sub = NativeMethods.CreatePopupMenu();
                void Add(string key, string action)
                {
                    ids.Add((next, snap.SessionId, action));
                    NativeMethods.AppendMenuW(sub, 0, (UIntPtr)next, L10n.T(key));
                    next++;
                }
                Add("menu-show-in-folder", "folder");
                Add("menu-open-local-file", "open");
                Add("menu-save-copy", "copy");
                // Done appears only in the open group and only for manual sessions. Retry appears
                // in every recovery entry, and in every open entry because the open list already
                // requires HasToken.
                if (!recoveryGroup && snap.IsManual) Add("menu-done-editing", "done");
                if (recoveryGroup || snap.HasToken) Add("menu-retry-upload", "retry");
                NativeMethods.AppendMenuW(sub, NativeMethods.MF_SEPARATOR, UIntPtr.Zero, null);
                Add("menu-discard", "discard");
                NativeMethods.AppendMenuW(menu, NativeMethods.MF_POPUP, (UIntPtr)sub,
                    L10n.T("menu-session-title", snap.Filename, snap.OriginHost, status));
            }
            NativeMethods.AppendMenuW(menu, NativeMethods.MF_SEPARATOR, UIntPtr.Zero, null);
        }
        if (open.Count > 0) Group(L10n.T("menu-open-sessions"), open, false);
        if (recovery.Count > 0) Group(L10n.T("menu-needs-recovery"), recovery, true);

        NativeMethods.AppendMenuW(menu, 0, (UIntPtr)IdSettings, L10n.T("menu-settings"));
        NativeMethods.AppendMenuW(menu, 0, (UIntPtr)IdQuit, L10n.T("menu-quit"));

        // TPM_RETURNCMD makes the call return the chosen id, or 0 when the menu is dismissed,
        // instead of posting WM_COMMAND.
        var cmd = NativeMethods.TrackPopupMenuEx(menu, NativeMethods.TPM_RIGHTBUTTON |
            NativeMethods.TPM_RETURNCMD | NativeMethods.TPM_BOTTOMALIGN,
            cursor.X, cursor.Y, _hwnd, IntPtr.Zero);
        // Posting a null message after the menu closes lets the next tray menu open and dismiss
        // normally.
        NativeMethods.PostMessage(_hwnd, NativeMethods.WM_NULL, IntPtr.Zero, IntPtr.Zero);
        // Destroying the top menu also frees its submenus, while ids still holds the mapping used
        // below.
        NativeMethods.DestroyMenu(menu);
        if (cmd == IdSettings) SettingsClicked?.Invoke();
        else if (cmd == IdQuit) QuitClicked?.Invoke();
        else if (cmd >= IdBase)
        {
            // An unmatched id yields the default tuple with a null SessionId, so no event fires.
            var hit = ids.FirstOrDefault(i => i.Cmd == cmd);
            if (hit.SessionId != null) SessionAction?.Invoke(hit.SessionId, hit.Action);
        }
    }

    /// <summary>
    /// Any status without a case here shows its enum name.
    /// </summary>
    private static string StatusName(SessionStatus status) => status switch
    {
        SessionStatus.Open => L10n.T("status-open"),
        SessionStatus.Uploaded => L10n.T("status-uploaded"),
        SessionStatus.NeedsTicket => L10n.T("status-needs-ticket"),
        SessionStatus.Conflict => L10n.T("status-conflict"),
        SessionStatus.Error => L10n.T("status-error"),
        _ => status.ToString()
    };

    public void Dispose()
    {
        // The icon is removed only if it was added, and the icon handle and window are released
        // after it.
        if (_added)
        {
            var data = Data();
            NativeMethods.Shell_NotifyIconW(NativeMethods.NIM_DELETE, ref data);
            _added = false;
        }
        if (_icon != IntPtr.Zero) NativeMethods.DestroyIcon(_icon);
        if (_hwnd != IntPtr.Zero) NativeMethods.DestroyWindow(_hwnd);
    }
}
