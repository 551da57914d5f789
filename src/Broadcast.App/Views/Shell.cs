using System.Linq;
using Broadcast.Core;
using Microsoft.UI.Xaml;

namespace Broadcast.App.Views;

/// <summary>
/// What the tray and the model need from the window shell: navigation
/// commands and the quit path.
/// </summary>
internal interface IShell
{
    void ShowFlyout();
    void ShowServices();
    void ShowService(ServiceId service);
    void ShowHowItWorks();
    /// <summary>
    /// Callers that pass no section land on the General section.
    /// </summary>
    void ShowSettings(SettingsWindow.Section section = SettingsWindow.Section.General);
    void Quit();
}
