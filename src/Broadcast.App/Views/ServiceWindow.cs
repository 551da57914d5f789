/*
 * Builds a window for one service showing its connection status, a detail text, an optional
 * connect button, up to three queued items, up to three ready recordings, and a footer with a web
 * link and a Done button. Show stores the service, loads the library if it is still null, rebuilds
 * the content and presents the window. The constructor passes Render to WindowTools.RedrawOnChange
 * along with the model. Each Render call builds a new panel and replaces Content, reading the
 * shared service field.
 */
using System;
using System.Linq;
using Broadcast.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using Windows.UI.Text;

namespace Broadcast.App.Views;

internal sealed class ServiceWindow : AppWindowBase
{
    private readonly AppModel model;
    /// <summary>
    /// Set by Show and read by every Render call, including redraws started through RedrawOnChange.
    /// </summary>
    private ServiceId service;

    public ServiceWindow(AppModel model) : base(500, 470, false)
    {
        this.model = model;
        WindowTools.RedrawOnChange(this, model, Render);
    }

    public void Show(ServiceId which)
    {
        service = which;
        // The library is loaded only when still null. Render also copes with null by treating it
        // as an empty list.
        if (model.Library == null)
            model.LoadLibrary();
        Render();
        Present();
    }

    private void Render()
    {
        // When the model has no row for this service, a fallback row of kind Connect is built so
        // the status, detail and action can still be rendered.
        var row = model.ServiceRowList.FirstOrDefault(r => r.Service == service)
            ?? new ServiceRow(service, ServiceRow.Kind.Connect, ServiceRows.SignsInHere(service, model.Me, model.Supported));

        // Only Connected and Free count as ready. Every other kind, including the fallback
        // Connect, gets the attention colour.
        var ready = row.Status == ServiceRow.Kind.Connected || row.Status == ServiceRow.Kind.Free;

        var panel = new StackPanel { Padding = new Thickness(32, 16, 32, 24) };

        var status = Ui.Row(8, new UIElement[]
        {
            Ui.Dot(ready ? Palette.Ready : Palette.Attention),
            Ui.Text(ServiceWords.Status(row.Status), 14, Palette.Secondary, null, false, 0),
        });

        var header = Ui.Line(Big(service), Ui.Column(2, new UIElement[]
        {
            Ui.Text(service.Name, 20, null, FontWeights.SemiBold, false, 0),
            status,
        }), null, 16);
        panel.Children.Add(header);

        var detail = Ui.Text(ServiceWords.Detail(row), 14, Palette.Secondary, null, true, 0);
        detail.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(detail);

        var action = ServiceWords.Action(row);
        if (action != null)
        {
            var connect = Ui.Button(action, () => model.Connect(service, ConnectOrigin.Connect), true, false);
            connect.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(connect);
        }

        // Take(3) keeps the first three matches in queue order. With no matches, the Up Next
        // section is left out entirely.
        var queued = model.QueuedItems.Where(i => i.Service == service).Take(3).ToList();
        if (queued.Count > 0)
        {
            panel.Children.Add(Section("Up Next", 20));
            foreach (var item in queued)
            {
                // When no art entry exists, art stays null, so art?.BackdropUrl passes null as the
                // picture source.
                model.Art.TryGetValue(item.TitleId, out var art);
                var itemDetail = Words.Detail(item.Episode?.Season, item.Episode?.Episode, item.Service);
                var when = Words.When(item.StartsAt, DateTimeOffset.Now, null);
                panel.Children.Add(Item(art?.BackdropUrl, item.Name, itemDetail,
                    when != null ? Ui.Caption(when, null, false) : null));
            }
        }

        // Only recordings whose status is "ready" are listed, at most three.
        var recorded = (model.Library ?? Array.Empty<LibraryRecording>())
            .Where(r => r.Title.Service == service && r.Status == "ready")
            .Take(3)
            .ToList();
        if (recorded.Count > 0)
        {
            // The heading gets 16 units above it when Up Next comes first, or 20 when it is the
            // first section, matching Up Next's own spacing.
            panel.Children.Add(Section("Recorded", queued.Count > 0 ? 16 : 20));
            foreach (var recording in recorded)
            {
                var recordingDetail = Words.RecordedDetail(recording);
                var ago = Words.Ago(LibraryRows.RecordedAt(recording), DateTimeOffset.Now, null);
                // When Ago returns null, the detail is shown alone without the " · " separator.
                if (ago != null)
                    recordingDetail = recordingDetail + " · " + ago;

                Button download = null;
                // When downloads are unavailable, the trailing slot stays null and the row has
                // nothing on its right.
                if (model.CanDownload)
                {
                    download = Ui.IconButton(Ui.Glyph.Download, "Download", () => model.Download(recording), 16);
                    download.Width = download.Height = 32;
                    // The content is replaced with a 16-unit icon in the link colour, inside a
                    // button fixed at 32 by 32.
                    download.Content = Ui.Icon(Ui.Glyph.Download, 16, Palette.Link);
                }

                panel.Children.Add(Item(recording.Episode?.StillUrl ?? recording.Title.BackdropUrl,
                    recording.Title.Name, recordingDetail, download));
            }
        }

        var done = Ui.Button("Done", () => AppWindow.Hide(), true, false);
        done.MinWidth = 120;

        var footer = FooterBar(Ui.Link("Browse on the Web", () => model.Open(model.Config.ServiceUrl(service)), 14),
            new UIElement[] { done });

        Content = Surface(WithFooter(panel, footer));
        // The height is fitted only while the window is hidden, so redraws of a visible window
        // keep its current size.
        if (!AppWindow.IsVisible)
            FitHeight(500, panel, footer, 760);
    }

    private static TextBlock Section(string title, double above)
    {
        var heading = Ui.Heading(title, 14);
        heading.Margin = new Thickness(0, above, 0, 6);
        return heading;
    }

    private static Grid Item(string art, string name, string detail, UIElement trailing)
    {
        var line = Ui.Line(Ui.Picture(art, 80, 45, 4, name), Ui.Column(0, new UIElement[]
        {
            Ui.Text(name, 14, null, null, false, 0),
            Ui.Caption(detail, null, false),
        }), trailing, 12);
        line.Margin = new Thickness(0, 6, 0, 6);
        return line;
    }

    private static UIElement Big(ServiceId service)
    {
        var tile = LogoTiles.Tile(service, false);
        // The Viewbox scales the logo tile to fit a 96 by 60 box beside the name and status.
        return new Viewbox
        {
            Width = 96,
            Height = 60,
            Child = tile,
        };
    }
}
