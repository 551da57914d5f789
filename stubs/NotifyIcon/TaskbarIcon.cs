// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon, which no registry here serves. Only the members
// App.cs uses; the tray work itself is handed on to the served H.NotifyIcon package (TrayIcon,
// PopupMenu): the icon and its tooltip, a left click running LeftClickCommand, and a right click
// showing the ContextFlyout's items as a popup menu that runs their commands.
using System.Windows.Input;
using H.NotifyIcon.Core;
using Microsoft.UI.Xaml.Controls;

namespace H.NotifyIcon;

/// <summary>How the context menu shows: only the Win32 popup menu is stood in for.</summary>
public enum ContextMenuMode { PopupMenu }

public sealed class TaskbarIcon : IDisposable
{
    private readonly TrayIcon icon = new("Broadcast.HomeRecorder.Tray") { UseStandardTooltip = true };
    private System.Drawing.Icon? image;
    private string toolTipText = "";

    public ICommand? LeftClickCommand { get; set; }

    /// <summary>The menu is the system's own, so there is no delay to wait out for a double click.</summary>
    public bool NoLeftClickDelay { get; set; }

    public MenuFlyout? ContextFlyout { get; set; }

    public ContextMenuMode ContextMenuMode { get; set; }

    public string ToolTipText
    {
        get => toolTipText;
        set { toolTipText = value; icon.UpdateToolTip(value); }
    }

    public System.Drawing.Icon? Icon
    {
        get => image;
        set { image = value; if (value != null) icon.UpdateIcon(value.Handle); }
    }

    /// <summary>Puts the icon in the tray now.</summary>
    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        icon.Create();
        icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp && LeftClickCommand?.CanExecute(null) == true)
                LeftClickCommand.Execute(null);
            else if (e.MouseEvent == MouseEvent.IconRightMouseUp && ContextFlyout != null)
            {
                WindowUtilities.SetForegroundWindow(icon.WindowHandle);
                Menu(ContextFlyout).Show(icon.WindowHandle, e.Point.X, e.Point.Y);
            }
        };
    }

    private static PopupMenu Menu(MenuFlyout flyout)
    {
        var menu = new PopupMenu();
        foreach (var item in flyout.Items)
        {
            if (item is MenuFlyoutSeparator) menu.Items.Add(new PopupMenuSeparator());
            else if (item is MenuFlyoutItem entry)
                menu.Items.Add(new PopupMenuItem(entry.Text, (_, _) => entry.Command?.Execute(entry.CommandParameter)));
        }
        return menu;
    }

    public void Dispose() => icon.Dispose();
}
