using Syrinor.Uploader.Core.Storage;
using Velopack;

namespace Syrinor.Uploader.Tray;

static class Program
{
    /// <summary>
    /// Local\ limits the name to the current session, so each signed-in user gets their own
    /// instance.
    /// </summary>
    const string ShowSignal = "Local\\GardeDex.Show";

    /// <summary>True only for the first launch after the installer put us down.</summary>
    internal static bool FirstRun { get; private set; }

    [STAThread]
    static void Main()
    {
        // Must run before anything else: on install/update/uninstall this hands control to Velopack,
        // wires the autostart entry, and exits without showing a window.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => TrayContext.SetAutostart(true))
            .OnFirstRun(_ => FirstRun = true)
            // Uninstall removes the install folder, so the autostart entry must go first.
            .OnBeforeUninstallFastCallback(_ => TrayContext.SetAutostart(false))
            .Run();

        // Headless UI snapshot mode, entered only through this environment variable.
        var snapshotDir = Environment.GetEnvironmentVariable("SYRINOR_UI_SNAPSHOT");
        if (!string.IsNullOrEmpty(snapshotDir))
        {
            ApplicationConfiguration.Initialize();
            UiSnapshot.Run(snapshotDir);
            return;
        }

        // The mutex is held for the whole run by the using; only the first owner goes on.
        using var mutex = new Mutex(true, @"Local\GardeDex.SingleInstance", out var first);
        if (!first)
        {
            // A later launch only asks the running instance to show itself; if the event isn't
            // there yet or can't be opened, it just exits.
            try { EventWaitHandle.OpenExisting(ShowSignal).Set(); } catch (WaitHandleCannotBeOpenedException) { }
            catch (UnauthorizedAccessException) { }
            return;
        }

        ApplicationConfiguration.Initialize();
        // Reports anything that escapes the handlers on the UI thread.
        Application.ThreadException += (_, e) =>
        {
            System.Windows.Forms.MessageBox.Show(e.Exception.Message, "SYRINOR Uploader",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        };

        // AutoReset wakes the waiting thread once for each signal.
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
        var context = new TrayContext(FirstRun);

        // Background so it never keeps the process alive after Application.Run returns;
        // ShowFromAnotherLaunch is called from this thread.
        var pipeThread = new Thread(() =>
        {
            while (signal.WaitOne()) context.ShowFromAnotherLaunch();
        }) { IsBackground = true, Name = "show-signal" };
        pipeThread.Start();

        Application.Run(context);
    }
}
