/*
 * Holds the P/Invoke signatures, constants and structures for window, tray, menu, task dialog,
 * Restart Manager and file queries. Each struct's field order, packing and fixed string sizes must
 * match the native layout, because they are passed by reference or as arrays. The Restart Manager
 * calls run as a sequence: start a session, register files, list processes, end the session.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LanreTia;

/// <summary>Win32 declarations used by the tray, task dialogs, shell integration and editor detection.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// The delegate stored in WNDCLASS must stay referenced for the window's whole life, or the
    /// garbage collector can free it while Windows still calls it.
    /// </summary>
    public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    public const uint WS_EX_TOOLWINDOW = 0x80;
    public const uint WM_NULL = 0x0000, WM_CLOSE = 0x0010, WM_QUERYENDSESSION = 0x0011, WM_ENDSESSION = 0x0016;
    /// <summary>
    /// With notify icon version 4, the tray callback carries these events in the low word of
    /// lParam.
    /// </summary>
    public const int WM_CONTEXTMENU = 0x007B, NIN_SELECT = 0x0400;
    /// <summary>
    /// NIM_SETVERSION with uVersion set to NOTIFYICON_VERSION_4 is what turns on version-4
    /// callbacks.
    /// </summary>
    public const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    /// <summary>
    /// Under version 4, the standard tooltip shows only when NIF_SHOWTIP is set.
    /// </summary>
    public const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_SHOWTIP = 0x80;
    public const uint NOTIFYICON_VERSION_4 = 4;
    public const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10;
    public const uint MF_GRAYED = 0x1, MF_DISABLED = 0x2, MF_POPUP = 0x10, MF_SEPARATOR = 0x800;
    /// <summary>
    /// TPM_RETURNCMD makes TrackPopupMenuEx return the chosen item's id, or 0 when the menu is
    /// dismissed, instead of posting WM_COMMAND.
    /// </summary>
    public const uint TPM_RIGHTBUTTON = 0x2, TPM_BOTTOMALIGN = 0x20, TPM_RETURNCMD = 0x100;
    public const uint GW_OWNER = 4;
    /// <summary>
    /// Used with GetWindowLongPtr to read extended styles such as WS_EX_TOOLWINDOW.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int SW_SHOW = 5, SW_RESTORE = 9;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_SHOWWINDOW = 0x40;
    /// <summary>
    /// Pseudo handles for SetWindowPos's insertAfter argument: -1 puts a window above all others,
    /// -2 takes it out of that band.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1), HWND_NOTOPMOST = new(-2);
    /// <summary>
    /// The StringBuilder passed to RmStartSession needs room for this many characters plus the
    /// terminator.
    /// </summary>
    public const int CCH_RM_SESSION_KEY = 32;
    /// <summary>
    /// RmGetList returns this when the array is too small, and sets needed to the required count.
    /// </summary>
    public const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// Unicode marshaling matches RegisterClassW, so the class name reaches it as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASS
    {
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// The fixed lengths of 128, 256 and 64 characters are inline buffers; cbSize must be the
        /// marshaled size of this whole struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    /// <summary>
    /// Process id plus start time identifies a process even after its id has been reused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        /// <summary>
        /// Inline buffers of 256 and 64 characters, sized to match the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public uint ApplicationType, AppStatus, TSSessionId;
        /// <summary>
        /// Marshaled as a 4-byte BOOL, not a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    /// <summary>
    /// Status is a union with a pointer, so both fields are pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IO_STATUS_BLOCK { public IntPtr Status, Information; }

    /// <summary>commctrl.h packs the task dialog structures to 1 byte.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TASKDIALOG_BUTTON { public int nButtonID; public IntPtr pszButtonText; }

    /// <summary>
    /// Text fields are IntPtr, so the caller allocates and frees the strings; pszMainIcon also
    /// serves as the icon-handle half of its union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TASKDIALOGCONFIG
    {
        public uint cbSize;
        public IntPtr hwndParent, hInstance;
        public int dwFlags, dwCommonButtons;
        public IntPtr pszWindowTitle, pszMainIcon, pszMainInstruction, pszContent;
        public uint cButtons;
        public IntPtr pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public IntPtr pRadioButtons;
        public int nDefaultRadioButton;
        public IntPtr pszVerificationText, pszExpandedInformation, pszExpandedControlText, pszCollapsedControlText;
        public IntPtr hFooterIcon, pszFooter, pfCallback, lpCallbackData;
        /// <summary>
        /// Zero lets the dialog pick its own width.
        /// </summary>
        public uint cxWidth;
    }

    /// <summary>
    /// Null returns the handle of the running executable.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern ushort RegisterClassW(ref WNDCLASS wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] public static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr LoadImageW(IntPtr instance, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool AppendMenuW(IntPtr menu, uint flags, UIntPtr id, string? text);
    [DllImport("user32.dll")] public static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hWnd, IntPtr tpm);
    [DllImport("user32.dll")] public static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLengthW(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
    /// <summary>
    /// These two let a process control who may take the foreground; another process can then bring
    /// its own window forward.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool LockSetForegroundWindow(uint code);
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    /// <summary>
    /// Joins two threads' input state, a common step before SetForegroundWindow from a thread that
    /// does not own the foreground.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);
    [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern void SwitchToThisWindow(IntPtr hWnd, bool altTab);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATA data);
    /// <summary>
    /// Returns an HRESULT and must run before the process shows any window to take effect.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    [DllImport("comctl32.dll", CharSet = CharSet.Unicode)]
    public static extern int TaskDialogIndirect(ref TASKDIALOGCONFIG config, out int button, IntPtr radioButton, IntPtr verificationChecked);
    /// <summary>
    /// Flags must be 0; sessionKey receives the session key text.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] public static extern int RmStartSession(out uint session, int flags, StringBuilder sessionKey);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    public static extern int RmRegisterResources(uint session, uint files, string[] fileNames, uint applications, IntPtr rgApplications, uint services, IntPtr serviceNames);
    [DllImport("rstrtmgr.dll")]
    public static extern int RmGetList(uint session, out uint needed, ref uint returned, [In, Out] RM_PROCESS_INFO[]? info, ref uint rebootReasons);
    [DllImport("rstrtmgr.dll")] public static extern int RmEndSession(uint session);
    /// <summary>
    /// Returns an NTSTATUS; infoClass picks which structure is written into the info buffer of the
    /// given length.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationFile(IntPtr file, out IO_STATUS_BLOCK status, IntPtr info, uint length, int infoClass);
}

/// <summary>The shell's ShellLink COM class (CLSID_ShellLink).</summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class CShellLink { }
