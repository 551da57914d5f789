using System;
using System.Threading;
using Broadcast.Core;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace Broadcast.App.Platform;

/// <summary>
/// Battery, network and power events, as system states pushed into the
/// model on the UI thread.
///
/// Suspend is special: it blocks, for a short grace period, until the
/// model has handled the coming sleep.
/// </summary>
internal sealed class SystemEvents(AppModel model, DispatcherQueue ui)
{
    /// <summary>
    /// Upper bound on the wait. If the UI thread hasn't handled the sleep within 1.5 s, suspend
    /// goes ahead anyway.
    /// </summary>
    private static readonly TimeSpan SleepGrace = TimeSpan.FromMilliseconds(1500);

    public void Start()
    {
        // These events can be raised off the UI thread. State is read on the raising thread, and
        // only the model call is marshalled.
        Microsoft.Windows.System.Power.PowerManager.EnergySaverStatusChanged +=
            (_, _) => Changed();
        Microsoft.Windows.System.Power.PowerManager.PowerSupplyStatusChanged +=
            (_, _) => Changed();
        Microsoft.Windows.System.Power.PowerManager.RemainingChargePercentChanged +=
            (_, _) => Changed();
        Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatusChanged +=
            (_, _) => Suspend(Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatus);
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged +=
            _ => Changed();
        // An initial push, so the model has a state before any event fires.
        Changed();
    }

    private void Changed()
    {
        var saver = Microsoft.Windows.System.Power.PowerManager.EnergySaverStatus
            == Microsoft.Windows.System.Power.EnergySaverStatus.On;
        var network = Network();
        UiThread.Run(ui, () => model.SystemChanged(saver, network));
    }

    private static NetworkState Network()
    {
        try
        {
            var profile = Windows.Networking.Connectivity.NetworkInformation
                .GetInternetConnectionProfile();
            // No internet profile means offline and unmetered.
            if (profile is null)
                return new NetworkState(false, false);
            var level = profile.GetNetworkConnectivityLevel();
            var cost = profile.GetConnectionCost();
            // Metered either way: a capped link is as unwelcome as a
            // rented one for a background upload.
            var metered = cost.NetworkCostType
                    is Windows.Networking.Connectivity.NetworkCostType.Fixed
                    or Windows.Networking.Connectivity.NetworkCostType.Variable
                || cost.Roaming || cost.OverDataLimit;
            return new NetworkState(
                level == Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess,
                metered);
        }
        catch (Exception)
        {
            // If status can't be read, assume online and unmetered, so a query failure never stops
            // work.
            return new NetworkState(true, false);
        }
    }

    private void Suspend(Microsoft.Windows.System.Power.SystemSuspendStatus status)
    {
        switch (status)
        {
            case Microsoft.Windows.System.Power.SystemSuspendStatus.Entering:
                // Block here: wait for the model to handle the sleep
                // before the machine goes down.
                using (var done = new ManualResetEventSlim())
                {
                    UiThread.Run(ui, () =>
                    {
                        model.SystemWillSleep();
                        done.Set();
                    });
                    // The result is ignored. Timing out and completing both let the suspend
                    // continue.
                    done.Wait(SleepGrace);
                }
                break;
            case Microsoft.Windows.System.Power.SystemSuspendStatus.AutoResume:
            case Microsoft.Windows.System.Power.SystemSuspendStatus.ManualResume:
                UiThread.Run(ui, () => model.SystemDidWake());
                // Power and network may have changed during sleep, so state is re-read. Other
                // statuses are ignored.
                Changed();
                break;
        }
    }
}
