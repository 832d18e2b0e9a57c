using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LanreTia;

/// <summary>
/// Detects a process other than this one holding a downloaded working file open,
/// and brings such an editor forward.
///
/// Detection checks, in order: an Office owner file beside the document, Restart
/// Manager owners (services and critical processes excluded), and finally whether
/// the file can be opened with shared read/write/delete access and, if so, which
/// processes the file system reports as using it, limited to our own session.
/// </summary>
internal static class FileOpeners
{
    /// <summary>
    /// Information class passed to NtQueryInformationFile to list processes using a file.
    /// </summary>
    private const int FileProcessIdsUsingFileInformation = 47;
    /// <summary>
    /// Either status means the buffer was too small; the query loop doubles it and retries.
    /// </summary>
    private const int StatusBufferOverflow = unchecked((int)0x80000005);
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    /// <summary>True when a non-Galvilia process plausibly owns sharing on the path.</summary>
    public static bool IsEditorPresent(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            if (OfficeLockExists(path)) return true;

            if (RestartManagerPids(path).Count > 0)
                return true;

            // No Restart Manager owner: an editor may still hold the file open, which
            // the file system reports through the list of processes using it.
            if (OtherProcessHasHandle(path)) return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Brings an editor already holding the file to the foreground. Matching is
    /// ordered by confidence: a window whose title mentions this file's exact
    /// filename, then Restart Manager owner PIDs or the optional launcher hint.
    /// </summary>
    public static void BringToFront(string path, uint pidHint)
    {
        var rmPids = RestartManagerPids(path);
        var windows = WindowsForFile(path, pidHint, rmPids);
        if (windows.Count == 0) return;
        ForceForeground(windows[0]);
    }

    /// <summary>
    /// Title matches win outright; windows matched only by PID are used when no title contains the
    /// filename. Note that extraPid is added into the caller's set.
    /// </summary>
    private static List<IntPtr> WindowsForFile(string path, uint extraPid, HashSet<uint> pids)
    {
        var name = Path.GetFileName(path);
        if (extraPid != 0) pids.Add(extraPid);
        var self = unchecked((uint)Environment.ProcessId);
        var named = new List<IntPtr>();
        var byPid = new List<IntPtr>();
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (!NativeMethods.IsWindowVisible(hwnd)) return true;
            if (NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != IntPtr.Zero) return true;
            // Skips hidden, owned and tool windows so only top-level application windows are
            // candidates.
            if (((uint)NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64() &
                 NativeMethods.WS_EX_TOOLWINDOW) != 0) return true;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var owner);
            if (owner == 0 || owner == self) return true;
            var title = WindowTitle(hwnd);
            // Names shorter than 3 characters are not title-matched, to avoid hitting unrelated
            // windows by chance.
            if (name.Length >= 3 && title.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                named.Add(hwnd);
            else if (pids.Contains(owner))
                byPid.Add(hwnd);
            return true;
        }, IntPtr.Zero);
        return named.Count > 0 ? named : byPid;
    }

    /// <summary>Who is holding the file, per Restart Manager, excluding services and
    /// critical processes.</summary>
    private static HashSet<uint> RestartManagerPids(string path)
    {
        var set = new HashSet<uint>();
        if (!File.Exists(path)) return set;
        var key = new StringBuilder(NativeMethods.CCH_RM_SESSION_KEY + 1);
        if (NativeMethods.RmStartSession(out var session, 0, key) != 0) return set;
        try
        {
            if (NativeMethods.RmRegisterResources(session, 1, [path], 0, IntPtr.Zero, 0, IntPtr.Zero)
                != 0) return set;
            uint needed = 0, returned = 0, reasons = 0;
            // First call with a null buffer only asks for the needed count; ERROR_MORE_DATA is the
            // expected answer when processes exist.
            var rc = NativeMethods.RmGetList(session, out needed, ref returned,
                null, ref reasons);
            if (rc != NativeMethods.ERROR_MORE_DATA && rc != 0) return set;
            if (needed == 0) return set;
            var procs = new NativeMethods.RM_PROCESS_INFO[needed];
            // Capacity is set to the size just reported; if more processes appear between the
            // calls, the second call fails and the empty set is returned.
            returned = needed;
            reasons = 0;
            if (NativeMethods.RmGetList(session, out needed, ref returned, procs, ref reasons) != 0)
                return set;
            var self = unchecked((uint)Environment.ProcessId);
            foreach (var p in procs.Take(unchecked((int)returned)))
            {
                var pid = unchecked((uint)p.Process.dwProcessId);
                if (pid == 0 || pid == self) continue;
                if (p.ApplicationType is 3u or 1000u) continue; // RmService, RmCritical
                set.Add(pid);
            }
            return set;
        }
        finally
        {
            NativeMethods.RmEndSession(session);
        }
    }

    /// <summary>
    /// Whether some process other than us has this exact file open: either it refuses
    /// the shared read/write/delete access we ask for, or the file system lists it,
    /// in our own session, among the processes using the file.
    /// </summary>
    private static bool OtherProcessHasHandle(string path)
    {
        if (!File.Exists(path)) return false;
        FileStream stream;
        try
        {
            // A 1-byte buffer keeps the probe from reading ahead; the wide share flags mean only a
            // process holding an exclusive mode makes this open fail.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (IOException)
        {
            // Sharing refused: another process holds the file.
            return true;
        }
        catch
        {
            return false;
        }

        try
        {
            var handle = stream.SafeFileHandle.DangerousGetHandle();
            var size = 4096;
            // Buffer grows 4 KB, 8 KB, … up to 1 MB; past that the answer is "no other process".
            while (size <= 1048576)
            {
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    var status = NativeMethods.NtQueryInformationFile(handle, out _, buffer, (uint)size,
                        FileProcessIdsUsingFileInformation);
                    if (status == StatusBufferOverflow || status == StatusInfoLengthMismatch)
                    {
                        size *= 2;
                        continue;
                    }
                    if (status != 0) return false;

                    // Layout is a count followed by PIDs at pointer-size stride, starting one
                    // pointer in; e.g. on 64-bit the first PID is at offset 8.
                    var count = Marshal.ReadInt32(buffer);
                    var list = IntPtr.Add(buffer, IntPtr.Size);
                    long self = Environment.ProcessId;
                    using var current = Process.GetCurrentProcess();
                    var session = current.SessionId;
                    for (var i = 0; i < count; i++)
                    {
                        var pid = Marshal.ReadIntPtr(list, i * IntPtr.Size).ToInt64();
                        // Processes in other sessions, or ones that exited before the lookup, are
                        // ignored.
                        if (pid != 0 && pid != self && SameSession((int)pid, session))
                            return true;
                    }
                    return false;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return false;
        }
        finally
        {
            stream.Dispose();
        }
    }

    private static bool SameSession(int pid, int session)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.SessionId == session;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Office keeps an owner file "~$" beside an open document, named after
    /// the document or after it with its first two characters dropped.</summary>
    private static bool OfficeLockExists(string path)
    {
        var dir = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return false;
        // For "report.docx" this checks "~$report.docx" and then "~$port.docx".
        if (File.Exists(Path.Combine(dir, "~$" + name))) return true;
        if (name.Length > 2 && File.Exists(Path.Combine(dir, "~$" + name.Substring(2)))) return true;
        return false;
    }

    private static string WindowTitle(IntPtr hwnd)
    {
        var len = NativeMethods.GetWindowTextLengthW(hwnd);
        if (len <= 0) return "";
        var sb = new StringBuilder(len + 1);
        NativeMethods.GetWindowTextW(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>
    /// The attach and detach calls are paired in reverse order so input queues are always released,
    /// including when the foreground and target threads match.
    /// </summary>
    private static void ForceForeground(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return;
        NativeMethods.LockSetForegroundWindow(2); // LSFW_UNLOCK
        if (NativeMethods.IsIconic(hwnd))
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        else
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_SHOW);
        NativeMethods.GetWindowThreadProcessId(hwnd, out var target);
        if (target != 0) NativeMethods.AllowSetForegroundWindow((int)target);
        var fg = NativeMethods.GetForegroundWindow();
        var me = NativeMethods.GetCurrentThreadId();
        uint fgThread = NativeMethods.GetWindowThreadProcessId(fg, out _);
        uint targetThread = NativeMethods.GetWindowThreadProcessId(hwnd, out _);
        if (fgThread != 0 && fgThread != me)
            NativeMethods.AttachThreadInput(me, fgThread, true);
        if (targetThread != 0 && targetThread != me && targetThread != fgThread)
            NativeMethods.AttachThreadInput(me, targetThread, true);
        NativeMethods.BringWindowToTop(hwnd);
        // Toggling topmost on and off raises the window above others without leaving it
        // permanently topmost.
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_SHOWWINDOW);
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_NOTOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_SHOWWINDOW);
        NativeMethods.SetForegroundWindow(hwnd);
        NativeMethods.SwitchToThisWindow(hwnd, true);
        if (targetThread != 0 && targetThread != me && targetThread != fgThread)
            NativeMethods.AttachThreadInput(me, targetThread, false);
        if (fgThread != 0 && fgThread != me)
            NativeMethods.AttachThreadInput(me, fgThread, false);
    }

    public static void BringHwndToFront(IntPtr hwnd) => ForceForeground(hwnd);
}
