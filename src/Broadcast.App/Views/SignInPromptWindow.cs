/*
 * Drives a small always-on-top window through connecting a service: a sign-in prompt with a
 * confirm button, then a profile step that asks which profile to record from, then a checklist
 * confirming the setup. Update runs on each AppModel Changed event and reads model.ConnectFlow and
 * model.Connecting. From them it draws the profile step, draws the prompt, or hides the window
 * when neither is set. Buttons and profile choices call back into the model, and closing the
 * window routes through Hidden, so the window's visibility follows the model's connection state.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Broadcast.Core;

namespace Broadcast.App.Views;


internal sealed class SignInPromptWindow : AppWindowBase
{
    private readonly AppModel model;

    /// <summary>
    /// The fixed 440 width matches the width later passed to WindowTools.BottomRight when the
    /// prompt is first placed.
    /// </summary>
    public SignInPromptWindow(AppModel model) : base(440, 220, resizable: false)
    {
        this.model = model;

        // This only applies when the presenter is overlapped. With minimizing turned off, the
        // user's way out is closing the window, which reaches Hidden.
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.IsAlwaysOnTop = true;
            overlapped.IsMinimizable = false;
        }
        // Nothing is drawn until the model first raises Changed.
        model.Changed += Update;
    }

    /// <summary>
    /// Connecting is checked first, so if both states are set, the sign-in is cancelled rather than
    /// finished.
    /// </summary>
    protected override void Hidden()
    {
        // Closing the prompt cancels the sign-in; closing the profile step
        // finishes the connection.
        if (model.Connecting is not null) model.CancelConnect();
        else if (model.ConnectFlow is not null) model.FinishConnect();
    }

    /// <summary>
    /// The flow last drawn by ShowFlow. It is reset to null whenever no flow is active, so the next
    /// flow counts as first and is presented.
    /// </summary>
    private ConnectFlow? drawnFlow;

    /// <summary>The window's width during the profile step.</summary>
    private const double FlowWidth = 480;

    private void Update()
    {
        if (model.ConnectFlow is { } flow)
        {
            // The profile step shares this window with the sign-in prompt: once
            // the confirmation starts it, the prompt hands over here. Redraw only
            // when the flow changes, so the list keeps its place.
            if (flow == drawnFlow && AppWindow.IsVisible) return;
            // This is true when the window moves over from the sign-in prompt or from nothing,
            // which makes ShowFlow present the window.
            var first = drawnFlow is null;
            drawnFlow = flow;
            ShowFlow(flow, first);
            return;
        }
        drawnFlow = null;
        // With no flow and no pending sign-in there is nothing to show.
        if (model.Connecting is not { } service)
        {
            if (AppWindow.IsVisible) AppWindow.Hide();
            return;
        }
        var panel = new StackPanel { Spacing = 8, Padding = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Line(
            LogoTiles.Tile(service),
            Ui.Text(SignInWords.Title(service), 14, weight: FontWeights.SemiBold)));
        // The spinner shows only while signing in or finishing. A null step gets the SigningIn
        // wording but the warning icon, because null matches neither pattern.
        panel.Children.Add(Ui.Line(
            model.SignInStep is SignInStep.SigningIn or SignInStep.Finishing
                ? Ui.Spinner() : Ui.Icon(Ui.Glyph.Warning, 14, Palette.Warning),
            Ui.Text(SignInWords.Detail(service, model.SignInStep ?? SignInStep.SigningIn),
                    14, Palette.Secondary),
            spacing: 8));
        var confirm = Ui.Button(
            model.SignInStep == SignInStep.Checking ? "Checking…" : "I'm Signed In",
            model.ConfirmSignIn, prominent: true);
        // The button is disabled during Checking and Finishing, so a confirmation in progress
        // can't be started again.
        confirm.IsEnabled = model.SignInStep is SignInStep.SigningIn or SignInStep.NotSignedInYet;
        var actions = Ui.Row(8, confirm, Ui.Button("Cancel", model.CancelConnect));
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(actions);

        Content = Surface(panel);
        // Placement and showing happen only when the window is hidden. Later redraws swap the
        // content in place without moving the window or taking focus.
        if (!AppWindow.IsVisible)
        {
            WindowTools.BottomRight(this, 440, panel);
            AppWindow.Show(activateWindow: false);
        }
    }

    /// <summary>The profile step — either asking which profile to record from, or
    /// confirming it has been set up.</summary>
    private void ShowFlow(ConnectFlow flow, bool first)
    {
        var panel = new StackPanel { Spacing = 0, Padding = new Thickness(32, 24, 32, 20) };

        var tile = LogoTiles.Tile(flow.Service);
        tile.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(tile);

        Footer footer;
        // ChooseProfile draws the picker. Any other stage draws the completion checklist.
        if (flow.Stage == ConnectStage.ChooseProfile)
        {
            panel.Children.Add(Centered(Ui.Text(
                ConnectWords.ChooseTitle,
                20, weight: FontWeights.SemiBold), 12));
            panel.Children.Add(Centered(Ui.Text(
                ConnectWords.ChooseLine(flow.Service), 14, Palette.Secondary), 6));

            var list = new StackPanel { Spacing = 2 };
            foreach (var profile in flow.Profiles)
            {
                // A profile's label, with a note when it is PIN locked or
                // limited to kids' titles.
                var label = Ui.Column(0,
                    Ui.Text(profile.Name, 14, null, null, false));
                if (profile.Locked)
                    label.Children.Add(Ui.Caption(ConnectWords.LockedLine, Palette.Tertiary));
                else if (profile.Kids)
                    label.Children.Add(Ui.Caption(ConnectWords.KidsLine, Palette.Tertiary));

                // Each handler selects the profile it was built for.
                var name = profile.Name;
                var choice = new RadioButton
                {
                    GroupName = "profile",
                    Content = label,
                    IsChecked = flow.Chosen == profile.Name,
                    IsEnabled = !profile.Locked && !flow.Saving,
                    Opacity = profile.Locked ? 0.45 : 1,
                };
                choice.Checked += (_, _) => model.SelectProfile(name);
                list.Children.Add(choice);
            }
            var listCard = Ui.Card(list);
            listCard.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(listCard);

            if (flow.Error is { } failure)
            {
                var line = Ui.Text(failure, 14, Palette.Warning);
                line.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(line);
            }
            // With nothing chosen, the label gets an empty name, but the button stays disabled
            // until a profile is chosen and no save is running.
            var record = Ui.Button(ConnectWords.RecordFrom(flow.Chosen ?? ""),
                () => model.RecordFromChosen(), prominent: true);
            record.IsEnabled = flow.Chosen is not null && !flow.Saving;
            // The spinner sits beside the button only while the choice is being saved.
            footer = new Footer(flow.Saving ? Ui.Spinner() : null, record);
        }
        else
        {
            panel.Children.Add(Centered(Ui.Text(
                ConnectWords.ConnectedTitle(flow.Service), 20, weight: FontWeights.SemiBold), 12));
            if (ConnectWords.SharedLine(flow.Service) is { } shared)
                panel.Children.Add(Centered(Ui.Text(shared, 14, Palette.Secondary), 6));

            // The profile line appears only when a profile was chosen from a non-empty list. Only
            // the final Ready line is drawn as done.
            var items = Ui.Column(10, Step(ConnectWords.AccountConfirmed, done: false));
            if (flow.Chosen is { } chosen && flow.Profiles.Count > 0)
                items.Children.Add(Step(ConnectWords.ProfileChosen(chosen), done: false));
            items.Children.Add(Step(ConnectWords.Ready(flow.Service), done: true));
            var checklist = Ui.Card(items);
            checklist.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(checklist);
            footer = new Footer(null, Ui.Button("Continue", model.FinishConnect, prominent: true));
        }

        var bar = FooterBar(footer.Leading, footer.Button);
        Content = Surface(WithFooter(panel, bar));
        FitHeight(FlowWidth, panel, bar, 720);
        // Present runs for the first flow drawing or when the window was hidden; otherwise the new
        // content replaces the old in the visible window.
        if (first || !AppWindow.IsVisible) Present();
    }

    private static TextBlock Centered(TextBlock t, double top)
    {
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.Margin = new Thickness(0, top, 0, 0);
        return t;
    }

    /// <summary>
    /// A done step gets the Ready colour and semibold text; other steps get the tertiary colour.
    /// </summary>
    private static UIElement Step(string text, bool done) => Ui.Row(10,
        Ui.Icon(Ui.Glyph.Completed, 16, done ? Palette.Ready : Palette.Tertiary),
        Ui.Text(text, 14, null, done ? FontWeights.SemiBold : null, false));

    /// <summary>
    /// Pairs an optional element shown beside the footer button, such as a spinner, with that
    /// button for FooterBar.
    /// </summary>
    private sealed record Footer(UIElement? Leading, Button Button);
}
