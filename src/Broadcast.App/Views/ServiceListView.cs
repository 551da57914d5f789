/*
 * Shows a search box above service rows in three groups: connected, free and to-add services. Each
 * text change rebuilds the rows from model.ServiceList.Matching. AddTo moves both controls into
 * whatever panel the caller gives and keeps the box focused if it already was. A group with no
 * rows gets no heading. The Hulu footnote sits under Connected when Hulu is connected and under
 * Add a Service otherwise.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Broadcast.App.Platform;
using Broadcast.Core;

namespace Broadcast.App.Views;

/// The searchable service list, grouped into connected, free and to-add services.
/// It is a pure projection of the model: given the same flags it renders the same rows.
internal sealed class ServiceListView
{
    private readonly AppModel model;
    private readonly Func<ServiceId, Task>? disconnect;
    private readonly TextBox search = new()
    {
        PlaceholderText = "Search services", FontSize = 14, MinHeight = 32, Margin = new Thickness(0, 0, 0, 8),
    };
    private readonly StackPanel list = new() { Spacing = 4 };

    public ServiceListView(AppModel model, Func<ServiceId, Task>? disconnect = null)
    {
        this.model = model;
        this.disconnect = disconnect;
        AutomationProperties.SetName(search, "Search services");
        search.TextChanged += (_, _) => Fill();
    }

    public void AddTo(Panel page)
    {
        // Read before the controls are moved so focus can be given back afterwards, with the caret
        // placed after the last character.
        bool tookFocus = search.FocusState != FocusState.Unfocused;
        // A XAML element can have only one parent, so each control leaves its previous panel
        // before joining the new one.
        foreach (var child in new FrameworkElement[] { search, list })
            if (child.Parent is Panel parent) parent.Children.Remove(child);
        page.Children.Add(search);
        page.Children.Add(list);
        Fill();
        if (tookFocus)
            UiThread.Run(search.DispatcherQueue, () =>
            {
                search.Focus(FocusState.Programmatic);
                search.SelectionStart = search.Text.Length;
            });
    }

    private void Fill()
    {
        list.Children.Clear();
        var shown = model.ServiceList.Matching(search.Text);
        // Computed once from all shown rows; Fill places it under exactly one of the Connected or
        // Add a Service sections.
        var footnote = ServiceRows.HuluFootnote(shown.All);
        var huluConnected = shown.Connected.Any(r => r.Service == ServiceId.Hulu);

        // Only the matched rows decide this, so a search with no hits shows the message and no
        // headings.
        if (shown.All.Count == 0)
            list.Children.Add(Ui.Caption($"No services match “{search.Text.Trim()}”", Palette.Secondary));

        Section("Connected", shown.Connected, footnote is not null && huluConnected ? footnote : null);
        Section("Free Services", shown.Free, ServiceRow.FreeFootnote);
        Section("Add a Service", shown.Add, footnote is not null && !huluConnected ? footnote : null);
    }

    /// A heading, then the rows of that group, then the footnote that belongs under exactly these rows.
    private void Section(string title, IReadOnlyList<ServiceRow> rows,
        string? footnote)
    {
        if (rows.Count == 0) return;
        // first is true only while the list is still empty, so the heading right under the box
        // gets the smaller top margin and later ones get 20.
        list.Children.Add(Title(title, first: list.Children.Count == 0));
        foreach (var row in rows)
            list.Children.Add(WelcomeWindow.ConnectCard(model, row, disconnect));
        if (footnote is null) return;
        var note = Ui.Caption(footnote, Palette.Tertiary, true);
        note.Margin = new Thickness(4, 4, 0, 0);
        list.Children.Add(note);
    }

    /// A section heading; the first one sits closer to the search box.
    private static TextBlock Title(string title, bool first)
    {
        var heading = Ui.Text(title, 16, null, Microsoft.UI.Text.FontWeights.SemiBold);
        heading.Margin = new Thickness(0, first ? 4 : 20, 0, 4);
        return heading;
    }
}
