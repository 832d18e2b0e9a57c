using System.Diagnostics;
using LanreTia.Core;
using Windows.Storage.Pickers;

namespace LanreTia;

/// <summary>Hands files to the shell: open with the default editor, reveal in Explorer, save a copy.</summary>
internal static class ShellOpen
{
    /// <summary>An editor that already has the file open is brought forward instead of starting another.</summary>
    public static void OpenFile(string path)
    {
        if (FileOpeners.IsEditorPresent(path)) { FileOpeners.BringToFront(path, 0); return; }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { DeskLog.Line($"open failed: {e.Message}"); }
    }

    /// <summary>Selects a file in its folder, or opens a folder.</summary>
    public static void Reveal(string path)
    {
        var args = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
        try { Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { DeskLog.Line($"reveal failed: {e.Message}"); }
    }

    /// <summary>Asks where to save a copy of the local file, owned by the given window.</summary>
    public static async void SaveCopy(nint hwnd, string file)
    {
        try
        {
            var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(file) };
            // The picker needs at least one extension; a file without one is offered as .bin.
            var ext = Path.GetExtension(file) is { Length: > 1 } e ? e : ".bin";
            picker.FileTypeChoices.Add(ext, [ext]);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            var target = await picker.PickSaveFileAsync();
            if (target is not null) File.Copy(file, target.Path, overwrite: true);
        }
        catch (Exception e)
        {
            DeskLog.Line($"save copy failed: {e.Message}");
        }
    }
}
