/*
 * Lets only one copy of the app run at a time by claiming a named mutex at startup, and can
 * relaunch the app after releasing that mutex.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace VelveNia;

public partial class App : Application
{
    Mutex? _mutex;
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before the mutex check so the message about an already open copy can be translated.
        Loc.Init();
        _mutex = new Mutex(true, @"VelveNia.SingleInstance", out bool created);
        // If created is false, another process already owns the mutex.
        if (!created)
        {
            MessageBox.Show(Loc.Tx("Jalvizo is already open."), "Jalvizo", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        try { DisplayEngine.Startup(); } catch { }
        base.OnStartup(e);
    }

    /// <summary>Relaunch the app and end this process. Releasing the single-instance mutex first
    /// lets the new process start cleanly.</summary>
    public static void Restart()
    {
        if (Current is App app) { try { app._mutex?.ReleaseMutex(); } catch { } app._mutex?.Dispose(); app._mutex = null; }
        // If the new process cannot be started, this one returns early and keeps running.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true }); } catch { return; }
        Current.Shutdown();
    }
}
