using System.IO;
using Broadcast.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Broadcast.App.Views;

// The tray panel: one compact window reused the way the browser build reuses
// its flyout, shown on tray click and hidden on blur. A Window with light-dismiss presenter flags rather than
// a MenuFlyout because the panel is a search box plus two tabs, with the other
// screens layered over it (PRD 3.5).
internal sealed class FlyoutWindow : Window
{
    private const double Width = 380;
    private const double Margin = 12;
    private const double MaxHeight = 720;

    private readonly AppModel model;
    private readonly IShell shell;
    private readonly TextBox search;
    private readonly FontIcon searchIcon;
    private readonly StackPanel header;
    private readonly StackPanel tabs;
    private readonly StackPanel body;
    private readonly ScrollViewer scroller;
    private readonly Grid root;
    private DateTimeOffset hiddenAt;
    // True while render code writes to the search box, so the change event it
    // raises is not mistaken for the person typing.
    private bool rendering;
    private bool focused;

    public FlyoutWindow(AppModel model, IShell shell)
    {
        this.model = model;
        this.shell = shell;
        Title = "Broadcast";

        // Height 32 is the browser build's TextButton.kind .search rule; corners 4
        // and the padding that test already asserts (PRD 6.3).
        search = new TextBox
        {
            PlaceholderText = "Search to Record",
            FontSize = 14,
            MinHeight = 32,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(11, 5, 32, 5),
        };
        AutomationProperties.SetName(search, "Search to Record");
        search.TextChanged += (_, _) =>
        {
            // Render copies model.Query into the box, which raises TextChanged. The rendering flag
            // and the equality check keep that echo from being sent back as typing and restarting
            // the query.
            if (rendering || search.Text == model.Query) return;
            model.Query = search.Text;
            model.QueryChanged();
        };
        search.KeyDown += OnSearchKey;
        searchIcon = Ui.Icon(Ui.Glyph.Search, 14, Palette.Secondary);
        searchIcon.HorizontalAlignment = HorizontalAlignment.Right;
        searchIcon.Margin = new Thickness(0, 0, 10, 0);
        searchIcon.IsHitTestVisible = false;

        // Only a magnifying glass, away once you start typing: "Search to Record"
        // beside a magnifying glass said the same thing twice (PRD 6.3, mockup frame 2).
        var searchRow = new Grid();
        searchRow.Children.Add(search);
        searchRow.Children.Add(searchIcon);
        header = new StackPanel { Padding = new Thickness(16, 16, 16, Margin) };

        // Tabs carry no box around them: the active one is a blue accent line (PRD 6.3).
        tabs = Ui.Row(4, []);
        tabs.Padding = new Thickness(0, 4, 0, 0);

        // Sections stack against each other in the browser build (PRD 6.3).
        body = new StackPanel { Padding = new Thickness(8, 0, 8, 8) };
        scroller = new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        root = new Grid
        {
            Background = new SolidColorBrush(Palette.Flyout),
            RequestedTheme = ElementTheme.Dark,
        };
        // Four rows: the header in row 0 by default, the masthead, the scrolling body that takes
        // the remaining star height, and the footer.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The footer is a fixed band at the bottom of the panel.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

        var masthead = Ui.Column(6, searchRow, tabs);
        masthead.Padding = new Thickness(16, 0, 16, 4);
        Grid.SetRow(masthead, 1);
        Grid.SetRow(scroller, 2);
        var footer = Footer();
        Grid.SetRow(footer, 3);

        root.Children.Add(header);
        root.Children.Add(masthead);
        root.Children.Add(scroller);
        root.Children.Add(footer);

        // Escape walks back: search text, then an open collection, else the panel
        // hides (PRD 3.5 keyboard section).
        root.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape)
            {
                Escape();
                e.Handled = true;
            }
        };

        Content = root;

        // 15 seconds matches the browser build's idle tick. notify() redraws right
        // away, so the ticker only has to catch the slow rollovers: a countdown
        // crossing "an hour now", a finished recording. The recording row and the
        // Up Next rows show seconds, so those redraw every tick (docs/scheduled-repeats.md
        // #3); three calls a minute, all against this machine's own tables.
        var ticker = DispatcherQueue.CreateTimer();
        ticker.Interval = TimeSpan.FromSeconds(15);
        ticker.Tick += (_, _) =>
        {
            // Redraws only when something on screen counts down, meaning a current job or an Up
            // Next row, on the Home page of a visible panel. Other states gain nothing from a
            // timed redraw.
            if (AppWindow.IsVisible && model.Page == PanelPage.Home && (model.Current != null || model.UpNext.Count > 0))
                Render();
        };
        ticker.Start();

        var presenter = OverlappedPresenter.Create();
        presenter.SetBorderAndTitleBar(true, false);
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;
        // The Win32 title bar's corner, also picked up by the taskbar if it ever shows.
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Broadcast.ico"));
        WindowTools.RoundCorners(this);

        Activated += (_, args) =>
        {
            // Any state other than Deactivated marks the panel as having held focus. Only after
            // that does a deactivation count as light dismiss, so a deactivation that arrives
            // while the window is still being shown cannot hide it.
            if (args.WindowActivationState != WindowActivationState.Deactivated)
            {
                focused = true;
                return;
            }
            // Light dismiss: clicking away hides the panel (PRD 3.5).
            if (focused && AppWindow.IsVisible) Hide();
        };
        AppWindow.Closing += (_, e) =>
        {
            // Closing is always cancelled. The one window is kept and reused, so a close request
            // only hides it.
            e.Cancel = true;
            Hide();
        };
        WindowTools.RedrawOnChange(this, model, Render);
        Render();
    }

    public bool IsShown => AppWindow.IsVisible;

    // The tray click. Clicking the tray icon to dismiss falls out naturally: the
    // window deactivated a moment earlier and the click that reopens asks to hide.
    public void Toggle()
    {
        if (AppWindow.IsVisible)
        {
            Hide();
            return;
        }
        // A tray click that lands on a visible panel deactivates it first, so Hide runs before
        // Toggle sees the click and the panel is already gone. Without this 300 ms guard, that
        // same click would reopen the panel it just dismissed.
        if (DateTimeOffset.Now - hiddenAt < TimeSpan.FromMilliseconds(300))
            return;  // that click is the one that just dismissed it
        ShowFlyout();
    }

    public void ShowFlyout(bool focusSearch = true)
    {
        // Cleared on every show so the light-dismiss rule waits for this showing's own activation,
        // not one from an earlier showing.
        focused = false;
        // Render runs before Place so the height measured there is for the current content, and
        // Place runs before Show so the window appears at its final spot.
        Render();
        Place();
        AppWindow.Show(activateWindow: true);
        Activate();
        WindowTools.Foreground(this);
        if (focusSearch) search.Focus(FocusState.Programmatic);
    }

    public void Hide()
    {
        hiddenAt = DateTimeOffset.Now;
        AppWindow.Hide();
    }

    // Anchored above the taskbar at the work area's right corner, at 380 wide.
    // AppWindow positions are physical pixels, so the 12px margin is scaled.
    private void Place()
    {
        // Falls back to the primary display when no display area is found for the window.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary) ?? DisplayArea.Primary;
        double scale = WindowTools.Scale(this);
        var work = area.WorkArea;
        // Measured at the fixed width with unbounded height, so DesiredSize.Height is the
        // content's natural height before any clamping.
        root.Measure(new Windows.Foundation.Size(Width, double.PositiveInfinity));
        // The height is kept at 240 or more and at most the smaller of 720 and the work area in
        // view pixels less 24. For example, a 1040 px work area at scale 1.5 is about 693 view
        // pixels, so the cap is about 669 and a 900-high content is cut to 669.
        double height = Math.Min(Math.Max(root.DesiredSize.Height, 240), Math.Min(MaxHeight, work.Height / scale - 24));
        WindowTools.Corner(this, area, Width, height);
    }

    private void Escape()
    {
        // Movie and Show pages step back before anything else. Only the Home and Results pages
        // fall through to closing a collection, then clearing the query, then hiding.
        switch (model.Page)
        {
            case PanelPage.Movie or PanelPage.Show:
                model.Back();
                return;
            default:
                if (model.OpenCollection is not null) { model.CloseCollection(); return; }
                if (model.Query.Length > 0) { model.ClearSearch(); return; }
                Hide();
                return;
        }
    }

    private void OnSearchKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Up:
                model.MoveSelection(-1);
                e.Handled = true;
                break;
            case VirtualKey.Down:
                model.MoveSelection(1);
                e.Handled = true;
                break;
            case VirtualKey.Enter:
                model.ActivateSelection();
                e.Handled = true;
                break;
            // Marked handled here so the root's KeyDown, which bubbles after this one, does not
            // run Escape a second time and step back twice.
            case VirtualKey.Escape:
                Escape();
                e.Handled = true;
                break;
        }
    }

    private void Render()
    {
        // The flag stays raised for the whole redraw so the search box and the season picker can
        // tell render-time writes apart from user input. The finally block lowers it even when a
        // render step throws.
        rendering = true;
        try
        {
            if (search.Text != model.Query) search.Text = model.Query;
            searchIcon.Visibility = model.Query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderHeader();
            RenderTabs();

            body.Children.Clear();
            switch (model.Page)
            {
                case PanelPage.Results:
                    RenderResults();
                    break;
                case PanelPage.Show when model.Show is { } show:
                    RenderShow(show);
                    break;
                case PanelPage.Movie when model.Movie is { } movie:
                    RenderMovie(movie);
                    break;
                default:
                    if (model.PanelTab == PanelTab.Library) RenderLibrary();
                    else RenderNow();
                    break;
            }
            if (model.Notice is { } notice)
            {
                var note = Ui.Caption(notice, wrap: true);
                note.Margin = new Thickness(8, 8, 8, 4);
                body.Children.Add(note);
            }
        }
        finally
        {
            rendering = false;
        }
        // The content height changes with every redraw, so a visible panel is placed again to fit
        // it. A hidden panel is placed when it is next shown.
        if (AppWindow.IsVisible) Place();
    }

    private void RenderHeader()
    {
        header.Children.Clear();
        var liveColor = model.Status switch
        {
            RecorderStatus.Recording => Palette.Live,
            RecorderStatus.NeedsYou => Palette.Attention,
            _ => Palette.Ready,
        };
        // "Offline" while the connection is gone (PRD 6.5).
        var statusLine = model.SignedIn && !model.Online ? Ui.Row(8, Ui.Dot(Palette.Tertiary), Ui.Caption("Offline"))
            : Ui.Row(8, Ui.Dot(liveColor), Ui.Caption(RecorderStatusWords.Label(model.Status)));
        statusLine.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(Ui.Line(null, Ui.Heading("Broadcast"), statusLine, Margin));
        // Orange callouts under the line, one per reason (PRD 9).
        foreach (string text in new[] { model.StatusLine, model.KeepOpenLine, model.PowerWarning }.OfType<string>())
        {
            var callout = Ui.Caption(text, Palette.Warning, wrap: true);
            callout.Margin = new Thickness(0, 6, 0, 0);
            header.Children.Add(callout);
        }
    }

    private void RenderTabs()
    {
        tabs.Children.Clear();
        // The tabs ride with the masthead and show only on the main page; the
        // other pages take the whole panel (index.html).
        tabs.Visibility = model.Page == PanelPage.Home ? Visibility.Visible : Visibility.Collapsed;
        var tabSpecs = new (PanelTab tab, string title)[] { (PanelTab.Now, "Now"), (PanelTab.Library, "Library") };
        foreach (var (tab, title) in tabSpecs)
        {
            bool selected = model.PanelTab == tab;
            var label = Ui.Text(title, 14, selected ? Palette.Primary : Palette.Secondary, selected ? FontWeights.SemiBold : FontWeights.Normal);
            // The active indicator: the blue mark under the active tab (PRD 6.3).
            var indicator = new Border
            {
                Width = 16,
                Height = 3,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(selected ? Palette.Accent : Colors.Transparent),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var button = new Button
            {
                Content = Ui.Column(6, label, indicator),
                Padding = new Thickness(Margin, 6, Margin, 0),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            AutomationProperties.SetName(button, title);
            button.Click += (_, _) => model.PanelTab = tab;
            tabs.Children.Add(button);
        }
    }

    private static TextBlock SectionTitle(string title)
    {
        var text = Ui.Heading(title);
        text.Margin = new Thickness(8, Margin, 8, 6);
        return text;
    }

    private void RenderNow()
    {
        RenderRecording();

        // A row whose recording already appears above is not listed twice (PRD 6.5).
        var upNext = model.UpNext
            .Where(i => i.RecordingId != model.Current?.RecordingId && model.RecordingNow.All(r => r.RecordingId != i.RecordingId))
            .ToList();
        if (upNext.Count > 0)
        {
            body.Children.Add(SectionTitle("Up Next"));
            foreach (var item in upNext) body.Children.Add(QueueRow(item));
        }

        // Free services follow under their own title (PRD 3.9).
        var list = model.ServiceList;
        body.Children.Add(SectionTitle("Services"));
        foreach (var row in list.Yours) body.Children.Add(ServiceLine(row));
        if (list.Free.Count > 0)
        {
            body.Children.Add(SectionTitle("Free Services"));
            foreach (var row in list.Free) body.Children.Add(ServiceLine(row));
        }
        if (ServiceRows.HuluFootnote(list.Yours) is { } hulu)
        {
            var foot = Ui.Caption(hulu, Palette.Tertiary, wrap: true);
            foot.Margin = new Thickness(8, 4, 8, 0);
            body.Children.Add(foot);
        }
    }

    private void RenderRecording()
    {
        var recordings = model.RecordingNow;
        var job = model.Current;
        // With neither a backlog row nor a job, the section and its title are left out entirely.
        if (recordings.Count == 0 && job is null) return;
        body.Children.Add(SectionTitle("Recording Now"));
        // After a wake the foreground job can point at a recording that already
        // finished while the backlog holds a live one, so show both; a title whose
        // job is in hand is not listed twice (mac port 21793ba).
        if (job is not null && recordings.All(i => i.RecordingId != job.RecordingId))
            body.Children.Add(RecordingRow(job.Title, Words.Detail(job.Season, job.Episode, job.Service), null, Words.Recording(job, DateTimeOffset.Now)));
        foreach (var item in recordings)
        {
            // For the backlog row that matches the foreground job, the job's own progress wording
            // is used. The other rows use the backlog item's wording.
            var detail = job?.RecordingId == item.RecordingId ? Words.Recording(job, DateTimeOffset.Now) : Words.Recording(item, DateTimeOffset.Now);
            body.Children.Add(RecordingRow(item.Name, Words.Detail(item.Episode?.Season, item.Episode?.Episode, item.Service), item.TitleId, detail));
        }
    }

    /// A live recording is one object: correctly sized art, the name over a gray
    /// detail line, a blue progress bar, then a blue status line (PRD 6.5, mockup frame 16).
    private Microsoft.UI.Xaml.UIElement RecordingRow(string name, string detail, string? titleId, (string PlainLine, double? Fraction) progress)
    {
        var art = titleId is not null && model.Art.TryGetValue(titleId, out var info) ? info.BackdropUrl : null;
        var copy = Ui.Column(4, Ui.Column(0, Ui.Text(name), Ui.Caption(detail)));
        if (progress.Fraction is { } fraction)
            copy.Children.Add(Bar(fraction, 3));

        // The status line is blue (`.focus .live small`), not gray.
        copy.Children.Add(Ui.Caption(progress.PlainLine, Palette.LiveText));
        var row = Ui.Line(Ui.Picture(art, 64, 36, 4, name), copy, null, Margin);
        // Only a row with a title id can open anything, so the job-only row built from the
        // foreground job is never clickable.
        if (titleId is { } id) return Ui.RowButton(row, () => model.OpenTitle(id), name);
        // A plain row gets this margin so it lines up with the padded row buttons around it.
        row.Margin = new Thickness(8, 6, 8, 6);
        return row;
    }

    // An Up Next row: art, title over detail, and what it waits on or when it starts.
    private Button QueueRow(QueueItem item)
    {
        model.Art.TryGetValue(item.TitleId, out var art);
        string detail = Words.Detail(item.Episode?.Season, item.Episode?.Episode, item.Service);
        // Offers an action only for these two waiting states. It targets WaitingOnService when
        // set, otherwise the item's own service, and a null status leaves the trailing slot empty.
        ServiceId? offer = item.WaitingOn is "needs_sign_in_on_computer" or "reconnect"
            ? (item.WaitingOnService ?? item.Service) : null;
        UIElement status;
        // While that same service is connecting, the button gives way to a spinner so a second
        // connect cannot start.
        if (offer is { } service)
            status = model.Connecting != service ? Ui.Button(item.WaitingOn == "reconnect" ? "Reconnect" : "Connect", () => model.Connect(service, ConnectOrigin.Connect), false, true)
                : Ui.Spinner("Signing in to " + service.Name);
        else if (Words.Waiting(item) is { } waiting)
            status = Ui.Caption(waiting, Palette.Warning);
        else if (Words.When(item.StartsAt, DateTimeOffset.Now) is { } when)
            status = Ui.Caption(when);
        else
            status = null;
        var copy = Ui.Column(0, Ui.Text(item.Name), Ui.Caption(detail));
        var row = Ui.Line(
            Ui.Picture(art?.BackdropUrl, 64, 36, 4, item.Name),
            copy,
            status,
            Margin);
        return Ui.RowButton(row, () => model.OpenTitle(item.TitleId), item.Name);
    }

    // One line per service in both zones: its logo, its name over its status,
    // and the action it offers; the row's click opens that service's switches
    // (PRD 3.9, 6.5).
    private Microsoft.UI.Xaml.UIElement ServiceLine(ServiceRow row)
    {
        UIElement trailing = null;
        if (model.Connecting == row.Service)
            trailing = Ui.Spinner("Signing in to " + row.Service.Name);
        else
        {
            trailing = row.Status switch
            {
                ServiceRow.Kind.Connected or ServiceRow.Kind.ComingSoon => null,
                ServiceRow.Kind.Reconnect => Ui.Row(8, Ui.Dot(Palette.Attention), Ui.Button("Reconnect", () => model.Connect(row.Service, ConnectOrigin.Connect), false, true)),
                ServiceRow.Kind.Connect => Ui.Button("Connect", () => model.Connect(row.Service, ConnectOrigin.Connect), false, true),
                _ => Ui.Caption(ServiceWords.Status(row.Status)),
            };
        }
        if (trailing is FrameworkElement element) element.HorizontalAlignment = HorizontalAlignment.Right;
        // A fixed 120-wide slot keeps the service names and status lines aligned whether a row has
        // a button, a caption or nothing.
        var slot = new Grid { Width = 120 };
        if (trailing != null) slot.Children.Add(trailing);
        (string Text, bool Dot)? readyDetail = row.Status == ServiceRow.Kind.Connected ? ("Ready to record", true) : row.Detail;
        // A connected service always reads "Ready to record" with a dot, ignoring any row.Detail.
        // Other rows show their own detail, with or without a dot, or no status line when it is
        // null.
        UIElement status = readyDetail is not { } line ? null
            : line.Dot ? Ui.Row(6, Ui.Dot(Palette.Ready), Ui.Caption(line.Text))
            : Ui.Caption(line.Text);
        // The name, with the status line under it (PRD 6.3).
        var copy = Ui.Column(1, Ui.Text(row.Service.Name), status);
        var button = Ui.RowButton(Ui.Line(
            LogoTiles.Tile(row.Service), copy,
            slot,
            Margin),
            () => shell.ShowService(row.Service),
            row.Service.Name);
        button.Padding = new Thickness(8, 5, 8, 5);
        return button;
    }

    private void RenderLibrary()
    {
        // Confirmed offline: the library is unreachable, so what is on this machine
        // is all there is to show (PRD 9).
        if (!model.Online && model.Offline is { } offline)
        {
            // Failed copies are left out offline because nothing can be done with them without the
            // connection. If only failed ones remain, the empty state shows instead.
            var ready = offline.Copies.Where(c => c.State != OfflineState.Failed).ToList();
            if (ready.Count == 0) { body.Children.Add(LibraryEmpty(offline: true)); return; }
            RenderSaved(ready, offlineNote: true);
            return;
        }
        // The empty state needs a loaded, empty library. While the library is still null this test
        // fails, so loading falls through to the spinner below.
        if (model.Library is { Count: 0 } && model.Current is null && model.RecordingNow.Count == 0 && model.QueuedItems.Count == 0
            && (model.Offline?.Copies.Count ?? 0) == 0)
        {
            body.Children.Add(LibraryEmpty(offline: false));
            return;
        }
        RenderRecording();
        var queued = model.QueuedItems;
        if (queued.Count > 0)
        {
            body.Children.Add(SectionTitle("Up Next"));
            foreach (var item in queued) body.Children.Add(QueueRow(item));
        }
        var (entries, capped) = model.Recorded;
        body.Children.Add(SectionTitle("Recorded"));
        // Still loading: the spinner ends the page, before the saved-copy extras and the web link.
        if (model.Library is null)
        {
            body.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20, Margin = new Thickness(8) });
            return;
        }
        if (entries.Count == 0)
        {
            var empty = Ui.Caption("Nothing recorded yet. Search above to pick something.", wrap: true);
            empty.Margin = new Thickness(8, 0, 8, 8);
            body.Children.Add(empty);
        }
        foreach (var entry in entries)
        {
            switch (entry)
            {
                case LibraryEntry.Movie movie: body.Children.Add(RecordedRow(movie.Recording, movie.Recording.Title.Name)); break;
                case LibraryEntry.Show show: foreach (var episode in show.Episodes) body.Children.Add(RecordedRow(episode, show.Name)); break;
            }
        }
        // On this machine but past the library's cap, or recorded where the
        // library cannot see (PRD 3.2): everything on this machine stays listed.
        if (model.Offline is { } here)
        {
            // Collects every recording id already listed above, movie or episode, so a saved copy
            // of one of them is not listed a second time under the saved section.
            var shown = new HashSet<string>();
            foreach (var entry in entries)
                switch (entry)
                {
                    case LibraryEntry.Movie movie: shown.Add(movie.Recording.Id); break;
                    case LibraryEntry.Show show: shown.UnionWith(show.Episodes.Select(x => x.Id)); break;
                }
            var extra = here.Copies.Where(c => !shown.Contains(c.RecordingId)).ToList();
            if (extra.Count > 0) RenderSaved(extra, offlineNote: false);
        }
        // The panel caps its list, leaning on the web for the rest (PRD 6.5).
        if (capped)
            body.Children.Add(Ui.Link("See All on the Web", () => model.Open(model.Config.LibraryUrl), Margin));
    }

    private Microsoft.UI.Xaml.UIElement RecordedRow(LibraryRecording recording, string name)
    {
        // Prefers the episode still, then the title backdrop, then the title artwork.
        string art = recording.Episode?.StillUrl ?? recording.Title.BackdropUrl ?? recording.Title.ArtworkUrl;
        var copy = model.Offline?.Copy(recording.Id);
        // The saved copy wins over the remote row's lighter detail (what you have is what counts).
        string detailLine = Words.RecordedDetail(recording);
        if (Words.Ago(LibraryRows.RecordedAt(recording), DateTimeOffset.Now) is { } ago)
            detailLine = $"{detailLine} · {ago}";
        // On this machine: an in-flight download wins the trailing slot over Save to PC.
        UIElement trailing = null;
        // The trailing slot goes to the first match in order: preparing ring, download ring,
        // saved-copy mark, then Save to PC for a ready recording when this machine has offline
        // storage.
        model.Downloads.TryGetValue(recording.Id, out var progress);
        if (progress is DownloadProgress.Preparing)
        {
            trailing = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        }
        else if (progress is DownloadProgress.Downloading downloading)
        {
            trailing = new ProgressRing { IsIndeterminate = false, Value = downloading.Fraction * 100, Width = 16, Height = 16 };
        }
        else if (copy is not null)
        {
            trailing = SavedMark(copy);
        }
        else if (model.Offline is not null && recording.Status == "ready")
        {
            var save = Ui.IconButton(Ui.Glyph.Download, OfflineWords.Save, () => model.SaveToPc(recording), 16);
            save.Width = save.Height = 32;
            save.Content = Ui.Icon(Ui.Glyph.Download, 16, Palette.Link);
            trailing = save;
        }
        UIElement captionLine = copy is null ? Ui.Caption(detailLine) : SavedCaption(copy, recording.Episode?.Season, recording.Episode?.Episode);
        var row = Ui.Line(
            Ui.Picture(art, 64, 36, 4, recording.Title.Name),
            Ui.Column(0, Ui.Text(name), captionLine),
            trailing,
            Margin);
        var watch = new WatchRequest(recording.Id, name, recording.Title.Service, recording.DurationSeconds is { } seconds ? seconds : null);
        // Declared apart from its assignment because the click lambda reads it. The variable is
        // set before any click can fire, so the menu anchors on this row's button.
        Button button = null;
        MenuFlyout menu = RowMenu(recording, copy, watch);
        button = Ui.RowButton(row, () => menu.ShowAt(button), name);
        button.ContextFlyout = menu;
        return button;
    }

    // The right-click menu and the overflow flyout share one shape: watch, open
    // in the browser, then the offline actions when this machine has the
    // capability (PRD 9 row 11).
    private MenuFlyout RowMenu(LibraryRecording r, OfflineCopy? copy, WatchRequest watch)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem(StreamPlayback.WatchHere, Ui.Glyph.Laptop, () => model.WatchHere(watch)));
        menu.Items.Add(MenuItem(StreamPlayback.WatchInBrowser, Ui.Glyph.Globe, () => model.WatchInBrowser(r.Id)));
        if (model.CanDownload && r.Status == "ready")
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            model.Downloads.TryGetValue(r.Id, out var progress);
            // A finished download turns the item into "Show in Folder", yet both labels call
            // model.Download.
            menu.Items.Add(progress is DownloadProgress.Done
                ? MenuItem("Show in Folder", Ui.Glyph.Folder, () => model.Download(r))
                : MenuItem("Download", Ui.Glyph.Download, () => model.Download(r)));
        }
        if (copy is not null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            if (copy.State == OfflineState.Failed)
                menu.Items.Add(MenuItem(OfflineWords.Retry, Ui.Glyph.Retry, () => model.SaveToPc(r)));
            menu.Items.Add(MenuItem(OfflineWords.Remove, Ui.Glyph.Delete, () => model.RemoveFromPc(r.Id)));
        }
        else if (model.Offline is not null && r.Status == "ready")
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem(OfflineWords.Save, Ui.Glyph.Download, () => model.SaveToPc(r)));
        }
        return menu;
    }

    // The caption of a saved copy: episode, then the copy's own detail; a copy in
    // trouble shows in orange (PRD 9, mockup frame 20).
    private TextBlock SavedCaption(OfflineCopy copy, int? season, int? episode)
    {
        // Callers pass only copies taken from model.Offline, so it is non-null here.
        var now = model.Offline!.Clock;
        string detail = OfflineRules.Detail(copy, now);
        string epLabel = Words.Episode(season, episode) is { } label ? $"{label} · {detail}" : detail;
        return Ui.Caption(epLabel, OfflineRules.Current(copy, now) is OfflineState.Failed or OfflineState.Expired ? Palette.Warning : null);
    }

    // What a row ends with on this machine: the saving ring, a check for a
    // finished copy, or the failed retry.
    private UIElement SavedMark(OfflineCopy copy)
    {
        switch (OfflineRules.Current(copy, model.Offline!.Clock))
        {
            case OfflineState.Queued:
                return new ProgressRing { IsActive = true, Width = 16, Height = 16 };
            case OfflineState.Saving:
                // Progress is a 0 to 1 fraction scaled to percent, with a floor of 2 so a
                // just-started save still shows a sliver. For example, 0.005 gives 2 and 0.4 gives
                // 40.
                return new ProgressRing { IsIndeterminate = false, Value = Math.Max(2, copy.Progress * 100), Width = 16, Height = 16 };
            case OfflineState.Saved:
                // A quiet check: the copy is there, which is all a row has to say.
                var check = Ui.Icon(Ui.Glyph.Completed, 16, Palette.Ready);
                ToolTipService.SetToolTip(check, OfflineWords.Saved);
                return check;
            case OfflineState.Failed:
                var library = model.Library;
                var row = library?.FirstOrDefault(x => x.Id == copy.RecordingId);
                // SaveToPc needs the library's recording, so when the copy has no matching library
                // row the Failed state shows no button.
                return row is null ? null : Ui.Button("Try Again", () => model.SaveToPc(row), false, true);
            default:
                return null;
        }
    }

    /// The copies saved on this PC, each playable from its row or its menu.
    private void RenderSaved(IReadOnlyList<OfflineCopy> copies, bool offlineNote)
    {
        body.Children.Add(SectionTitle(OfflineWords.Section));
        if (offlineNote)
        {
            var note = Ui.Caption(OfflineWords.OfflineNote, wrap: true);
            note.Margin = new Thickness(8, 0, 8, 8);
            body.Children.Add(note);
        }
        foreach (var copy in copies)
        {
            var name = copy.EpisodeName ?? copy.Name;
            var row = Ui.Line(
                Ui.Picture(copy.PosterUrl, 64, 36, 4, copy.Name),
                Ui.Column(0, Ui.Text(name), SavedCaption(copy, copy.Season, copy.Episode)),
                SavedMark(copy),
                Margin);
            var button = Ui.RowButton(row, () => model.PlaySaved(copy.RecordingId), name);
            var menu = new MenuFlyout();
            menu.Items.Add(MenuItem(OfflineWords.Play, Ui.Glyph.Play, () => model.PlaySaved(copy.RecordingId)));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem(OfflineWords.Remove, Ui.Glyph.Delete, () => model.RemoveFromPc(copy.RecordingId)));
            button.ContextFlyout = menu;
            body.Children.Add(button);
        }
    }

    private UIElement LibraryEmpty(bool offline)
    {
        var icon = new FontIcon { Glyph = offline ? "\uF384" : "\uE714", FontSize = 28, Foreground = new SolidColorBrush(Palette.Secondary) };
        icon.Margin = new Thickness(0, 0, 0, Margin);
        var title = Ui.Heading(offline ? "Nothing on This PC" : "No Recordings Yet");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var detail = Ui.Caption(offline
            ? "You're offline. Recordings you save to this PC play here without the internet."
            : "What you record shows up here, ready to watch on this PC or your phone.", wrap: true);
        detail.TextAlignment = TextAlignment.Center;
        detail.HorizontalAlignment = HorizontalAlignment.Center;
        detail.MaxWidth = 260;
        detail.Margin = new Thickness(0, 4, 0, 0);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(16, 28, 16, 24) };
        stack.Children.Add(icon);
        stack.Children.Add(title);
        stack.Children.Add(detail);
        if (!offline)
        {
            // Points back at the search box, where recording starts (mockup library state).
            var go = Ui.Button("Search to Record", () => search.Focus(FocusState.Programmatic), false, true);
            go.HorizontalAlignment = HorizontalAlignment.Center;
            go.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(go);
        }
        return stack;
    }

    private void RenderResults()
    {
        if (model.OpenCollection is { } collection)
        {
            var back = Ui.IconButton(Ui.Glyph.Back, "Back", model.CloseCollection, Margin);
            body.Children.Add(Ui.Line(back, Ui.Heading(collection), null, 4));
        }
        if (model.Results.Count == 0)
        {
            if (model.Searching)
            {
                // The debounce and the request read as "in progress", not as no
                // matches (mockup frame 3).
                body.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20, Margin = new Thickness(8) });
            }
            else if (model.Notice is null)
            {
                var empty = Ui.Caption("Nothing found. Try another name.");
                empty.Margin = new Thickness(8);
                body.Children.Add(empty);
            }
            return;
        }
        string section = null;
        for (int i = 0; i < model.Results.Count; i++)
        {
            var row = model.Results[i];
            // A heading appears where the section name changes. A row with no section keeps the
            // previous one, so it adds no heading and does not reset the run.
            if (row.Section is { } title && title != section)
                body.Children.Add(SectionTitle(title));
            section = row.Section ?? section;
            // Only the row at model.Selection is highlighted, which is the row Up, Down and Enter
            // act on.
            body.Children.Add(ResultLine(row, i == model.Selection));
        }
    }

    // A search row: poster left, name over meta, and for an airing either Record
    // or a Scheduled mark; the selected row wears the hover fill (PRD 6.3).
    private Microsoft.UI.Xaml.UIElement ResultLine(ResultRow row, bool selected)
    {
        UIElement trailing = null;
        if (row.Action is ResultRow.RowAction.Airing airing)
            trailing = airing.Scheduled
                ? Ui.Row(4, Ui.Icon(Ui.Glyph.Check, Margin, Palette.Secondary), Ui.Caption("Scheduled"))
                : model.IsAdded(row) ? Ui.Row(4, Ui.Icon(Ui.Glyph.Check, Margin, Palette.Secondary), Ui.Caption("Scheduled"))
                : Ui.Button("Record", () => model.RecordAiring(row, airing.Id), false, true);
        var copy = Ui.Text(row.Name, 14, row.Unavailable ? Palette.Tertiary : Palette.Primary);
        var meta = Ui.Caption(row.Meta, row.Unavailable ? Palette.Tertiary : null);
        var button = Ui.RowButton(Ui.Line(
            Ui.Picture(row.PosterUrl, 28, 42, 2),
            Ui.Column(0, copy, meta),
            trailing,
            Margin),
            () => model.Activate(row),
            row.Name);
        // An unavailable title has nothing to open.
        button.IsEnabled = !row.Unavailable || row.Action is not ResultRow.RowAction.OpenTitle;
        if (selected) button.Background = new SolidColorBrush(Palette.Hover);
        return button;
    }

    private void RenderShow(ShowPage show)
    {
        body.Children.Add(TitleHeader(show.Name, show.PosterUrl, show.Service, show.Facts,
            Ui.Row(8,
                show.AllOn ? Disabled("Recording All") : Ui.Button("Record All", () => model.RecordAll(confirmed: false), prominent: true),
                !show.NewEpisodesOn ? Ui.Button("New Episodes", () => model.RecordNewEpisodes()) : Ui.Row(4, Ui.Icon(Ui.Glyph.Check, Margin, Palette.Secondary), Ui.Caption("New Episodes")))));
        if (model.ConfirmRecordAll is { } confirm)
        {
            var dialog = Ui.Column(8,
                Ui.Text($"Record all {confirm.Episodes} episodes? That's about {confirm.Hours} hours.", wrap: true),
                Ui.Row(8,
                    Ui.Button("Record All", () => model.RecordAll(confirmed: true), prominent: true),
                    Ui.Button("Cancel", () => model.ConfirmRecordAll = null)));
            body.Children.Add(Ui.Card(dialog));
        }
        AddOverview(show.Overview);

        // With more than one season a picker sits beside the heading (PRD 3.1, 6.5).
        var heading = Ui.Heading("Episodes");
        UIElement picker = null;
        if (show.Seasons.Count > 1)
        {
            var box = new ComboBox { MinWidth = 110, Height = 32 };
            AutomationProperties.SetName(box, "Season");
            foreach (var (number, label) in show.Seasons) box.Items.Add(new ComboBoxItem { Content = label, Tag = number });
            // A current season missing from the list gives -1 from FindIndex, and the floor of 0
            // selects the first season instead.
            box.SelectedIndex = Math.Max(0, show.Seasons.ToList().FindIndex(s => s.Number == show.Season));
            // The handler is attached after the initial selection is set, and the rendering flag
            // covers changes raised during a redraw. Only a choice made by the person calls
            // ChooseSeason.
            box.SelectionChanged += (_, _) => { if (!rendering && box.SelectedItem is ComboBoxItem item && item.Tag is int number) model.ChooseSeason(number); };
            picker = box;
        }
        var headingRow = Ui.Line(null, heading, picker, Margin);
        headingRow.Margin = new Thickness(8, Margin, 8, 6);
        body.Children.Add(headingRow);
        foreach (var episode in show.Episodes)
        {
            UIElement action = episode.Status is { } status ? EpisodeStatus(show, episode, status)
                : !model.IsAdded(episode) ? EpisodeButton("Record", () => model.RecordEpisode(episode.Id))
                : Ui.Row(6, Ui.Icon(Ui.Glyph.Check, 14, Palette.Secondary), Ui.Text("Added", 14, Palette.Secondary));
            if (action is FrameworkElement e) e.HorizontalAlignment = HorizontalAlignment.Right;
            // The status slot has one minimum width whatever it holds, so the
            // action column lines up from row to row.
            var slot = new Grid { MinWidth = 96 };
            slot.Children.Add(action);
            var row = Ui.Line(null, Ui.Column(0, Ui.Text(episode.Title), Ui.Caption(episode.Meta)), slot, Margin);
            row.Margin = new Thickness(8, 6, 8, 6);
            body.Children.Add(row);
        }
    }

    private void RenderMovie(MoviePage movie)
    {
        // Once a record card exists, the card carries the action, so the header gets no button.
        UIElement trailing = movie.Card is not null ? null
            : movie.State == MoviePage.MovieState.None ? Ui.Button(movie.ButtonTitle, () => model.RecordMovie(), prominent: true)
            : Disabled(movie.ButtonTitle);
        body.Children.Add(TitleHeader(movie.Name, movie.PosterUrl, movie.Service, movie.Facts, trailing));
        if (movie.Card is { } card)
        {
            var status = RecordStatus(card, new WatchRequest(card.RecordingId, movie.Name, movie.Service, card.ExpectedSeconds), () => model.RecordMovie());
            status.Margin = new Thickness(8, Margin, 8, 0);
            body.Children.Add(status);
        }
        AddOverview(movie.Overview);
    }

    /// The Movie page's card: what the recording is doing and the one button it
    /// offers next (PRD 6.5).
    private Border RecordStatus(RecordCard card, WatchRequest watch, Action tryAgain)
    {
        var color = card.State switch
        {
            RecordCard.Kind.Waiting or RecordCard.Kind.Starting or RecordCard.Kind.Recording => Palette.Live,
            RecordCard.Kind.Ready => Palette.Ready,
            RecordCard.Kind.Failed => Palette.Attention,
            _ => Palette.Tertiary,
        };
        var copy = Ui.Column(Margin,
            Ui.Line(null, Ui.Row(8, Ui.Dot(color), Ui.Text(card.Title, 14, weight: FontWeights.SemiBold)), card.Aside is { } aside ? Ui.Caption(aside) : null, Margin));
        if (card.State == RecordCard.Kind.Recording && card.Progress is { } fraction)
            copy.Children.Add(Bar(fraction));
        if (card.Line is not null || card.Detail is not null)
            copy.Children.Add(Ui.Column(2,
                card.Line is { } line ? Ui.Text(line, 14, wrap: true) : null,
                card.Detail is { } detail ? Ui.Caption(detail, wrap: true) : null));
        // WatchLater shows a disabled watch button. Connect without a ConnectService, and any
        // other action, add no button.
        switch (card.Button)
        {
            case RecordCard.Action.Watch:
                copy.Children.Add(CardButton(Ui.Glyph.Laptop, card.ButtonLabel ?? StreamPlayback.WatchHere, () => model.WatchHere(watch)));
                break;
            case RecordCard.Action.WatchLater:
                copy.Children.Add(CardButton(Ui.Glyph.Laptop, card.ButtonLabel ?? StreamPlayback.WatchHere, null));
                break;
            case RecordCard.Action.TryAgain:
                copy.Children.Add(CardButton(Ui.Glyph.Retry, card.ButtonLabel ?? "Try Again", tryAgain));
                break;
            case RecordCard.Action.Connect when card.ConnectService is { } service:
                copy.Children.Add(CardButton(null, card.ButtonLabel ?? "Connect", () => model.Connect(service, ConnectOrigin.WhenNeeded)));
                break;
        }
        // A second, quiet action under the one above: the same recording in the
        // browser (PRD 6.3).
        if (card.Button == RecordCard.Action.Watch)
        {
            var alsoWeb = CardButton(Ui.Glyph.Globe, StreamPlayback.WatchInBrowser, () => model.WatchInBrowser(card.RecordingId));
            // Clearing the style drops the prominent look from the second action.
            alsoWeb.Style = null;
            // The negative top margin pulls it 6 closer, halving the column's 12 spacing so it
            // reads as part of the button above.
            alsoWeb.Margin = new Thickness(0, -6, 0, 0);
            copy.Children.Add(alsoWeb);
        }
        return new Border
        {
            Child = copy,
            Background = Palette.Brush(0xFFFFFF, 0x0D),
            BorderBrush = Palette.Brush(0xFFFFFF, 0x14),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
        };
    }

    // A full-width card button with an optional glyph; without a click it shows disabled.
    private static Button CardButton(string glyph, string title, Action click)
    {
        // A null click still gets a no-op handler, and the button is shown disabled and not
        // prominent.
        var button = Ui.Button(title, click ?? delegate { }, prominent: click is not null);
        // The content is replaced by a glyph row, so the automation name is set from the title
        // below rather than taken from the content.
        button.Content = Ui.Row(8, glyph is null ? null : Ui.Icon(glyph, Margin), new TextBlock { Text = title });
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.IsEnabled = click is not null;
        AutomationProperties.SetName(button, title);
        return button;
    }

    private static Grid Bar(double fraction, double height = 4)
    {
        // Clamped so a fraction outside 0 to 1 cannot produce a negative star width.
        var clamped = Math.Clamp(fraction, 0, 1);
        var bar = new Grid { Height = height, CornerRadius = new CornerRadius(2), Background = Palette.Brush(0xFFFFFF, 0x1F) };
        // Both star weights keep a 0.001 floor so neither column is zero-width at the ends. At
        // 0.25 the filled column is 0.25* and the rest is 0.75*.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(clamped, 0.001), GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - clamped, 0.001), GridUnitType.Star) });
        // The fill sits in column 0 by default, so its width tracks the fraction.
        bar.Children.Add(new Border { Background = new SolidColorBrush(Palette.Live), CornerRadius = new CornerRadius(2) });
        return bar;
    }

    // An episode's status slot once it has a recording: retry, watch, a live
    // dot, or connect (PRD 6.5, mockup frame 19).
    private UIElement EpisodeStatus(ShowPage show, ShowPage.EpisodeRow e, RecordCard status) => status.State switch
    {
        RecordCard.Kind.Failed => Ui.Row(8, Ui.Caption(status.Short, Palette.Warning), Ui.Button("Try Again", () => model.RecordEpisode(e.Id), false, true)),
        RecordCard.Kind.Ready => WatchSplit(new WatchRequest(status.RecordingId, show.Name + " · " + e.Title, show.Service, status.ExpectedSeconds)),
        RecordCard.Kind.Waiting or RecordCard.Kind.Recording when status.Button != RecordCard.Action.Connect => Ui.Row(6, Ui.Dot(Palette.Live), Ui.Caption(status.Short)),
        _ when status.Button == RecordCard.Action.Connect && status.ConnectService is { } service
            => Ui.Button(status.Short, () => model.Connect(service, ConnectOrigin.WhenNeeded), false, true),
        _ => Ui.Caption(status.Short),
    };

    /// The split button: watching here on the main half, the browser in the
    /// menu (PRD 6.3, 9 rows 2 and 3).
    private SplitButton WatchSplit(WatchRequest watch)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem(StreamPlayback.WatchHere, Ui.Glyph.Laptop, () => model.WatchHere(watch)));
        menu.Items.Add(MenuItem(StreamPlayback.WatchInBrowser, Ui.Glyph.Globe, () => model.WatchInBrowser(watch.RecordingId)));
        var split = new SplitButton { Content = "Watch", Flyout = menu, MinHeight = 28, Height = 28, Padding = new Thickness(Margin, 3, 8, 4) };
        // The main half always watches here. The browser option is reached only through the menu.
        split.Click += (_, _) => model.WatchHere(watch);
        AutomationProperties.SetName(split, StreamPlayback.WatchHere);
        return split;
    }

    private static Button EpisodeButton(string title, Action click)
    {
        var button = Ui.Button(title, click, prominent: false);
        button.MinHeight = 28;
        button.Height = 28;
        button.Padding = new Thickness(Margin, 3, Margin, 4);
        return button;
    }

    private static Button Disabled(string title)
    {
        var button = Ui.Button(title, delegate { }, prominent: false);
        button.IsEnabled = false;
        return button;
    }

    /// The back button and the poster sit beside the text blocks and top-align
    /// with them rather than stacking under the back button (mockup frames 3, 8, 9).
    private UIElement TitleHeader(string name, string poster, ServiceId service, string facts, UIElement actions)
    {
        var back = Ui.IconButton(Ui.Glyph.ChevronBack, "Back", model.Back, Margin);
        back.Width = back.Height = 28;
        back.VerticalAlignment = VerticalAlignment.Top;
        var text = Ui.Column(8,
            Ui.Text(name, 20, weight: FontWeights.SemiBold, wrap: true, maxLines: 2),
            Ui.Row(8, LogoTiles.Tile(service), Ui.Caption(facts)),
            actions);
        text.VerticalAlignment = VerticalAlignment.Top;
        var row = Ui.Line(back,
            Ui.Row(Margin, Ui.Picture(poster, 72, 108, 4, name), text),
            null,
            Margin);
        row.Margin = new Thickness(8, Margin, 8, 0);
        return row;
    }

    private void AddOverview(string overview)
    {
        if (!string.IsNullOrEmpty(overview))
        {
            var copy = Ui.Text(overview, 14, Palette.Secondary, wrap: true, maxLines: 4);
            copy.Margin = new Thickness(8, Margin, 8, 0);
            body.Children.Add(copy);
        }

        var link = Ui.Link("Open on the Web", model.OpenOnWeb, 14);
        link.Margin = new Thickness(8, Margin, 8, 0);
        body.Children.Add(link);
    }

    // The footer is the launcher's Open the Web door on the left and its utility
    // glyphs on the right (PRD 6.3, backed by mockup frame 19), on a band of its
    // own.
    private Grid Footer()
    {
        var library = new HyperlinkButton { Content = Ui.Row(8, Ui.AppIcon(20), Ui.Caption("Open Library on the Web")), Padding = new Thickness(0) };
        library.Click += (_, _) => model.Open(model.Config.LibraryUrl);
        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem("Account", Ui.Glyph.Person, model.OpenAccount));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(MenuItem("Quit Broadcast", Ui.Glyph.Power, shell.Quit));
        var more = Ui.IconButton(Ui.Glyph.More, "More", delegate { }, 16);
        more.Flyout = menu;
        var links = Ui.Row(2,
            Ui.IconButton(Ui.Glyph.Add, "Add a Service", shell.ShowServices, 16),
            Ui.IconButton(Ui.Glyph.Info, "How It Works", shell.ShowHowItWorks, 16),
            Ui.IconButton(Ui.Glyph.Settings, "Settings", () => shell.ShowSettings(SettingsWindow.Section.General), 16),
            more);
        var footer = Ui.Line(null, library, links, Margin);
        footer.Background = new SolidColorBrush(Palette.FooterFill);   // the footer's own band
        footer.BorderBrush = new SolidColorBrush(Palette.FooterLine);
        footer.BorderThickness = new Thickness(0, 1, 0, 0);
        footer.Padding = new Thickness(16, 0, 8, 0);
        return footer;
    }

    // A menu row: glyph and label.
    public static MenuFlyoutItem MenuItem(string text, string glyph, Action click)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => click();
        return item;
    }
}
