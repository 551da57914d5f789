using System.Text.RegularExpressions;

namespace Broadcast.Core;

// "Use this color instead of what it's drawn in", for the sources that hand back a mark in a solid color.
public static partial class LogoTint
{
    public static string Tint(string svg, uint rgb)
    {
        // X6 pads to six hex digits: 0x00A8E1 gives "#00A8E1".
        var color = $"#{rgb:X6}";
        svg = FillAttribute().Replace(svg, $"fill=\"{color}\"");
        svg = FillStyle().Replace(svg, $"fill:{color}");
        svg = StrokeAttribute().Replace(svg, $"stroke=\"{color}\"");
        return StrokeStyle().Replace(svg, $"stroke:{color}");
    }

    /// <summary>
    /// Values of "none" are left alone so unpainted shapes stay unpainted; attributes and inline
    /// style declarations are matched separately.
    /// </summary>
    [GeneratedRegex("fill\\s*=\\s*\"(?!none\")[^\"]*\"")] private static partial Regex FillAttribute();
    [GeneratedRegex("fill\\s*:\\s*(?!none)[^;\"'}]+")] private static partial Regex FillStyle();
    [GeneratedRegex("stroke\\s*=\\s*\"(?!none\")[^\"]*\"")] private static partial Regex StrokeAttribute();
    [GeneratedRegex("stroke\\s*:\\s*(?!none)[^;\"'}]+")] private static partial Regex StrokeStyle();
}
