/*
 * Starts the process. It registers installer hooks, sets up COM interop and crash logging, and
 * then allows only one running copy. A second copy forwards its activation to the running one and
 * exits; the first copy starts the WinUI application on a dispatcher-backed synchronization
 * context.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Broadcast.App.Platform;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Velopack;
using WinRT;

namespace Broadcast.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack must see its hooks before anything else happens.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => Install.Installed())
            .OnBeforeUninstallFastCallback(_ => Install.Uninstall())
            .Run();

        ComWrappersSupport.InitializeComWrappers();
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash.Write("process", e.ExceptionObject as Exception);
        // Logs unobserved task exceptions and marks them observed.
        TaskScheduler.UnobservedTaskException += (_, e) => { Crash.Write("task", e.Exception); e.SetObserved(); };

        // One copy at a time. A relaunch hands its activation to the copy that is already running.
        var main = AppInstance.FindOrRegisterForKey("Broadcast.HomeRecorder");
        if (!main.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            Native.AllowSetForegroundWindow(main.ProcessId);
            // Waits at most five seconds for the handoff, then this copy exits either way.
            Task.Run(() => main.RedirectActivationToAsync(activation).AsTask()).Wait(TimeSpan.FromSeconds(5));
            return 0;
        }

        Application.Start(_ =>
        {
            // Lets awaits in the app resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }
}
