using System;
using Broadcast.App.Platform;
using Broadcast.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Broadcast.App.Views;

/// Placing and styling borderless WinUI windows. None of the window chrome is
/// ours, so positioning is ours too.
internal static class WindowTools
{
    /// One redraw per burst of model changes, and none while the window is
    /// hidden.
    public static void RedrawOnChange(Microsoft.UI.Xaml.Window window, Broadcast.Core.AppModel model, Action render)
    {
        // Shared by every Changed call for this window. It stays set from the first change until
        // the queued render runs, so a burst of changes costs one render.
        var pending = false;
        model.Changed += () =>
        {
            // A change that arrives while the window is hidden queues nothing, and nothing here
            // redraws when the window is shown again.
            if (pending || !window.AppWindow.IsVisible) return;
            pending = true;
            window.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal,
                () => { pending = false; if (window.AppWindow.IsVisible) render(); });
        };
    }

    public static nint Hwnd(Microsoft.UI.Xaml.Window w) => WindowNative.GetWindowHandle(w);

    /// Physical pixels per logical pixel for the window's monitor.
    public static double Scale(Microsoft.UI.Xaml.Window w)
    {
        uint dpi = Native.GetDpiForWindow(Hwnd(w));
        // A DPI of 0 falls back to a scale of 1, so sizes are never multiplied by zero. Otherwise
        // 144 DPI gives a scale of 1.5.
        return dpi == 0 ? 1 : dpi / 96d;
    }

    /// Ask DWM to round the window's corners.
    public static void RoundCorners(Microsoft.UI.Xaml.Window w)
    {
        var hwnd = Hwnd(w);
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_ROUND = 2;
        int round = DWMWCP_ROUND;
        Native.DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, in round, sizeof(int));
    }

    public static void Foreground(Microsoft.UI.Xaml.Window w) => Native.SetForegroundWindow(Hwnd(w));

    /// Move without letting the window grow. MoveAndResize(rect) resizes to
    /// rect, and for a frameless window "rect" is the content itself: passing
    /// the desired outer size while it is already that size grows a pixel on
    /// every call, until the window is off the top of the screen.
    public static void Place(Microsoft.UI.Xaml.Window w, int x, int y, int width, int height)
    {
        var outer = w.AppWindow.Size;
        var client = w.AppWindow.ClientSize;
        // Half the difference between the outer and client widths, kept between 0 and 16. For
        // example, outer 1016 and client 1000 give a ring of 8.
        int ring = Math.Clamp((outer.Width - client.Width) / 2, 0, 16);
        // Only the sides and the bottom are widened by the ring. With a ring of 8, Place(w, 100,
        // 50, 400, 300) sends the rectangle (92, 50, 416, 308).
        w.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x - ring, y, width + 2 * ring, height + ring));
    }

    /// Over the working area of the display the window is on, in physical
    /// pixels at that display's scale. Centering over the primary screen would
    /// leave the window astride a non-primary monitor.
    public static void Center(Microsoft.UI.Xaml.Window w, double width, double height)
    {
        var area = DisplayArea.GetFromWindowId(w.AppWindow.Id, DisplayAreaFallback.Primary) ?? DisplayArea.Primary;
        double scale = Scale(w);
        var work = area.WorkArea;
        int pw = (int)Math.Round(width * scale);
        // The height is capped at the work area, so a tall window still fits on the screen. A
        // width of 400 at scale 1.5 becomes 600 physical pixels.
        int ph = (int)Math.Round(Math.Min(height * scale, work.Height));
        Place(w, work.X + (work.Width - pw) / 2, work.Y + (work.Height - ph) / 2, pw, ph);
    }

    /// 12px off the bottom-right corner of the given display's work area.
    public static void Corner(Microsoft.UI.Xaml.Window w, DisplayArea area, double width, double height)
    {
        // Uses the target display's own DPI when GetDpiForMonitor succeeds (returns 0) with a
        // nonzero value. Otherwise it falls back to the scale of the monitor the window is on now.
        double scale = Native.GetDpiForMonitor(Microsoft.UI.Win32Interop.GetMonitorFromDisplayId(area.DisplayId), 0, out var dpi, out _) == 0
            && dpi > 0 ? dpi / 96d : Scale(w);
        var work = area.WorkArea;
        int pw = (int)Math.Round(width * scale);
        int ph = (int)Math.Round(Math.Min(height * scale, work.Height));
        int margin = (int)Math.Round(12 * scale);
        Place(w, work.X + work.Width - pw - margin, work.Y + work.Height - ph - margin, pw, ph);
    }

    /// 12px off the work area's bottom-right corner of the display with the
    /// cursor, at the given width and the content's own measured height.
    public static void BottomRight(Microsoft.UI.Xaml.Window w, double width, FrameworkElement content)
    {
        // If the cursor position can't be read, the window goes to the primary display.
        var area = Native.GetCursorPos(out var p)
            ? DisplayArea.GetFromPoint(new Windows.Graphics.PointInt32(p.X, p.Y), DisplayAreaFallback.Primary)
            : DisplayArea.Primary;
        // An unbounded height lets the content report its full natural height at this width.
        content.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
        Corner(w, area, width, content.DesiredSize.Height + 32);
    }
}
