/*
 * Builds the app's dark-only look in code instead of XAML. Palette turns packed 0xRRGGBB values
 * into colors and brushes, and Ui wraps WinUI controls in factory methods that apply those colors
 * along with fixed sizes, padding and corner radii. The factories are meant to nest: Column, Row,
 * Line and Card take the elements the others return. Each factory returns a new control with its
 * own new brushes. The exception is Picture, whose decoded bitmaps come from a cache shared by
 * every call and keyed by address and decode width. Click handlers are plain Actions, so callers
 * never see the sender or the event arguments.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Broadcast.App.Views;

// Dark-only. AppWindow.TitleBar.PreferredTheme can't be forced on WinUI 3 (theme changes are ignored), and
// a second palette doubles the surface to maintain for a six-page window that has never been seen in light mode.
internal static class Palette
{
    /// <summary>
    /// Splits the packed value into channels by shifting and then truncating to a byte. For
    /// example, 0x4da0ff gives red 0x4d, green 0xa0 (the low byte of 0x4da0) and blue 0xff. Any
    /// bits above the lowest 24 are dropped by the red cast. Alpha defaults to fully opaque, while
    /// a value such as 0x14 gives 20 out of 255.
    /// </summary>
    public static global::Windows.UI.Color Hex(uint rgb, byte alpha = 255) =>
        global::Windows.UI.Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Each call allocates a new brush, so changing one control's brush never affects another
    /// control.
    /// </summary>
    public static SolidColorBrush Brush(uint rgb, byte alpha = 255) => new(Hex(rgb, alpha));

    // From the web app's tokens.css: --broadcast-surface-{raised,floating,sunken}, -border-subtle, -hover,
    // -border-flyout, --surface-flyout, --fg-{primary,secondary,tertiary}, --accent-{fill,text}, --status-*.
    public static readonly global::Windows.UI.Color Window      = Hex(0x202020);
    public static readonly global::Windows.UI.Color Card        = Hex(0x2b2b2b);
    public static readonly global::Windows.UI.Color CardBorder  = Hex(0x1d1d1d);
    public static readonly global::Windows.UI.Color Flyout      = Hex(0x2c2c2c);
    /// <summary>
    /// The colors given an alpha are translucent white or black overlays, so they tint whatever
    /// lies beneath them rather than setting a fixed shade.
    /// </summary>
    public static readonly global::Windows.UI.Color FlyoutBorder = Hex(0xffffff, 0x14);
    public static readonly global::Windows.UI.Color FooterFill  = Hex(0x000000, 0x38);
    public static readonly global::Windows.UI.Color FooterLine  = Hex(0xffffff, 0x0f);
    public static readonly global::Windows.UI.Color Hover       = Hex(0xffffff, 0x0f);
    public static readonly global::Windows.UI.Color Primary     = Hex(0xffffff, 0xff);
    public static readonly global::Windows.UI.Color Secondary   = Hex(0xc5c5c5);
    public static readonly global::Windows.UI.Color Tertiary    = Hex(0x9d9d9d);
    public static readonly global::Windows.UI.Color Accent      = Hex(0x006aff);
    public static readonly global::Windows.UI.Color Link        = Hex(0x4da0ff);
    public static readonly global::Windows.UI.Color Ready       = Hex(0x6ccb5f);
    public static readonly global::Windows.UI.Color Attention   = Hex(0xf7630c);
    public static readonly global::Windows.UI.Color Warning     = Hex(0xf0a070);
    public static readonly global::Windows.UI.Color Live        = Hex(0xff4d4d);   // status-live
    public static readonly global::Windows.UI.Color LiveText    = Hex(0xff8a8a);
}

internal static class Ui
{
    /// <summary>
    /// This is a font-family fallback list: the second family is used wherever the first is not
    /// installed.
    /// </summary>
    public const string Font = "Segoe UI Variable Text, Segoe UI";

    /// <summary>
    /// Line height is chosen from size bands rather than computed: 12 or less gets 16, up to 14
    /// gets 20, up to 20 gets 28, and anything larger gets 36. So size 16 gets 28 and size 24 gets
    /// 36. By default the text does not wrap and shows an ellipsis on overflow, and a MaxLines of 0
    /// leaves the line count unlimited. Text scaling stays enabled, so the Windows text-size
    /// setting can enlarge it.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, global::Windows.UI.Color? color = null,
                                 Windows.UI.Text.FontWeight? weight = null, bool wrap = false, int maxLines = 0) => new()
    {
        Text = text,
        FontSize = size,
        // Fluent line heights: Caption 12/16, Body 14/20, Subtitle 20/28, Title 28/36
        LineHeight = size <= 12 ? 16 : size <= 14 ? 20 : size <= 20 ? 28 : 36,
        Foreground = new SolidColorBrush(color ?? Palette.Primary),
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = maxLines,
        IsTextScaleFactorEnabled = true,
    };

    // An element with one more setting made in place, for a property its factory doesn't take.
    public static T With<T>(this T element, Action<T> change) where T : UIElement
    {
        change(element);
        // Returns the same instance, so the call can sit inside an initializer or an argument
        // list.
        return element;
    }

    /// <summary>
    /// Renders at 12 points in Secondary unless the caller passes another color.
    /// </summary>
    public static TextBlock Caption(string text, global::Windows.UI.Color? color = null, bool wrap = false) =>
        Text(text, 12, color ?? Palette.Secondary, wrap: wrap);

    /// <summary>
    /// Renders in Primary at SemiBold weight; the size stays adjustable so the same call can make
    /// larger titles.
    /// </summary>
    public static TextBlock Heading(string text, double size = 14) => Text(text, size, weight: FontWeights.SemiBold);

    /// <summary>
    /// A radius of 4 on an 8 by 8 square, which is half the side, makes the dot a circle.
    /// </summary>
    public static Border Dot(global::Windows.UI.Color color) => new()
    {
        Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
        Background = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center,
    };

    public static FontIcon Icon(string glyph, double size = 16, global::Windows.UI.Color? color = null) => new()
    {
        Glyph = glyph, FontSize = size, Foreground = new SolidColorBrush(color ?? Palette.Primary),
    };

    /// <summary>
    /// A small button is fixed at a height of 24. A normal button's Height of NaN lets layout size
    /// it, with a floor of 32.
    /// </summary>
    public static Button Button(string title, Action click, bool prominent = false, bool small = false)
    {
        var button = new Button
        {
            Content = title,
            FontSize = small ? 12 : 14,
            Padding = small ? new Thickness(10, 3, 10, 4) : new Thickness(12, 5, 12, 6),
            MinHeight = small ? 24 : 32,
            Height = small ? 24 : double.NaN,
            CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
        };
        // The accent style is looked up in the application resources when the button is built, so
        // that key must already exist by then.
        if (prominent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        button.Click += (_, _) => click();
        return button;
    }

    public static HyperlinkButton Link(string title, Action click, double size = 14)
    {
        // The content is a TextBlock from Text so that the link color and the banded line height
        // apply. Zero padding, border and MinHeight let the link sit in line with the text around
        // it.
        var link = new HyperlinkButton { Content = Text(title, size, Palette.Link), Padding = new Thickness(0), BorderThickness = new Thickness(0), MinHeight = 0 };
        link.Click += (_, _) => click();
        return link;
    }

    public static Button Enabled(Button button, bool on) { button.IsEnabled = on; return button; }

    public static Button IconButton(string glyph, string label, Action click, double size = 16)
    {
        // Builds a transparent, borderless 36 by 36 square whose only content is the glyph.
        var button = new Button
        {
            Content = Icon(glyph, size), Width = 36, Height = 36, Padding = new Thickness(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
        };
        // The glyph carries no readable text, so the label serves as both the tooltip and the name
        // read by accessibility tools.
        ToolTipService.SetToolTip(button, label);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
        button.Click += (_, _) => click();
        return button;
    }

    // A full-width subtle button with arbitrary content: the mockup's services rows, watch-list entries,
    // and recording-completion actions all read as rows, not buttons.
    public static Button RowButton(UIElement content, Action click, string label = null)
    {
        // Both the button and its content stretch horizontally, so the arbitrary content fills the
        // whole row width.
        var button = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(4),
        };
        if (label != null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Null children are skipped, so callers can pass a conditional such as "cond ? element : null"
    /// inline. Spacing comes first because a params array must be the last parameter.
    /// </summary>
    public static StackPanel Column(double spacing = 0, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children) if (child != null) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Row(double spacing = 8, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children)
        {
            if (child == null) continue;
            // Centers only children with no locally set VerticalAlignment. ReadLocalValue returns
            // UnsetValue when nothing has been set, so an explicit Top or Stretch is kept.
            if (child is FrameworkElement element && element.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
                element.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(child);
        }
        return panel;
    }

    public static ProgressRing Spinner(string name = null)
    {
        var ring = new ProgressRing { IsActive = true, Width = 16, Height = 16, MinWidth = 16, MinHeight = 16 };
        if (name != null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(ring, name);
        return ring;
    }

    // leading | stretched middle | trailing
    public static Grid Line(UIElement leading, UIElement middle, UIElement trailing = null, double spacing = 12)
    {
        // Columns are created only for the parts that are present. With all three parts the grid
        // is Auto, Star, Auto at columns 0, 1 and 2. With no leading part, the middle lands in
        // column 0. The star column gives the middle part whatever width remains.
        var grid = new Grid { ColumnSpacing = spacing };
        var column = 0;
        void Add(UIElement e, GridLength width)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            // The cast means every part passed in must be a FrameworkElement.
            Grid.SetColumn((FrameworkElement)e, column++);
            grid.Children.Add(e);
        }
        if (leading != null) Add(leading, GridLength.Auto);
        Add(middle, new GridLength(1, GridUnitType.Star));
        if (trailing != null) Add(trailing, GridLength.Auto);
        // The middle part is always centered, overriding any local value. The trailing part is
        // centered only when it has no local alignment set.
        if (middle is FrameworkElement m) m.VerticalAlignment = VerticalAlignment.Center;
        if (trailing is FrameworkElement t && t.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
            t.VerticalAlignment = VerticalAlignment.Center;
        return grid;
    }

    /// <summary>
    /// The default padding is 16 on the sides and 12 on the top and bottom, with a one-pixel border
    /// darker than the fill.
    /// </summary>
    public static Border Card(UIElement child, Thickness? padding = null) => new()
    {
        Child = child, Background = new SolidColorBrush(Palette.Card), BorderBrush = new SolidColorBrush(Palette.CardBorder),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = padding ?? new Thickness(16, 12, 16, 12),
    };

    /// <summary>
    /// Keyed by both address and decode width, so the same image shown at two widths is decoded
    /// twice, and elements with the same key share one BitmapImage.
    /// </summary>
    private static readonly Dictionary<(global::System.Uri uri, int width), Microsoft.UI.Xaml.Media.Imaging.BitmapImage> Pictures = new();

    // Only an https URL ever becomes a picture, decoded at display size; anything else gets the fallback text.
    private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage PictureSource(global::System.Uri uri, int decodeWidth)
    {
        if (Pictures.TryGetValue((uri, decodeWidth), out var cached)) return cached;
        // When 300 entries are reached, the whole cache is emptied before the new entry is added,
        // which keeps its size bounded. Images handed out earlier stay with the elements that use
        // them.
        if (Pictures.Count >= 300) Pictures.Clear();
        // The assignment expression stores the new image and also returns it.
        return Pictures[(uri, decodeWidth)] = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri) { DecodePixelWidth = decodeWidth };
    }

    /// <summary>
    /// Decodes at twice the display width, truncated to a whole number: width 40 gives 80, and 40.5
    /// gives 81. A null or relative URL, or any scheme other than https, gets the fallback text
    /// instead, uppercased at 8 points and aligned to the bottom. If fallbackText is null the tile
    /// has no child. The translucent background shows in every case.
    /// </summary>
    public static Border Picture(string url, double width, double height, double radius = 4, string fallbackText = null) =>
        new()
        {
            Width = width, Height = height, CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Palette.Hex(0xffffff, 0x14)),
            Child = url is not null
                    && global::System.Uri.TryCreate(url, global::System.UriKind.Absolute, out var picture)
                    && picture.Scheme == "https"
                ? new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = PictureSource(picture, (int)(width * 2)),
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                }
                : fallbackText == null ? null : new TextBlock
                {
                    Text = fallbackText.ToUpperInvariant(), FontSize = 8, FontWeight = FontWeights.ExtraBold,
                    Foreground = new SolidColorBrush(Palette.Primary), Margin = new Thickness(5, 4, 5, 4),
                    VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap,
                },
        };

    // The app icon: a light tile with a black disc cut into its corner, on a black rounded square.
    public static Border AppIcon(double size = 56) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.225),
        Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
        Child = Stack(size * 0.5,
            new Border { Background = new SolidColorBrush(Palette.Primary), CornerRadius = new CornerRadius(size * 0.5 / 4) },
            new Border
            {
                Width = size * 0.5 * 5 / 16, Height = size * 0.5 * 5 / 16, CornerRadius = new CornerRadius(size),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(size * 0.5 * 9 / 16, size * 0.5 * 2 / 16, 0, 0),
            }),
        BorderBrush = new SolidColorBrush(Palette.Hex(0xffffff, 0x1f)), BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Overlays all children in the single cell of a fixed-size grid, with later children drawn on
    /// top. AppIcon uses it to place the disc over the tile. At the default size of 56 the grid is
    /// 28 square, the tile's corner radius is 7, and the disc is 8.75 across, offset 15.75 from the
    /// left and 3.5 from the top. The disc's radius of 56 is more than half its width, which makes
    /// it round.
    /// </summary>
    private static UIElement Stack(double size, params UIElement[] children)
    {
        var grid = new Grid { Width = size, Height = size };
        foreach (var child in children) grid.Children.Add(child);
        return grid;
    }

    // Inline glyphs from the design's WinUIIcons font, matched to its codepoints.
    public static class Glyph
    {
        /// <summary>
        /// Each constant is a single character, used as the Glyph of a FontIcon through Icon or
        /// IconButton.
        /// </summary>
        public const string Add = "\uECC8";
        public const string Info = "\uE946";
        public const string Settings = "\uE713";
        public const string More = "\uE712";
        public const string Search = "\uE721";
        public const string Back = "\uE72B";
        public const string Check = "\uE73E";
        public const string Close = "\uE711";
        public const string Download = "\uE896";
        public const string Folder = "\uE838";
        public const string Power = "\uE7E8";
        public const string Person = "\uE77B";
        public const string Play = "\uE768";
        public const string Services = "\uE8B2";
        public const string Completed = "\uEC61";
        public const string Retry = "\uE72C";
        public const string Laptop = "\uE7F8";
        public const string ChevronBack = "\uE76B";
        public const string Delete = "\uE74D";
        public const string Globe = "\uE774";
        public const string Record = "\uE7C8";
        public const string Warning = "\uE783";
    }
}
