/*
 * Plays one show's recording in its own window, either while it is still being captured or after
 * it has finished. Play stores the session and calls Load, which tears down any previous player,
 * builds an adaptive source from the link's playlist and attaches a fresh MediaPlayer to the
 * element. Four dispatcher timers then drive the window: tick redraws the custom bar and times for
 * live links, check runs Refresh to fetch a newer link, save stores the position of finished
 * recordings, and fade hides the overlay. Load, Refresh and Hidden share the load counter so that
 * results for an abandoned source are dropped. Dismiss hides the window and calls Hidden, which
 * stops playback and clears the session.
 */
using Broadcast.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;

namespace Broadcast.App.Views;

// A live show plays *as it records*. The player follows the growing playlist for as long as
// the show is still airing, and scrubs anywhere back over what has been captured.
internal sealed class StreamPlayerWindow : AppWindowBase
{
    /// <summary>
    /// Supplies fresh playback links to Refresh and stores positions for SavePosition.
    /// </summary>
    private readonly AppModel model;

    /// <summary>
    /// Load turns the built-in transport controls off for live links, where the custom overlay
    /// takes over.
    /// </summary>
    private readonly MediaPlayerElement element = new()
    {
        AreTransportControlsEnabled = true,
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch
    };

    private readonly TextBlock name = Ui.Text("", size: 12);
    private readonly TextBlock line = Ui.Caption("", Palette.Tertiary);
    /// <summary>
    /// Stays collapsed until Failed shows it over the video.
    /// </summary>
    private readonly TextBlock problem = Ui.Caption("", Palette.Warning, wrap: true);

    // Finds the newly captured part of the show without waiting for the next whole segment.
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Load resets this interval: LiveCheck for live links, or the time left before a finished
    /// link's expiry with a 30 second floor.
    /// </summary>
    private readonly DispatcherTimer check = new() { Interval = StreamPlayback.LiveCheck };
    /// <summary>
    /// Runs only while a finished recording plays; live positions are never saved.
    /// </summary>
    private readonly DispatcherTimer save = new() { Interval = StreamPlayback.PositionEvery };
    /// <summary>
    /// Three seconds after the last ShowControls call, Fade hides the overlay if playback is
    /// running.
    /// </summary>
    private readonly DispatcherTimer fade = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Visible only for live links; finished recordings use the element's own controls.
    /// </summary>
    private readonly Border controls;
    private readonly TextBlock timeNow = Ui.Caption("0:00", Palette.Secondary);
    private readonly TextBlock timeTotal = Ui.Caption("0:00", Palette.Secondary);
    /// <summary>
    /// Four layers share one cell: full track, recorded part, played part and a 2 px edge marker.
    /// Ticked sets their widths as fractions of the bar's width.
    /// </summary>
    private readonly Grid bar;
    private readonly Border barRecorded;
    private readonly Border barPlayed;
    private readonly Border barEdge;
    private readonly TextBlock soFar = Ui.Caption("", Palette.Tertiary);
    private readonly Button jump;
    private readonly Button playPause;
    private readonly Button mute;

    private MediaPlayer? player;
    private AdaptiveMediaSource? source;
    private WatchSession? session;
    private PlaybackLink? link;
    /// <summary>
    /// Furthest seekable end seen so far, in seconds. Ticked only ever raises it, Play resets it to
    /// 0, and Seek never goes past it.
    /// </summary>
    private double recorded;

    // A new source can be loading while the old one is disposing. Anything that arrives for a
    // source we are no longer watching is thrown away by counting sources, not by hoping.
    private int load;

    /// <summary>
    /// Null once Hidden has cleared the session.
    /// </summary>
    public string? RecordingId => session?.Request.RecordingId;

    /// <summary>
    /// Builds the whole view once; the timers are wired here but only Load starts them.
    /// </summary>
    public StreamPlayerWindow(AppModel model) : base(960, 580, resizable: true)
    {
        this.model = model;
        ExtendsContentIntoTitleBar = true;

        // The transparent brush lets the full 14 px height take pointer input, not just the 4 px
        // pieces.
        bar = new Grid { Height = 14, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        barRecorded = BarPiece(89);
        barPlayed = BarPiece(255);
        barEdge = new Border { Width = 2, Height = 8, CornerRadius = new CornerRadius(1), Background = new SolidColorBrush(Palette.Live), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };

        // The title bar is the strip at the top of the window, and it has to carry the title.
        // Anything else landing on it would sit over the window buttons. Keep them clear.
        var center = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Height = 32,
            Padding = new Thickness(12, 0, 140, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, line }
        };
        name.VerticalAlignment = VerticalAlignment.Center;
        line.VerticalAlignment = VerticalAlignment.Center;
        // Only this panel becomes the title bar, so the name and subtitle sit in the drag strip.
        SetTitleBar(center);

        problem.HorizontalAlignment = HorizontalAlignment.Center;
        problem.VerticalAlignment = VerticalAlignment.Center;
        problem.Visibility = Visibility.Collapsed;

        // Later children draw on top, so this order keeps played above recorded and the edge
        // marker above both.
        bar.Children.Add(BarPiece(26, stretch: true));
        bar.Children.Add(barRecorded);
        bar.Children.Add(barPlayed);
        bar.Children.Add(barEdge);

        // Capturing the pointer keeps move events coming while a drag leaves the bar, and the
        // press itself seeks at once.
        bar.PointerPressed += (_, e) => { bar.CapturePointer(e.Pointer); SeekToPointer(e.GetCurrentPoint(bar).Position.X); };
        // Seeks only while the pointer is down, so hovering over the bar does nothing.
        bar.PointerMoved += (_, e) => { if (e.Pointer.IsInContact) SeekToPointer(e.GetCurrentPoint(bar).Position.X); };
        bar.PointerReleased += (_, e) => bar.ReleasePointerCapture(e.Pointer);

        jump = Pill("Jump to Latest", JumpToLatest);
        // Starts as Pause because Load creates the player with AutoPlay on.
        playPause = Round(Glyphs.Pause, "Pause", PlayPause);
        mute = Plain(Glyphs.Volume, "Mute", ToggleMute);

        var slider = new Grid { ColumnSpacing = 12 };
        slider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        slider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        slider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        slider.Children.Add(timeNow);
        Grid.SetColumn(bar, 1);
        slider.Children.Add(bar);
        Grid.SetColumn(timeTotal, 2);
        slider.Children.Add(timeTotal);
        timeNow.VerticalAlignment = timeTotal.VerticalAlignment = VerticalAlignment.Center;

        // soFar is filled in by Ticked from the captured length.
        var state = Ui.Row(6, Ui.Dot(Palette.Live), Ui.Text("Recording", 12, Microsoft.UI.Colors.White, Microsoft.UI.Text.FontWeights.SemiBold), soFar);
        state.HorizontalAlignment = HorizontalAlignment.Left;
        state.VerticalAlignment = VerticalAlignment.Center;

        var transport = Ui.Row(20,
            Plain(Glyphs.Back10, "Back 10 Seconds", () => Skip(-StreamPlayback.SkipSeconds)),
            playPause,
            Plain(Glyphs.Forward10, "Forward 10 Seconds", () => Skip(StreamPlayback.SkipSeconds)));
        transport.HorizontalAlignment = HorizontalAlignment.Center;

        var secondary = Ui.Row(12, jump, mute, Plain(Glyphs.FullScreen, "Full Screen", ToggleFullScreen));
        secondary.HorizontalAlignment = HorizontalAlignment.Right;
        secondary.VerticalAlignment = VerticalAlignment.Center;

        // All three groups share one cell and are placed by their left, center and right
        // alignments.
        var row = new Grid();
        row.Children.Add(state);
        row.Children.Add(transport);
        row.Children.Add(secondary);

        controls = new Border
        {
            Background = Palette.Brush(0x3a3a3c, 209),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 10, 16, 12),
            Margin = new Thickness(16),
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
            Child = new StackPanel { Spacing = 6, Children = { slider, row } }
        };

        var surface = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Black) };
        surface.Children.Add(element);
        surface.Children.Add(problem);
        surface.Children.Add(controls);

        // Any pointer movement over the video restarts the fade countdown.
        surface.PointerMoved += (_, _) => ShowControls();
        surface.DoubleTapped += (_, _) => ToggleFullScreen();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(center);
        Grid.SetRow(surface, 1);
        grid.Children.Add(surface);
        Content = Surface(grid);

        tick.Tick += (_, _) => Ticked();
        // Refresh guards itself with the load counter, so a tick that resolves after a newer Load
        // changes nothing.
        check.Tick += async (_, _) => await Refresh();
        save.Tick += (_, _) => SavePosition();
        fade.Tick += Fade;
    }

    // ---------- loading ----------

    public void Play(WatchSession next)
    {
        session = next;
        // The new show's captured length is unknown until Ticked reads its seekable ranges.
        recorded = 0;
        Title = next.Request.Name;
        name.Text = next.Request.Name;
        Present();
        Load(next.Link, next.StartSeconds);
    }

    public void Dismiss()
    {
        AppWindow.Hide();
        Hidden();
    }

    private async void Load(PlaybackLink next, double start)
    {
        // Position is not saved here: Play has already pointed session at the new show, so
        // SavePosition would file the old player's position under the new recording id.
        StopPlayer(savePosition: false);
        // Any later Load or Hidden raises load, so this call can tell afterwards whether it is
        // still the current one.
        int mine = ++load;
        link = next;

        problem.Visibility = Visibility.Collapsed;
        element.AreTransportControlsEnabled = !next.Live;
        controls.Visibility = next.Live ? Visibility.Visible : Visibility.Collapsed;
        controls.Opacity = 1;
        UpdateLine();

        try
        {
            // Other calls can run during this await, which is why the generation is checked
            // straight after it.
            var built = await AdaptiveMediaSource.CreateFromUriAsync(new Uri(next.PlaylistPath));

            // The user may have picked another show, left for the browser, or asked for a fresh
            // link while this was being set up.
            if (mine != load)
            {
                // Nothing else holds the stale source, so it is disposed here.
                built.MediaSource?.Dispose();
                return;
            }
            if (built.Status != AdaptiveMediaSourceCreationStatus.Success)
            {
                // Routed into the catch below, which reports failure only if this load is still
                // current.
                throw new InvalidDataException(built.Status.ToString());
            }

            source = built.MediaSource!;
            player = new MediaPlayer
            {
                Source = MediaSource.CreateFromAdaptiveMediaSource(source),
                AutoPlay = true
            };

            player.MediaOpened += (p, _) =>
            {
                // A start of 0 or less leaves playback where the source opens.
                if (start > 0) p.PlaybackSession.Position = TimeSpan.FromSeconds(start);
            };
            // The handler calls Failed through the dispatcher before touching UI, and drops the
            // failure if a newer load has started.
            player.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(() => { if (mine == load) Failed(); });

            element.SetMediaPlayer(player);
            // Started for every link, but Ticked returns at once unless the link is live.
            tick.Start();

            if (next.Live)
            {
                // Re-reading the link is how the player learns that the recording has grown.
                check.Start();
                save.Stop();
            }
            else
            {
                check.Stop();
                save.Start();
            }

            // A link can expire while a show is paused. Re-read the route just before it does.
            if (!next.Live &&
                Words.ParseDate(next.ExpiresAt) is { } expiry)
            {
                var delay = expiry - DateTimeOffset.Now - StreamPlayback.RenewBefore;
                // A link whose expiry is 8 minutes beyond RenewBefore is rechecked in 8 minutes;
                // one already inside that window is rechecked in 30 seconds rather than at once.
                check.Interval = delay > TimeSpan.FromSeconds(30) ? delay : TimeSpan.FromSeconds(30);
                check.Start();
            }
            else
            {
                // Also restores the live interval after a finished link has stretched it.
                check.Interval = StreamPlayback.LiveCheck;
            }
        }
        catch (Exception)
        {
            // Errors from a superseded load are ignored.
            if (mine == load) Failed();
        }
    }

    // When the link nears expiry, hand over to a current one at the same place in the show.
    private async Task Refresh()
    {
        if (session is not { } current || link is not { } playing || player is null) return;

        // Taken before the await so a handoff resumes from where playback was when the check
        // fired.
        double now = player.PlaybackSession.Position.TotalSeconds;
        int mine = load;
        var next = await model.NextPlaybackLink(current.Request.RecordingId);
        // Dropped if Load or Hidden ran while the link was being fetched.
        if (next is null || mine != load) return;

        // The show has finished recording: hand over to the finished recording.
        if (playing.Live && !next.Live)
        {
            // StreamPlayback.Handoff picks the start point in the finished recording from the
            // current position and the new link.
            Load(next, StreamPlayback.Handoff(now, next));
        }
        else if (Words.ParseDate(playing.ExpiresAt) is { } expiring &&
            expiring - DateTimeOffset.Now < StreamPlayback.RenewBefore)
        {
            // Renews the current link at the same position; Load then sets the next check from the
            // new expiry.
            Load(next, now);
        }
        else
        {
            // A live link that is still live keeps playing; only the subtitle is refreshed, as the
            // recording grows through the seekable ranges Ticked reads.
            UpdateLine();
        }
    }

    private void Ticked()
    {
        if (link is not { Live: true } || player is null) return;

        var playback = player.PlaybackSession;
        var ranges = playback.GetSeekableRanges();
        // Taking the maximum keeps recorded from shrinking: if the last range ended at 120 and now
        // reports 119.5, recorded stays 120.
        if (ranges.Count > 0) recorded = Math.Max(recorded, ranges[^1].End.TotalSeconds);

        double position = playback.Position.TotalSeconds;
        var bar = StreamPlayback.BarFor(position, recorded, session?.Request.ExpectedSeconds);

        double width = this.bar.ActualWidth;
        barRecorded.Width = width * bar.Recorded;
        barPlayed.Width = width * bar.Played;
        // Placed 1 px left of the recorded end so the 2 px marker straddles it; the floor of 0
        // keeps the margin valid at the start.
        barEdge.Margin = new Thickness(Math.Max(0, width * bar.Recorded - 1), 0, 0, 0);

        timeNow.Text = StreamPlayback.Clock(position);
        timeTotal.Text = StreamPlayback.Clock(bar.Total);
        // SoFar can return null, which leaves the text empty.
        soFar.Text = StreamPlayback.SoFar(recorded) is { } known ? $"· {known}" : "";
        jump.Visibility = StreamPlayback.ShowsJumpToLatest(position, recorded) ? Visibility.Visible : Visibility.Collapsed;

        bool playing = playback.PlaybackState == MediaPlaybackState.Playing;
        // Reading the real playback state keeps the glyph correct even when playback changes
        // without this button.
        SetGlyph(playPause, playing ? Glyphs.Pause : Glyphs.Play, playing ? "Pause" : "Play");
    }

    // The subtitle beside the show name in the title bar.
    private void UpdateLine()
    {
        var service = session?.Request.Service;
        string text = StreamPlayback.Subtitle(
            service, link?.Live == true, recorded, session?.Request.ExpectedSeconds, DateTimeOffset.Now);
        // The separator dot appears only when there is a subtitle.
        line.Text = text.Length > 0 ? $"· {text}" : "";
    }

    // ---------- transport ----------

    private void SeekToPointer(double x)
    {
        // Before layout the width is 0, and dividing by it would give a meaningless fraction.
        if (this.bar.ActualWidth <= 0) return;
        // The position is irrelevant here; only the recorded fraction and total are needed.
        var bar = StreamPlayback.BarFor(0, recorded, session?.Request.ExpectedSeconds);
        // The fraction is capped at the recorded part: on a 400 px bar, x = 300 gives 0.75; with
        // Recorded 0.5 and Total 3600 that becomes 0.5 × 3600 = 1800 seconds.
        Seek(Math.Clamp(x / this.bar.ActualWidth, 0, bar.Recorded) * bar.Total);
    }

    private void Seek(double seconds)
    {
        if (player is null) return;
        // Never past what has been captured, and never before the start.
        double target = Math.Min(Math.Max(0, seconds), Math.Max(0, recorded - 1));
        player.PlaybackSession.Position = TimeSpan.FromSeconds(target);
        ShowControls();
    }

    private void Skip(double by)
    {
        if (player is null) return;
        // Going through Seek applies the same clamping to both skip directions.
        Seek(player.PlaybackSession.Position.TotalSeconds + by);
    }

    private void PlayPause()
    {
        if (player is null) return;
        if (player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) player.Pause();
        else player.Play();
        ShowControls();
    }

    private void JumpToLatest()
    {
        // A little short of the edge, so playback starts on a finished segment rather than
        // hunting for one that is still being written.
        Seek(recorded - StreamPlayback.LatestHold);
        // Resumes playback in case the user had paused before jumping.
        player?.Play();
    }

    private void ToggleMute()
    {
        if (player is null) return;
        player.IsMuted = !player.IsMuted;
        SetGlyph(mute, player.IsMuted ? Glyphs.Muted : Glyphs.Volume, player.IsMuted ? "Unmute" : "Mute");
    }

    private void ToggleFullScreen()
    {
        AppWindow.SetPresenter(AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
            ? AppWindowPresenterKind.Overlapped
            : AppWindowPresenterKind.FullScreen);
    }

    private void ShowControls()
    {
        controls.Opacity = 1;
        fade.Stop();
        // Stopping before starting restarts the full three seconds.
        fade.Start();
    }

    private void Fade(object? _, object __)
    {
        // Stopped so it fires once per ShowControls; while paused the overlay stays up.
        fade.Stop();
        if (player?.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) controls.Opacity = 0;
    }

    private void Failed()
    {
        problem.Text = "This recording can't play here right now. Try Watch in Browser.";
        problem.Visibility = Visibility.Visible;
        // Hides the overlay so it does not cover the message.
        controls.Visibility = Visibility.Collapsed;
    }

    private void SavePosition()
    {
        if (link is { Live: false } && player is not null && session is not null)
        {
            double position = player.PlaybackSession.Position.TotalSeconds;
            // A zero position is skipped so an unopened or restarted player does not overwrite a
            // saved one.
            if (position > 0) model.StreamPosition(session.Request.RecordingId, position);
        }
    }

    private void StopPlayer(bool savePosition)
    {
        if (savePosition) SavePosition();

        tick.Stop();
        check.Stop();
        save.Stop();
        fade.Stop();

        // Detached from the element before anything is disposed.
        element.SetMediaPlayer(null);
        // Read before the player is disposed so the MediaSource built in Load can still be
        // disposed.
        var wrapper = player?.Source as IDisposable;
        player?.Dispose();
        wrapper?.Dispose();
        player = null;
        source?.Dispose();
        source = null;
    }

    protected override void Hidden()
    {
        // Saved first, while session and link still describe what was playing.
        StopPlayer(savePosition: true);
        // Raises the generation so any pending Load or Refresh discards its result.
        load++;
        session = null;
        link = null;
        // Leaves full screen so the next Present opens windowed.
        if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
    }

    // ---------- controls ----------

    private static Border BarPiece(byte alpha, bool stretch = false) =>
        new()
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = Palette.Brush(0xFFFFFF, alpha),
            HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Width = stretch ? double.NaN : 0
        };

    /// <summary>
    /// Code points passed to Ui.Icon and swapped in by SetGlyph.
    /// </summary>
    private static class Glyphs
    {
        public const string Play = "\uE768";
        public const string Pause = "\uE769";
        public const string Back10 = "\uED3C";
        public const string Forward10 = "\uED3D";
        public const string Volume = "\uE767";
        public const string Muted = "\uE74F";
        public const string FullScreen = "\uE740";
        public const string Jump = "\uEB9D";
    }

    /// <summary>
    /// SetGlyph also gives the button its accessible name and tooltip.
    /// </summary>
    private static Button Plain(string glyph, string label, Action click)
    {
        var button = new Button
        {
            Content = Ui.Icon(glyph, 14, Microsoft.UI.Colors.White),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            Width = 28,
            Height = 28
        };
        button.Click += (_, _) => click();
        SetGlyph(button, glyph, label);
        return button;
    }

    private static Button Round(string glyph, string label, Action click)
    {
        var button = new Button
        {
            Content = Ui.Icon(glyph, 15, Microsoft.UI.Colors.Black),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(18),
            Width = 36,
            Height = 36,
            Padding = new Thickness(0)
        };
        button.Click += (_, _) => click();
        SetGlyph(button, glyph, label);
        return button;
    }

    /// <summary>
    /// Starts collapsed; Ticked shows it when ShowsJumpToLatest allows. It has no FontIcon content,
    /// so its name is set directly.
    /// </summary>
    private static Button Pill(string title, Action click)
    {
        var button = new Button
        {
            Content = Ui.Row(6, Ui.Icon(Glyphs.Jump, 10, Microsoft.UI.Colors.White), Ui.Text(title, size: 12, color: Microsoft.UI.Colors.White)),
            Background = Palette.Brush(0xFFFFFF, 31),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            Height = 24,
            Padding = new Thickness(10, 0, 10, 0),
            Visibility = Visibility.Collapsed
        };
        button.Click += (_, _) => click();
        AutomationProperties.SetName(button, title);
        return button;
    }

    private static void SetGlyph(Button button, string glyph, string label)
    {
        // The glyph changes only when the content is a FontIcon; otherwise only the name and
        // tooltip change.
        if (button.Content is FontIcon icon) icon.Glyph = glyph;
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
    }
}
