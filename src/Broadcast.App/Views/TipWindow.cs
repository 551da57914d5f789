/*
 * Shows a small always-on-top window with a fixed message about where Broadcast's icon sits and
 * how to keep it visible on the taskbar. The constructor builds the content and configures the
 * window once. ShowNearTray then sizes the window to that content, positions it and shows it. Both
 * buttons only hide the window, so the same instance can be shown again by a later ShowNearTray
 * call.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Broadcast.App.Views;

// Tray-anchored bubble. Not a banner or toast: it stays until dismissed.
internal sealed class TipWindow : Window
{
    /// <summary>
    /// This single width is used both to measure the content and to size the window.
    /// </summary>
    private const double Width = 320;

    public TipWindow()
    {
        Title = "Broadcast";
        var stack = new StackPanel { Spacing = 0, Padding = new Thickness(16) };
        stack.Children.Add(Ui.Text("You're set. Broadcast lives down here.", 14, weight: Microsoft.UI.Text.FontWeights.SemiBold, wrap: true));

        var body = Ui.Text(
            "Click it to check on recordings, see your services, or search for something to record. "
                + "Windows tucks new icons under the arrow; turn Broadcast on in Taskbar settings to keep it in view.",
            14, Palette.Secondary, wrap: true);
        body.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(body);

        var taskbarSettings = Ui.Button("Taskbar Settings", () =>
        {
            // The launch task is not awaited, so the window hides at once whether or not Settings
            // opens.
            _ = global::Windows.System.Launcher.LaunchUriAsync(new global::System.Uri("ms-settings:taskbar"));
            AppWindow.Hide();
        }, prominent: true);
        var gotIt = Ui.Button("Got It", () => AppWindow.Hide());

        var actions = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        // A default ColumnDefinition is one star wide, so the two columns split the row evenly;
        // taskbarSettings stays in column 0.
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        taskbarSettings.HorizontalAlignment = gotIt.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(gotIt, 1);
        actions.Children.Add(taskbarSettings);
        actions.Children.Add(gotIt);
        stack.Children.Add(actions);

        // The Dark theme makes the built-in button styles render dark, so they match the Flyout
        // background.
        Content = new Grid
        {
            Background = new SolidColorBrush(Palette.Flyout),
            RequestedTheme = ElementTheme.Dark,
            Children = { stack },
        };

        var presenter = OverlappedPresenter.Create();
        // Keeps the border but drops the title bar. Turning off IsShownInSwitchers keeps the
        // window out of Alt+Tab and the taskbar.
        presenter.SetBorderAndTitleBar(true, false);
        presenter.IsResizable = false;
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;
        WindowTools.RoundCorners(this);
    }

    public void ShowNearTray()
    {
        if (Content is FrameworkElement element)
        {
            // Measuring at the fixed width with unbounded height gives the height the wrapped text
            // needs. This must happen before Corner, which receives DesiredSize. If Content is not
            // a FrameworkElement, the window is shown without being positioned.
            element.Measure(new global::Windows.Foundation.Size(Width, double.PositiveInfinity));
            WindowTools.Corner(this, DisplayArea.Primary, Width, element.DesiredSize.Height);
        }
        AppWindow.Show(activateWindow: true);
        Activate();
    }
}
