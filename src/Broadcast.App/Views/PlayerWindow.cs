/*
 * Plays a saved recording from local storage through the platform's adaptive streaming decoder, in
 * a window of its own. Play stops whatever was playing and bumps a load counter. It then reads the
 * playlist from the saver and builds an AdaptiveMediaSource from an in-memory copy under a made-up
 * host URI, answering each file request the decoder raises from the saver. A timer saves the
 * playback position every 15 seconds, and Stop saves once more before releasing the player, source
 * and stream. Hidden, reached through Dismiss, invalidates pending loads and clears the current
 * copy. The model's Changed event dismisses the window once the copy leaves the store or the plan
 * is over.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;
using Windows.Storage.Streams;
using Broadcast.Core;

namespace Broadcast.App.Views;

/// The player for recordings on this PC. It plays a copy already on the computer and never
/// goes online: the copy is served from disk to the platform decoder as a file set. Its own window,
/// so it can stay open beside the window a click came from instead of replacing it.
internal sealed class PlayerWindow : AppWindowBase
{
    /// The identity a player page would see for a video. The requests the decoder makes never leave
    /// this process: DownloadRequested answers from the store.
    private const string Host = "https://saved.broadcast.invalid/";

    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(15);

    private readonly AppModel model;
    private readonly MediaPlayerElement element = new() { AreTransportControlsEnabled = true, Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    private readonly TextBlock name = Ui.Text("", 12);
    private readonly TextBlock line = Ui.Caption("", Palette.Tertiary);
    private readonly TextBlock problem = Ui.Caption("", Palette.Warning, true);
    /// <summary>
    /// Runs only from a successful source setup until the next Stop.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = SaveEvery };

    private MediaPlayer? player;
    private AdaptiveMediaSource? source;
    private InMemoryRandomAccessStream? stream;
    /// What it is playing right now, to spot it changing or going away in the store, and to save its place.
    private OfflineCopy? copy;
    /// Bumped per request, so a slow answer from a video that has since been left alone is dropped.
    private int load;

    public PlayerWindow(AppModel model)
        : base(960, 580, resizable: true)
    {
        this.model = model;
        ExtendsContentIntoTitleBar = true;
        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Height = 32,
            Padding = new Thickness(12, 0, 140, 0), VerticalAlignment = VerticalAlignment.Center, Children = { name, line } };
        name.VerticalAlignment = VerticalAlignment.Center;
        line.VerticalAlignment = VerticalAlignment.Center;
        SetTitleBar(caption);

        problem.HorizontalAlignment = HorizontalAlignment.Center;
        problem.VerticalAlignment = VerticalAlignment.Center;
        problem.Visibility = Visibility.Collapsed;
        var video = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
            Children = { element, problem } };

        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        page.Children.Add(caption);
        Grid.SetRow(video, 1);
        page.Children.Add(video);
        Content = Surface(page);

        saveTimer.Tick += (_, _) => SavePosition();
        // The condition is tested again inside the queued callback because another Play or a hide
        // may have replaced or cleared copy by the time it runs.
        model.Changed += () =>
        {
            var copy = this.copy; if (copy is null) return;
            var now = model.Offline?.Copy(copy.RecordingId);
            if (now is null || (model.Offline is not null && model.Offline.PlanOver))
                DispatcherQueue.TryEnqueue(() =>
                { if (this.copy is { } c && (model.Offline?.Copy(c.RecordingId) is null || model.Offline.PlanOver)) Dismiss(); });
        };
    }

    public void Dismiss()
    {
        AppWindow.Hide();
        Hidden();
    }

    public async void Play(OfflineCopy which)
    {
        Stop();
        // Each await below is followed by a comparison of id with load, so a later Play or Hidden
        // makes this call give up and dispose what it built.
        var id = ++load;
        copy = which;
        model.Playing = true;

        var episode = which.Season is { } s ? $"{which.Name} · {Words.Episode(s, which.Episode)}" : which.Name;
        Title = episode;
        name.Text = episode;
        line.Text = "· " + OfflineRules.PlayerLine(which);
        problem.Visibility = Visibility.Collapsed;
        Present();

        // Assumes model.Offline is set whenever Play is called.
        var saver = model.Offline!.Saver;
        var recording = which.RecordingId;
        try
        {
            // The playlist first: it is what names the rest of the files.
            var index = saver.Read(recording, OfflineSaver.PlaylistName) ?? throw new FileNotFoundException();
            var input = new InMemoryRandomAccessStream();
            await input.WriteAsync(index.AsBuffer());
            // WriteAsync leaves the position at the end, so it is rewound for the source to read
            // the playlist from its start.
            input.Seek(0);
            if (id != load) { input.Dispose(); return; }

            // The URI gives relative names inside the playlist a base of Host/recording/, so every
            // later request ends in the bare file name the saver knows.
            var created = await AdaptiveMediaSource.CreateFromStreamAsync(input,
                new Uri(Host + recording + "/" + OfflineSaver.PlaylistName), "application/vnd.apple.mpegurl");
            // MediaSource can be null when creation did not succeed, hence the conditional
            // dispose.
            if (id != load) { created.MediaSource?.Dispose(); input.Dispose(); return; }
            // Kept before the status check so the next Stop still disposes it when creation fails
            // and the throw goes to the catch.
            stream = input;
            if (created.Status != AdaptiveMediaSourceCreationStatus.Success)
                throw new InvalidDataException(created.Status.ToString());
            source = created.MediaSource;
            source.DownloadRequested += (_, e) =>
            {
                // For a request to Host + recording + "/part1.mp4" this is "part1.mp4"; a file the
                // saver lacks leaves the request untouched by this handler.
                var file = e.ResourceUri.Segments[^1];
                var bytes = saver.Read(recording, file);
                if (bytes is null) return;
                e.Result.Buffer = bytes.AsBuffer();
                // Nested playlists get the HLS type; every other file is labelled as MP4.
                e.Result.ContentType =
                    file.EndsWith(".m3u8", StringComparison.Ordinal) ? "application/vnd.apple.mpegurl" : "video/mp4";
            };

            player?.Dispose();
            player = new MediaPlayer { Source = MediaSource.CreateFromAdaptiveMediaSource(source), AutoPlay = true };
            // Resumes only past 5 seconds and, when a duration is known, before its last
            // WatchedTailSeconds; saved at 3 seconds, or inside that tail, playback starts at 0.
            var resume = which is { PositionSeconds: > 5 and var at, DurationSeconds: var length }
                         && (length is not { } end || at < end - StreamPlayback.WatchedTailSeconds) ? at : 0;
            player.MediaOpened += (p, _) =>
            { if (resume > 0) p.PlaybackSession.Position = TimeSpan.FromSeconds(resume); };
            // Sent to the window's dispatcher because Failed changes UI elements.
            player.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(Failed);
            element.SetMediaPlayer(player);
            saveTimer.Start();
        }
        catch (Exception)
        {
            // A failure from a request that has since been superseded is ignored.
            if (id == load) Failed();
        }
    }

    private void Failed()
    {
        problem.Text = "This recording on your PC can't play. Remove it from your PC and save it again.";
        problem.Visibility = Visibility.Visible;
    }

    private void SavePosition()
    {
        if (copy is null || player is null) return;
        var at = player.PlaybackSession.Position.TotalSeconds;
        // A position of 0 is never saved, so a player that has not started does not overwrite a
        // saved place.
        if (at > 0) model.SavedPosition(copy.RecordingId, at);
    }

    private void Stop()
    {
        // The timer is stopped and the position saved before the player is disposed, since
        // SavePosition reads the player; the element is detached before its player goes away.
        saveTimer.Stop();
        SavePosition();
        element.SetMediaPlayer(null);
        player?.Dispose();
        player = null;
        source?.Dispose();
        source = null;
        stream?.Dispose();
        stream = null;
    }

    protected override void Hidden()
    {
        Stop();
        // Invalidates any Play still awaiting, so its results are dropped after the window hides.
        load++;
        copy = null;
        model.Playing = false;
    }
}
