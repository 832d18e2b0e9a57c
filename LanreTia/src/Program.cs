using System.Diagnostics;
using LanreTia.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace LanreTia;

/// <summary>
/// Start: one copy per Windows session. A second copy started with a lanretia: enroll link asks
/// the user, hands the answer to the running copy over <see cref="InstanceIpc"/> and exits.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var link = args.FirstOrDefault(a => a.StartsWith("lanretia:", StringComparison.OrdinalIgnoreCase));
        using var single = new Mutex(true, $"com.galvilia.desk.instance.{Process.GetCurrentProcess().SessionId}", out var first);
        if (!first)
        {
            if (link is null) return;
            var message = TaskDialogs.PromptEnroll(link, new OriginTrust(Paths.CacheRoot(), new DpapiProtector()));
            if (message is null) return;
            try { InstanceIpc.Send(message); }
            catch (Exception e) { DeskLog.Line($"pipe send: {e.Message}"); }
            return;
        }
        var controller = DeskController.Start(link);
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App(controller);
        });
    }
}
