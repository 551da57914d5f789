/*
 * Runs the first-run sign-in flow for an AppModel inside one borderless window. The email and code
 * boxes are built once, write each keystroke into the model, and are re-added to a freshly built
 * card on every Render. Model changes reach Render through WindowTools.RedrawOnChange. The window
 * is resized and centered only when the step changes. ConnectCard is static and builds one service
 * row from a ServiceRow and the model's busy state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Broadcast.App.Platform;
using Broadcast.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Broadcast.App.Views;

/// The first-run window: a centered card. Email, code, and the list of what
/// you can connect.
///
/// Every step shares this window. Rendering swaps the card's content and
/// resizes around it.
internal sealed class WelcomeWindow : AppWindowBase
{
    private readonly AppModel model;
    private readonly Grid surface;
    /// <summary>
    /// Built once and re-added on every render, so typed text stays in the same control across
    /// redraws.
    /// </summary>
    private readonly TextBox email;
    private readonly TextBox code;
    /// <summary>
    /// The step last rendered. It is null before the first Render, so the first render always
    /// counts as a new step and sizes the window.
    /// </summary>
    private OnboardingStep? shown;

    public WelcomeWindow(AppModel model) : base(width: WelcomeWidth, height: 480, resizable: false)
    {
        this.model = model;
        email = new TextBox
        {
            PlaceholderText = "you@example.com",
            // Touch keyboards give you @ up front instead of behind the
            // symbol key.
            InputScope = Scope(InputScopeNameValue.EmailSmtpAddress),
            FontSize = 14,
            MinHeight = 32,
        };
        // Each keystroke goes straight to the model. Any redraw this causes finds the box already
        // equal to model.Email and leaves its text alone.
        email.TextChanged += (_, _) => model.Email = email.Text;
        email.KeyDown += (_, e) =>
        {
            // The send task is discarded. Handled stops Enter from being processed any further.
            if (e.Key == Windows.System.VirtualKey.Enter) { _ = model.SendCode(); e.Handled = true; }
        };
        code = new TextBox
        {
            PlaceholderText = "123456",
            // A numeric PIN scope brings up the digit pad on touch keyboards.
            InputScope = Scope(InputScopeNameValue.NumericPin),
            FontSize = 20,
            MinHeight = 40,
            MaxLength = 7, // six digits, one space
            TextAlignment = TextAlignment.Center,
            CharacterSpacing = 200,
        };
        AutomationProperties.SetName(code, "6-digit code");
        code.TextChanged += (_, _) =>
        {
            model.Code = code.Text;
            // Typing the sixth digit signs in without pressing Sign In.
            if (LoginWords.NormalizeCode(code.Text) != null && !model.Sending) model.VerifyCode();
        };
        code.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) { _ = model.VerifyCode(); e.Handled = true; }
        };
        surface = Surface(new Border());
        Content = surface;
        // Later model changes redraw through this hook; the direct call fills the card now.
        WindowTools.RedrawOnChange(this, model, Render);
        Render();
    }

    /// <summary>
    /// RedrawOnChange skips changes while the window is hidden, so the card may be out of date by
    /// the time it shows again.
    /// </summary>
    protected override void Showing() => Render();

    private static InputScope Scope(InputScopeNameValue name) => new()
    {
        Names = { new InputScopeName(name) },
    };

    protected override void Hidden()
    {
        // Hiding the window after sign-in, while onboarding is still open, finishes onboarding.
        // Hiding it before sign-in leaves onboarding open.
        if (model.SignedIn && model.Onboarding) model.FinishOnboarding();
    }

    /// Show the current step. The first time a step shows, the window is
    /// sized to it and centered.
    private void Render()
    {
        // The reused email and code boxes sit directly in the old step's panel. A XAML element can
        // have only one parent, so they must be detached before the new panel adds them again.
        foreach (var old in surface.Children.OfType<Panel>()) old.Children.Clear();
        surface.Children.Clear();
        // Any step other than Email or Code renders the services list.
        UIElement step = model.Step switch
        {
            OnboardingStep.Email => EmailStep(),
            OnboardingStep.Code => CodeStep(),
            _ => ServicesStep(),
        };
        surface.Children.Add(step);
        // Redraws within the same step keep the current size, so a window the user has moved is
        // not pulled back to the center.
        var first = shown != model.Step;
        shown = model.Step;
        if (!first) return;
        if (model.Step == OnboardingStep.Services)
        {
            // Tall, and fixed at the settings size: the grid scrolls.
            WindowTools.Center(this, width: 600, height: 704);
            return;
        }
        // Measuring at the fixed width with unbounded height gives the card's natural height. For
        // example, a desired height of 420 gives a 452-unit window, which is 678 physical pixels
        // at 150% scale.
        step.Measure(new Windows.Foundation.Size(WelcomeWidth, double.PositiveInfinity));
        WindowTools.Center(this, WelcomeWidth, step.DesiredSize.Height + 32);
    }

    /// <summary>
    /// Used both for the base window width and as the measuring width in Render.
    /// </summary>
    private const double WelcomeWidth = 560;

    /// <summary>
    /// A 400-wide column centered inside the 560-wide window.
    /// </summary>
    private static StackPanel Centered(double width = 400) => new()
    {
        Width = width,
        Spacing = 0,
        HorizontalAlignment = HorizontalAlignment.Center,
        Padding = new Thickness(0, 36, 0, 40),
    };

    /// <summary>
    /// Icon, heading and subtitle stacked and centered. The after value sets the gap below the
    /// block.
    /// </summary>
    private static UIElement StepTitle(string title, string subtitle, double after = 28)
    {
        var icon = Ui.AppIcon(72);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 14);
        var heading = Ui.Text(title, 28, weight: Microsoft.UI.Text.FontWeights.SemiBold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        var below = Ui.Text(subtitle, 14, Palette.Secondary, null, true);
        below.HorizontalAlignment = HorizontalAlignment.Center;
        below.TextAlignment = TextAlignment.Center;
        var panel = Ui.Column(6, icon, heading, below);
        panel.Margin = new Thickness(0, 0, 0, after);
        return panel;
    }

    private UIElement Error()
    {
        // Returns an empty Border rather than null, so callers can add the result unconditionally.
        if (model.SignInError is not { } reason) return new Border();
        var caption = Ui.Caption(reason, Palette.Warning, true);
        caption.Margin = new Thickness(0, 8, 0, 0);
        return caption;
    }

    private UIElement EmailStep()
    {
        var panel = Centered();
        panel.Children.Add(StepTitle("Welcome to Broadcast", "Sign in to start recording on this PC."));
        // Only set the text when it differs, so a redraw while typing does
        // not move the cursor.
        if (email.Text != model.Email) email.Text = model.Email;
        panel.Children.Add(Ui.Text("Email", 14));
        email.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(email);
        panel.Children.Add(Error());
        // The label and the enabled state both follow model.Sending. This keeps a second send from
        // being started while one is in flight.
        var send = Ui.Button(model.Sending ? "Sending…" : "Continue", () => model.SendCode(), prominent: true);
        send.HorizontalAlignment = HorizontalAlignment.Stretch;
        send.IsEnabled = !model.Sending;
        send.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(send);
        var hint = Ui.Caption("We'll email you a 6-digit code. No password needed.", Palette.Tertiary);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(hint);
        panel.Children.Add(CreateAccount());
        // Focus goes through the window's DispatcherQueue rather than being set directly, because
        // this panel is not yet in the window until Render adds it. This runs on every redraw of
        // this step.
        UiThread.Run(DispatcherQueue, () => email.Focus(FocusState.Programmatic));
        return panel;
    }

    /// Sends new users to the sign-up page.
    private UIElement CreateAccount()
    {
        var row = Ui.Row(6,
            Ui.Text("New to Broadcast?", 14, color: Palette.Secondary),
            Ui.Link("Create an Account", () => model.Open(model.Config.SignUpUrl)));
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 28, 0, 0);
        return row;
    }

    private UIElement CodeStep()
    {
        var panel = Centered();
        panel.Children.Add(StepTitle("Check Your Email", $"Enter the 6-digit code we sent to {model.Email}."));
        // This uses the same equality guard as the email box, so redraws while typing leave the
        // cursor in place.
        if (code.Text != model.Code) code.Text = model.Code;
        panel.Children.Add(code);
        panel.Children.Add(Error());
        // The code box's Enter key and its sixth-digit auto-submit call the same VerifyCode as
        // this button.
        var sign = Ui.Button(model.Sending ? "Signing In…" : "Sign In", () => model.VerifyCode(), prominent: true);
        sign.HorizontalAlignment = HorizontalAlignment.Stretch;
        sign.IsEnabled = !model.Sending;
        sign.Margin = new Thickness(0, 16, 0, 24);
        panel.Children.Add(sign);
        var links = Ui.Row(20,
            Ui.Link("Resend Code", () => model.ResendCode()),
            Ui.Link("Use a Different Email", model.UseDifferentEmail));
        links.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(links);
        // Like the email step, focus is queued because the panel is not yet attached to the
        // window.
        UiThread.Run(DispatcherQueue, () => code.Focus(FocusState.Programmatic));
        return panel;
    }

    private UIElement ServicesStep()
    {
        var panel = new StackPanel { Spacing = 4, Padding = new Thickness(32, 20, 32, 24) };
        panel.Children.Add(Ui.Text("Connect Your Services", 28, weight: Microsoft.UI.Text.FontWeights.SemiBold));
        var subtitle = Ui.Text("Sign in once to each. They'll show up on your iPhone too.", 14, color: Palette.Secondary);
        subtitle.Margin = new Thickness(0, 0, 0, 16);
        panel.Children.Add(subtitle);
        (serviceList ??= new ServiceListView(model)).AddTo(panel);
        // The model's notice appears under the service list only when one is set.
        if (model.Notice is { } reason)
        {
            var notice = Ui.Caption(reason, Palette.Warning, true);
            notice.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(notice);
        }
        // Done finishes onboarding before hiding, so Hidden then runs with the onboarding already
        // finished.
        var done = Ui.Button("Done", () => { model.FinishOnboarding(); AppWindow.Hide(); }, prominent: true);
        done.MinWidth = 120;
        // The footer sits outside the scrolling panel, which keeps Done visible while the list
        // scrolls.
        return WithFooter(panel, FooterBar(Ui.Text("You can add more later in Settings.", 14, color: Palette.Secondary), [done]));
    }

    /// <summary>
    /// Created on the first services render and reused afterward, so later redraws add the same
    /// list view again rather than building a new one.
    /// </summary>
    private ServiceListView? serviceList;

    /// One connection and what it says about itself.
    public static Border ConnectCard(AppModel model, ServiceRow row,
        Func<ServiceId, Task>? disconnect = null)
    {
        // The line under the name: a lost sign-in, or the row's own detail,
        // with a dot in front when it asks for one.
        UIElement? detail = row.Status == ServiceRow.Kind.Reconnect
            ? Ui.Caption("Signed out. Its recordings are waiting.", Palette.Warning)
            : row.Detail is not (var words, var dot) ? null
            : dot ? Ui.Row(6, Ui.Dot(Palette.Ready), Ui.Caption(words, Palette.Secondary))
            : Ui.Caption(words, Palette.Secondary);
        var text = Ui.Column(2, Ui.Text(row.Service.Name, 14), detail!);
        var check = Ui.Row(8,
            Ui.Dot(Palette.Ready),
            Ui.Text("Connected", 14, color: Palette.Secondary));
        // A spinner while this service, or one sharing the sign-in being
        // disconnected, is busy.
        var working = model.Connecting == row.Service
            || (model.Disconnecting is { } disconnecting && DisconnectWords.Sharing(disconnecting).Contains(row.Service));
        // A busy service shows a spinner whatever its status. The Disconnect button is enabled
        // only when model.Current is null or model.DisconnectsHere returns false for this service.
        UIElement? action = working ? Ui.Spinner($"Signing in to {row.Service.Name}")
            : row.Status switch
            {
                ServiceRow.Kind.Connect => Ui.Button("Connect", () => model.Connect(row.Service)),
                ServiceRow.Kind.Reconnect => Ui.Button("Reconnect", () => model.Connect(row.Service)),
                ServiceRow.Kind.Connected when disconnect != null =>
                    Ui.Row(20, check,
                        Ui.Enabled(Ui.Button("Disconnect", () => disconnect(row.Service)),
                            model.Current == null || !model.DisconnectsHere(row.Service))),
                ServiceRow.Kind.Connected => check,
                // Nothing to say while the list is still checking.
                ServiceRow.Kind.Checking => null!,
                _ => Ui.Text(ServiceWords.Status(row.Status), 14, color: Palette.Secondary),
            };
        // Right-aligns buttons, spinners and the check inside the fixed slot.
        if (action is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Right;
        // A 120-wide minimum slot lines up the action column across cards. A Checking row leaves
        // the slot empty, because its action is null.
        var slot = new Grid { MinWidth = 120 };
        if (action != null) slot.Children.Add(action);
        // A button or a checkmark in the same place for every service, so the
        // eye can find it without reading the row.
        var card = Ui.Card(Ui.Line(LogoTiles.Tile(row.Service), text, slot), new Thickness(16, 12, 16, 12));
        // Gives every card the same minimum height, whether it has one line of text or two.
        card.MinHeight = 64;
        return card;
    }
}
