/*
 * Builds bordered logo tiles for a service: Tile sizes the tile, asks ServiceBrand for image and
 * plus-sign dimensions, then shows either the tinted SVG logo or the service name as text, plus an
 * optional "+". Source reads the SVG from Assets/Logos, tints it with the brand colour and starts
 * Load without awaiting it, so the image can appear after the tile is returned. The static cache
 * is shared by every call.
 */
using Broadcast.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Broadcast.App.Views;

internal static class LogoTiles
{
    /// <summary>
    /// Keyed by raw id and tint colour, so the same logo in two colours gets two sources.
    /// </summary>
    static readonly Dictionary<(string Id, uint Colour), SvgImageSource?> Cache = new();
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Logos");

    public static Border Tile(ServiceId service, bool small = false)
    {
        ServiceBrand b = ServiceBrand.Of(service);
        // Full size is 58x36 and small is 40x25; spacing w/58 gives 1 at full size and about 0.69
        // when small.
        double w = small ? 40 : 58, h = small ? 25 : 36;
        (double iw, double ih, double plus) = ServiceBrand.Tile(service, w);
        StackPanel children = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = w / 58,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A null result means no SVG file exists, so the name is drawn as text instead.
        SvgImageSource? svg = Source(service, b.Logo);
        if (svg is not null)
            children.Children.Add(new Image { Source = svg, Width = iw, Height = ih, Stretch = Stretch.Uniform });
        else
            children.Children.Add(new TextBlock
            {
                Text = service.Name,
                FontSize = small ? 8 : 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Palette.Hex(b.Logo)),
            });
        if (b.Plus)
            children.Children.Add(new TextBlock
            {
                Text = "+",
                FontSize = plus,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Palette.Hex(b.Logo)),
            });
        Border tile = new()
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(small ? 4 : 6),
            Background = new SolidColorBrush(Palette.Hex(b.Fill)),
            BorderBrush = new SolidColorBrush(Palette.Hex(0xFFFFFF, 31)),
            BorderThickness = new Thickness(1),
            Child = children,
        };
        // Gives screen readers the service name even when only the image is shown.
        AutomationProperties.SetName(tile, service.Name);
        return tile;
    }

    static SvgImageSource? Source(ServiceId service, uint colour)
    {
        // May return a source whose Load is still running.
        if (Cache.TryGetValue((service.Raw, colour), out var cached))
            return cached;
        string path = Path.Combine(Folder, $"{service.Raw}.svg");
        // Missing files are not cached, so this check repeats on every call for that service.
        if (!File.Exists(path))
            return null;
        SvgImageSource source = new();
        // Stored before loading starts, so later calls reuse this source instead of reading the
        // file again.
        Cache[(service.Raw, colour)] = source;
        _ = Load(source, LogoTint.Tint(File.ReadAllText(path), colour));
        return source;
    }

    static async Task Load(SvgImageSource source, string svg)
    {
        using InMemoryRandomAccessStream stream = new();
        using (DataWriter writer = new(stream.GetOutputStreamAt(0)))
        {
            writer.WriteString(svg);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the in-memory stream open when the writer is disposed, since
            // SetSourceAsync still reads it.
            writer.DetachStream();
        }
        // SetSourceAsync reads from the current position, so rewinding makes it read the SVG from
        // its start.
        stream.Seek(0);
        await source.SetSourceAsync(stream);
    }
}
