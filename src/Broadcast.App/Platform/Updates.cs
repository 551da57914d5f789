using System;
using System.Threading.Tasks;
using Broadcast.Core;
using Velopack;
using Velopack.Sources;

namespace Broadcast.App.Platform;

/// <summary>
/// Velopack updates: check and download in the background, then install
/// only when the model says it is safe, restarting the app in the
/// background.
/// </summary>
internal sealed class Updates(AppModel model, string? feed, Action<string> log)
{
    private UpdateManager? manager;
    private VelopackAsset? ready;

    public bool Enabled => manager?.IsInstalled == true;

    public void Start()
    {
        // Only https feeds, or plain http to a loopback address, are accepted. A missing or
        // malformed feed turns updates off without a log line.
        if (string.IsNullOrWhiteSpace(feed) || !Uri.TryCreate(feed, UriKind.Absolute, out var feedUri)
            || feedUri.Scheme != "https" && !(feedUri.Scheme == "http" && feedUri.IsLoopback))
            return;
        try
        {
            manager = new UpdateManager(new SimpleWebSource(feedUri.AbsoluteUri));
        }
        catch (Exception ex)
        {
            log("updates off: " + ex.Message);
            return;
        }
        if (!manager.IsInstalled)
            return; // Running unpackaged/dev: nothing to update.
        // Not awaited. Each iteration catches its own failures, so the loop keeps running.
        _ = Loop();
    }

    private async Task Loop()
    {
        while (true)
        {
            try
            {
                // Once an update is downloaded, checking stops and the loop only waits for a
                // chance to install.
                if (ready is null)
                {
                    var info = await manager!.CheckForUpdatesAsync();
                    if (info is not null)
                    {
                        await manager.DownloadUpdatesAsync(info);
                        ready = info.TargetFullRelease;
                        log($"update {ready.Version} downloaded");
                    }
                }
            }
            catch (Exception ex)
            {
                log("update check failed: " + ex.Message);
            }

            // Wait out the interval in short ticks so a deferred install
            // happens as soon as the app is idle.
            var waited = TimeSpan.Zero;
            // Six hours is 72 five-minute ticks. An idle model installs within about 5 minutes.
            while (waited < Every)
            {
                if (ready is { } r && model.UpdateCanInstall)
                {
                    log($"installing update {r.Version}");
                    // The model shuts down before the updater replaces the files and restarts.
                    model.Quit();
                    // The restarted app gets the background switch, so it comes back in the tray
                    // only.
                    manager!.ApplyUpdatesAndRestart(r, [App.BackgroundArgument]);
                    return;
                }
                await Task.Delay(Retry);
                waited += Retry;
            }
        }
    }

    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static readonly TimeSpan Retry = TimeSpan.FromMinutes(5);
}
