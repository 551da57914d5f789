/*
 * Builds a settings window where a left menu picks one of three sections and Render rebuilds that
 * section's controls into a scrolling page. The chosen section lives in a field. Menu selection,
 * Show and model changes (through WindowTools.RedrawOnChange) all lead to Render, which throws
 * away the previous column and builds a fresh one from the model's current values. Switches write
 * straight back to the model through callbacks. Disconnecting a service and signing out go through
 * a confirmation dialog before the model's async call. The service list view is created once and
 * reused across renders.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Broadcast.Core;

namespace Broadcast.App.Views;

// Everything you can change lives here: a list of kinds down one side, one kind's
// choices beside it.

internal sealed class SettingsWindow : AppWindowBase
{
    /// <summary>
    /// Besides tagging menu items, the member names become page headings through ToString in
    /// Render, so renaming a member changes the title shown.
    /// </summary>
    public enum Section { General, Services, Account }

    readonly AppModel model;
    readonly NavigationView nav;
    readonly ScrollViewer page;
    /// <summary>
    /// Created the first time the Services page renders and kept afterwards, so the same instance
    /// is added to each fresh column.
    /// </summary>
    ServiceListView? serviceList;
    /// <summary>
    /// Starts as General, the enum's default, until the menu or Show changes it.
    /// </summary>
    Section section;

    public SettingsWindow(AppModel model) : base(820, 560, resizable: true)
    {
        this.model = model;

        // The menu at the left is the system's own; the content on the right sits
        // on the window's surface.

        page = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsSettingsVisible = false,
            IsPaneToggleButtonVisible = false,
            OpenPaneLength = 220,
            Content = page,
        };
        // `NavigationViewContentBackground` is the NavigationView's own
        // resource - without this the page behind it renders white.
        nav.Resources["NavigationViewContentBackground"] = new SolidColorBrush(Colors.Transparent);
        nav.Resources["NavigationViewContentGridBorderBrush"] = new SolidColorBrush(Colors.Transparent);

        // Each tuple becomes one menu item whose Tag carries its Section. The selection handler
        // and Show both find sections through that Tag, so each entry needs a distinct Section.
        foreach (var (item, title, glyph) in new (Section, string, string)[]
        {
            (Section.General, "General", Ui.Glyph.Settings),
            (Section.Services, "Services", Ui.Glyph.Services),
            (Section.Account, "Account", Ui.Glyph.Person),
        })
        {
            nav.MenuItems.Add(new NavigationViewItem
            {
                Content = title,
                Tag = item,
                Icon = new FontIcon { Glyph = glyph },
            });
        }

        nav.SelectionChanged += (_, e) =>
        {
            // A selection whose Tag isn't a Section leaves the current section and page as they
            // are.
            if (e.SelectedItem is NavigationViewItem { Tag: Section at })
            {
                section = at;
                Render();
            }
        };

        Content = Surface(nav);
        // Render runs again when the model changes, so the switches and facts on screen show its
        // latest values.
        WindowTools.RedrawOnChange(this, model, Render);
    }

    public void Show(Section at)
    {
        section = at;
        // First throws if no menu item is tagged with this Section. The cast assumes every Tag is
        // a Section.
        nav.SelectedItem = nav.MenuItems.OfType<NavigationViewItem>()
            .First(i => (Section)i.Tag! == at);
        // Called before Render, so whatever it updates on the model is in place when the page is
        // built.
        model.RecheckChrome();
        Render();
        Present();
    }

    void Render()
    {
        // A new column is built on every call, and assigning it to page.Content drops the old
        // controls. Only serviceList carries over between renders. The heading is the enum name,
        // so Section.Account reads "Account".
        var column = new StackPanel
        {
            Spacing = 4,
            Padding = new Thickness(8, 8, 32, 32),
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                Ui.Text(section.ToString(), 28, weight: FontWeights.SemiBold).With(t => t.Margin = new Thickness(0, 0, 0, 12)),
            },
        };
        // A section value not listed here leaves the page with only its heading.
        switch (section)
        {
            case Section.General: General(column); break;
            case Section.Services: Services(column); break;
            case Section.Account: Account(column); break;
        }
        page.Content = column;
    }

    // One choice per card - `Ui.Line` puts the title at one end and the
    // state with its switch at the other.

    static Border Toggle(string title, string? detail, bool on, Action<bool> set)
    {
        // The switch's own on/off content is cleared below, so this label is the visible state and
        // the Toggled handler keeps it in step.
        var state = Ui.Text(on ? "On" : "Off", 14);
        var toggle = new ToggleSwitch { IsOn = on, OnContent = null, OffContent = null, MinWidth = 0, Width = 40,
            Margin = new Thickness(0, -4, 0, -4) };
        // Gives the switch a name for assistive technology, since it shows no text of its own.
        AutomationProperties.SetName(toggle, title);
        // Attached after IsOn is set in the initializer, so building the card doesn't call set.
        // Only later changes do.
        toggle.Toggled += (_, _) =>
        {
            state.Text = toggle.IsOn ? "On" : "Off";
            set(toggle.IsOn);
        };
        return Ui.Card(Ui.Line(null,
            Ui.Column(0, Ui.Text(title, 14), detail is null ? null : Ui.Caption(detail)),
            Ui.Row(12, state, toggle)), new Thickness(16, 14, 16, 14));
    }

    // One detail: its name beside its value, in a card of its own.
    // Several sit in one card with a rule between them.

    static Border Fact(string title, UIElement value) => Ui.Card(
        Ui.Line(null, Ui.Text(title, 14), value, 12), new Thickness(16, 14, 16, 14));

    static Border Facts(params (string title, UIElement value)[] rows)
    {
        var panel = new StackPanel();
        // Every row but the last gets a one-pixel bottom border. With three rows, rows 0 and 1
        // draw a rule and row 2 doesn't, and a single row gets none.
        for (var i = 0; i < rows.Length; i++)
        {
            panel.Children.Add(new Border
            {
                Child = Ui.Line(null, Ui.Text(rows[i].title, 14), rows[i].value, 12),
                Padding = new Thickness(16, 14, 16, 14),
                BorderBrush = new SolidColorBrush(Palette.CardBorder),
                BorderThickness = new Thickness(0, 0, 0, i < rows.Length - 1 ? 1 : 0),
            });
        }
        // The card has no padding because each row pads itself.
        return Ui.Card(panel, new Thickness(0));
    }

    void General(StackPanel p)
    {
        // A failure from SetStartWithWindows is not shown on the switch. It appears as the
        // SettingsError caption added just below.
        p.Children.Add(Toggle("Start with Windows",
            "So recordings start even after a restart.", model.StartsWithWindows, model.SetStartWithWindows));
        if (model.SettingsError is { } settingsError)
            p.Children.Add(Ui.Caption(settingsError, Palette.Warning, wrap: true));
        p.Children.Add(Toggle("Keep PC Awake to Record", "Only while a recording runs.",
            model.KeepAwake, on => model.KeepAwake = on));
        p.Children.Add(Toggle("Wake PC from Sleep to Record",
            "When plugged in. It goes back to sleep after.",
            model.WakeToRecord, on => model.WakeToRecord = on));
        p.Children.Add(Toggle("Notify Me When a Recording Is Ready", null,
            model.NotifyWhenReady, on => model.NotifyWhenReady = on));
        p.Children.Add(Ui.Caption("Recordings wait while your PC is on Energy Saver, and uploads wait while you're on a metered connection.",
            Palette.Tertiary, wrap: true).With(t => t.Margin = new Thickness(2, 4, 2, 12)));

        // When Chrome is missing, the status row also gets a button that opens the download
        // address.
        UIElement chrome = model.ChromeIsInstalled
            ? Ui.Row(8, Ui.Dot(Palette.Ready), Ui.Text("Installed", color: Palette.Secondary))
            : Ui.Row(12,
                Ui.Row(8, Ui.Dot(Palette.Attention), Ui.Text("Not Installed", color: Palette.Secondary)),
                Ui.Button("Get Chrome", () => model.Open(AppConfig.ChromeDownloadUrl)));

        p.Children.Add(Facts(
            ("This PC", Ui.Text(Environment.MachineName, color: Palette.Secondary)),
            ("Google Chrome", chrome)));
    }

    void Services(StackPanel p)
    {
        (serviceList ??= new(model, ConfirmDisconnect)).AddTo(p);

        // The notice is added after the service list, so it sits under it.
        if (model.Notice is { } notice)
            p.Children.Add(Ui.Caption(notice, Palette.Warning, wrap: true));
    }

    void Account(StackPanel p)
    {
        if (model.Credential is not { } credential)
        {
            p.Children.Add(Ui.Text("This PC isn't signed in.", color: Palette.Secondary));
            return;
        }
        // Uses the email from Me when Me is present and falls back to the stored credential's
        // email when Me is null.
        p.Children.Add(Fact("Signed In As", Ui.Text(model.Me?.User.Email ?? credential.Email, color: Palette.Secondary)));
        p.Children.Add(Fact("Plan and Billing", Ui.Button("Manage on the Web", model.OpenAccount)));

        // A line under the title says why the button is off, rather than it
        // sitting there looking chosen.

        var button = Ui.Button("Sign Out", () => ConfirmSignOut());
        // When signing out isn't allowed, the button is disabled and the note switches to
        // SignOutWhileRecording.
        button.IsEnabled = model.CanSignOut;
        var note = model.CanSignOut
            ? "It stops recording here, and its service sign-ins are deleted."
            : AppModel.SignOutWhileRecording;
        p.Children.Add(Ui.Card(
            Ui.Line(null, Ui.Column(0, Ui.Text("Sign Out of This PC"), Ui.Caption(note, wrap: true)), button), null));
        // The error is shown only while signing out is allowed, so it never sits beside the
        // disabled-button note.
        if (model.SignOutError is { } error && model.CanSignOut)
            p.Children.Add(Ui.Caption(error, Palette.Warning, wrap: true));
    }

    /// <summary>
    /// A service for which DisconnectsHere is false is disconnected at once with no dialog.
    /// Otherwise only the Disconnect button in the dialog goes ahead.
    /// </summary>
    async Task ConfirmDisconnect(ServiceId service)
    {
        if (!model.DisconnectsHere(service))
        {
            await model.Disconnect(service);
            return;
        }
        // The dialog needs the window content's XamlRoot to show. Cancel is the default button, so
        // Enter dismisses it without disconnecting.
        if (await new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = DisconnectWords.Title(service),
            Content = DisconnectWords.Body(service),
            PrimaryButtonText = "Disconnect",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ElementTheme.Dark,
        }.ShowAsync() == ContentDialogResult.Primary)
        {
            await model.Disconnect(service);
        }
    }


    async Task ConfirmSignOut()
    {
        // Same pattern as ConfirmDisconnect. Cancel is the default button and only the primary
        // result signs out.
        if (await new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Sign Out of This PC?",
            Content = "Broadcast stops recording on this PC, and your service sign-ins here are deleted. Your library stays.",
            PrimaryButtonText = "Sign Out",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ElementTheme.Dark,
        }.ShowAsync() == ContentDialogResult.Primary)
        {
            // Awaited inside the dialog's continuation, so a failure surfaces from this task
            // rather than from the dialog.
            await model.SignOut();
        }
    }
}
