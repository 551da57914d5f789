namespace Broadcast.Core;

// Where the sign-in window sits on its monitor's work area: centered across, a little above the middle,
// and never bigger than the area.
public static class SignInWindow
{
    public const int Width = 480;
    public const int Height = 720;

    public static EngineWindowBounds Bounds(double workLeft, double workTop, double workWidth, double workHeight)
    {
        // Clamped so the window never exceeds a small work area.
        var width = Math.Min(Width, workWidth);
        var height = Math.Min(Height, workHeight);
        var left = workLeft + (workWidth - width) / 2;
        // 40% of the spare height goes above and 60% below: a 1040-high area leaves 320 spare, so
        // top is 128 down.
        var top = workTop + (workHeight - height) * 0.4;
        // Math.Round rounds halves to the even neighbor.
        return new EngineWindowBounds((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(width), (int)Math.Round(height));
    }
}
