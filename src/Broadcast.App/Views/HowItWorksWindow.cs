/*
 * Builds a fixed-width help window from code alone, stacking every section into one vertical
 * panel: a header, four feature rows, three tray-state cards, a two-column do/don't list and a
 * footer. The constructor fills the panel from top to bottom. Three static helpers supply the
 * pieces it repeats: TrayMark draws each tray icon, Rule draws the dividers and Rules builds each
 * list. The panel and footer are combined and set as Content before FitHeight is called with them
 * both.
 */
using Broadcast.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Broadcast.App.Views;

/// <summary>
/// Explains how the app works: what each feature does, what each tray state
/// means, what to leave alone, and how to get help.
/// </summary>
sealed class HowItWorksWindow : AppWindowBase
{
    /// <summary>
    /// The footer's email link opens this URI through Launcher.LaunchUriAsync, so whichever app the
    /// system has registered for the scheme handles it.
    /// </summary>
    const string Help = "mailto:hello@company.example";

    public HowItWorksWindow(AppModel model)
        : base(width: 720, height: 900, resizable: false)
    {
        // Spacing is 0, so each section sets its own gaps through margins: the title takes 18
        // above and 6 below, and the subtitle takes 24 below.
        var view = new StackPanel { Spacing = 0, Padding = new Thickness(56, 16, 56, 28) };

        // The app icon above the title confirms what this window belongs to.
        var icon = Ui.AppIcon(64);
        icon.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        view.Children.Add(icon);

        var title = Ui.Text("How Broadcast Works", 28, weight: FontWeights.SemiBold);
        title.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 18, 0, 6);
        view.Children.Add(title);

        var subtitle = Ui.Text("Your PC records your services in the background, and every recording lands in your library.", 14,
            Palette.Secondary, null, true);
        subtitle.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        subtitle.TextAlignment = TextAlignment.Center;
        subtitle.Margin = new Thickness(0, 0, 0, 24);
        view.Children.Add(subtitle);

        var steps = Ui.Column(spacing: 16);
        // Each tuple holds a glyph, a heading and a detail line, and the loop builds one row per
        // tuple.
        foreach (var (glyph, heading, detail) in new[]
        {
            (Ui.Glyph.Record, "Record from anywhere", "Pick something on your iPhone, the web or here. Your PC records it."),
            ("\uE714", "Watch on any screen", "Recordings land in your library on iPhone, the web and this PC."),
            ("\uE72E", "Your sign-ins stay on this PC", "Sign in to each service once, here. Broadcast never sees your passwords."),
            ("\uEA8F", "It keeps you posted", "A notification when something's ready, or when a service signs you out."),
        })
        {
            // The fixed 24-wide grid makes every row's text start at the same x whatever the
            // glyph's width, and the 2 of top padding lowers the icon to sit beside the heading's
            // first line.
            var mark = new Grid { Width = 24, Padding = new Thickness(0, 2, 0, 0) };
            mark.Children.Add(Ui.Icon(glyph, 20, Palette.Link));
            mark.VerticalAlignment = VerticalAlignment.Top;
            ((FrameworkElement)mark.Children[0]).HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

            steps.Children.Add(Ui.Line(mark, Ui.Column(spacing: 0,
                Ui.Text(heading, 14, weight: FontWeights.SemiBold),
                Ui.Text(detail, 14, Palette.Secondary, null, true)), spacing: 16));
        }
        view.Children.Add(steps);
        view.Children.Add(Rule());

        view.Children.Add(Ui.Text("The Tray Icon", 14, weight: FontWeights.SemiBold));
        view.Children.Add(Ui.Text("It sits by the clock. Click it to search, see what's up next and connect services.", 14, Palette.Secondary, null, true));

        // One for each of the three icon states, in the same order as the tray.
        var states = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var (label, caption, accent) in new[]
        {
            ("Ready", "Waiting to record", (Windows.UI.Color?)null),
            ("Recording", "Keep your PC on", null),
            ("Needs you", "Reconnect a service", Palette.Attention),
        })
        {
            // The column is added before the card is built, so ColumnDefinitions.Count - 1 is the
            // new column's index: 0, 1 and 2 for the three tuples. That index serves as both the
            // TrayMark state and the grid column.
            states.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var column = Ui.Card(Ui.Line(TrayMark(states.ColumnDefinitions.Count - 1),
                Ui.Column(spacing: 0, Ui.Text(label, 14), Ui.Caption(caption, Palette.Tertiary)), spacing: 12),
                padding: new Thickness(12));
            Grid.SetColumn(column, states.ColumnDefinitions.Count - 1);
            states.Children.Add(column);
        }
        view.Children.Add(states);
        view.Children.Add(Rule());

        // The two equal star columns, 32 apart, hold the Do list and the Don't list side by side.
        var rules = new Grid { ColumnSpacing = 32 };
        rules.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rules.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dos = Rules("Do", Palette.Ready, Ui.Glyph.Completed,
            ("Leave your PC on and plugged in.", "Recordings wait while it sleeps."),
            ("Use your PC as usual.", "Recording is silent and hidden."),
            ("Keep Google Chrome installed.", "Broadcast records with it."));
        var donts = Rules("Don't", Palette.Hex(0xFF99A4), "\uEB90",
            ("Shut down or restart while it records.", "Live TV misses what airs."),
            ("Quit mid-recording.", "It stops, and tries again next time."),
            ("Record on Energy Saver.", "Recording waits until it's off."));
        // Only the Don't list needs a column set, because the Do list stays in the default column
        // 0.
        Grid.SetColumn(donts, 1);
        rules.Children.Add(dos);
        rules.Children.Add(donts);
        view.Children.Add(rules);

        // Done hides the window through AppWindow instead of closing it.
        var done = Ui.Button("Done", () => AppWindow.Hide(), prominent: true);
        done.MinWidth = 120;
        // The button opens the address stored in model.Config.WebUrl through model.Open.
        var website = Ui.Button("Open Website", () => model.Open(model.Config.WebUrl));
        website.MinWidth = 120;
        var footer = FooterBar(Ui.Row(6,
            Ui.Text("Questions?", 14, Palette.Secondary),
            Ui.Link("Email us", () => Launcher.LaunchUriAsync(new Uri(Help)), 14)),
            done, website);

        // FitHeight comes last and receives the view and footer together with 720 and a max of
        // 960, and the view is passed after it has become part of Content.
        Content = Surface(WithFooter(view, footer));
        FitHeight(720, view, footer, max: 960);
    }

    /// <summary>The three tray icon states: plain, recording and stalled, in the same order as the tray.</summary>
    static Canvas TrayMark(int state)
    {
        // Every mark is drawn on this fixed 20 by 20 canvas, so the path data and the dot
        // positions share one coordinate space.
        var canvas = new Canvas { Width = 20, Height = 20 };
        // The local functions capture the canvas. Shape parses path markup into a Geometry with
        // XamlBindingHelper.ConvertValue and fills it with Palette.Primary.
        void Shape(string data) => canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data), Fill = new SolidColorBrush(Palette.Primary) });
        // Dot takes a centre and a radius and converts them to a top-left position. For example,
        // centre (16, 16) with r 3 gives a 6 by 6 ellipse at left 13, top 13.
        void Dot(double cx, double cy, double r, Windows.UI.Color color)
        {
            var circle = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = new SolidColorBrush(color) };
            Canvas.SetLeft(circle, cx - r);
            Canvas.SetTop(circle, cy - r);
            canvas.Children.Add(circle);
        }

        // Only 0 and 1 have their own cases. Every other value, 2 included, takes the default
        // case, which adds a second dot in Palette.Attention.
        switch (state)
        {
            case 0:
                Shape("F0 M6 2h8a4 4 0 0 1 4 4v8a4 4 0 0 1-4 4H6a4 4 0 0 1-4-4V6a4 4 0 0 1 4-4m.25 1.5h7.5a2.75 2.75 0 0 1 2.75 2.75v7.5a2.75 2.75 0 0 1-2.75 2.75h-7.5a2.75 2.75 0 0 1-2.75-2.75v-7.5A2.75 2.75 0 0 1 6.25 3.5");
                Dot(10.5, 5.5, 2.5, Palette.Primary);
                break;
            case 1:
                Shape("F0 M6 2h8a4 4 0 0 1 4 4v8a4 4 0 0 1-4 4H6a4 4 0 0 1-4-4V6a4 4 0 0 1 4-4M10.5 3a2.5 2.5 0 1 0 0 5 2.5 2.5 0 0 0 0-5");
                break;
            default:
                Shape("F0 M6 2h8a4 4 0 0 1 4 4v5.2a5 5 0 0 0-1.5-.18V6.25a2.75 2.75 0 0 0-2.75-2.75h-7.5A2.75 2.75 0 0 0 3.5 6.25v7.5a2.75 2.75 0 0 0 2.75 2.75h4.77q.06.8.38 1.5H6a4 4 0 0 1-4-4V6a4 4 0 0 1 4-4");
                Dot(10.5, 5.5, 2.5, Palette.Primary);
                Dot(16, 16, 3, Palette.Attention);
                break;
        }

        return canvas;
    }

    /// <summary>
    /// The divider is a 1-high Border with 24 of space above it and 20 below.
    /// </summary>
    static Border Rule() => new Border
    {
        Height = 1,
        Background = new SolidColorBrush(Palette.Hex(0xFFFFFF, 20)),
        Margin = new Thickness(0, 24, 0, 20),
    };

    /// <summary>
    /// The header row draws the icon and the title in the same colour. Each tuple then becomes one
    /// wrapping TextBlock, and an empty lines array leaves only the header.
    /// </summary>
    static StackPanel Rules(string title, global::Windows.UI.Color color, string glyph, params (string Item, string Detail)[] lines)
    {
        var view = Ui.Column(spacing: 12, Ui.Row(8, Ui.Icon(glyph, 14, color),
            Ui.Text(title, 14, color, weight: FontWeights.SemiBold)));

        foreach (var (item, detail) in lines)
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 20 };
            // The two Runs share one TextBlock, so the item and the detail wrap together as a
            // single paragraph. The trailing space keeps the two Runs apart, because Runs join
            // with no gap.
            line.Inlines.Add(new Run { Text = item + " ", FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Palette.Primary) });
            line.Inlines.Add(new Run { Text = detail, Foreground = new SolidColorBrush(Palette.Secondary) });
            view.Children.Add(line);
        }

        return view;
    }
}
