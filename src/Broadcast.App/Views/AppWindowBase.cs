using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Broadcast.App.Views;

/// <summary>The shared window scaffold: icon, dark title bar and chrome, centering, close-hides.</summary>
internal abstract class AppWindowBase : Window
{
    protected AppWindowBase(double width, double height, bool resizable = false)
    {
        Title = "Broadcast";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Broadcast.ico"));
        var bar = AppWindow.TitleBar;
        bar.BackgroundColor = Palette.Window;
        bar.InactiveBackgroundColor = Palette.Window;
        bar.ButtonBackgroundColor = Palette.Window;
        bar.ButtonInactiveBackgroundColor = Palette.Window;
        bar.ForegroundColor = Colors.White;
        bar.ButtonForegroundColor = Colors.White;
        bar.ButtonHoverBackgroundColor = Palette.Hex(0xffffff, 20);
        bar.ButtonPressedBackgroundColor = Palette.Hex(0xffffff, 10);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = resizable;
            // Maximising follows resizing, so a fixed-size window cannot be maximised.
            presenter.IsMaximizable = resizable;
        }
        WindowTools.Center(this, width, height);
        AppWindow.Closing += (_, e) =>
        {
            // Closing is cancelled so the window survives to be presented again. Hidden runs after
            // the hide.
            e.Cancel = true;
            AppWindow.Hide();
            Hidden();
        };
    }

    /// <summary>The surface every window sits on: the same dark wash the title bar paints.</summary>
    protected static Grid Surface(UIElement content) =>
        new() { Background = new SolidColorBrush(Palette.Window), RequestedTheme = ElementTheme.Dark, Children = { content } };

    /// <summary>Called when the window is hidden by its close button.</summary>
    protected virtual void Hidden()
    {
    }

    /// <summary>Called before every show.</summary>
    protected virtual void Showing()
    {
    }

    public void Present()
    {
        // Showing runs before Show, so updated content is in place before the window is visible.
        Showing();
        AppWindow.Show();
        Activate();
        WindowTools.Foreground(this);
    }

    /// <summary>The footer lane every window ends with: one border above, its own background, the window's
    /// action list laid on the right with an 8dp gap between actions. An empty lead column when a window
    /// has no description.</summary>
    protected static Grid FooterBar(UIElement? leading, params UIElement[] trailing)
    {
        var actions = Ui.Row(8, trailing);
        // A placeholder Border keeps the actions in their column when there is no description.
        var line = Ui.Line(null, leading ?? new Border(), actions, 12);
        line.Padding = new(32, 20, 32, 20);
        line.Background = new SolidColorBrush(Palette.Hex(0x1a1a1a, 255));
        line.BorderBrush = new SolidColorBrush(Palette.Hex(0xffffff, 15));
        line.BorderThickness = new(0, 1, 0, 0);
        return line;
    }

    /// <summary>Sizes the window to its content and footer height at the given width, capped at max,
    /// and centres it.</summary>
    protected void FitHeight(double width, FrameworkElement content, FrameworkElement footer, double max)
    {
        // Measuring with unlimited height gives the natural height at this width. For example, 400
        // + 80 + 32 = 512 with max 600 gives 512, while content of 700 is capped at 600.
        content.Measure(new(width, double.PositiveInfinity));
        footer.Measure(new(width, double.PositiveInfinity));
        WindowTools.Center(this, width,
            Math.Min(max, content.DesiredSize.Height + footer.DesiredSize.Height + 32));
    }

    /// <summary>Lays the footer below the content. The content fills the rest of the window and scrolls
    /// on its own when it is taller than the window, so the footer's buttons stay in view.</summary>
    protected static Grid WithFooter(UIElement content, Grid footer)
    {
        var body = new Grid();
        // The star row takes whatever height is left and the auto row keeps the footer at full
        // height, so the footer is never pushed out of view.
        body.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Horizontal scrolling is off, so content wraps to the window width instead of scrolling
        // sideways.
        ScrollViewer scroller = new() { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The footer goes in the second row, and the scroller stays in row 0 by default.
        Grid.SetRow(footer, 1);
        body.Children.Add(scroller);
        body.Children.Add(footer);
        return body;
    }
}
