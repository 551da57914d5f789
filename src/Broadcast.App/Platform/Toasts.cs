/*
 * Shows Windows App Notifications for app notices and relays clicks back as string argument maps
 * through the Invoked event. Register has to succeed before Post shows anything. If registration
 * throws, both posting and unregistering do nothing. Each notice kind puts arguments on the toast
 * body, so a click on the toast itself acts like its first button.
 */
using System;
using System.Collections.Generic;
using Broadcast.Core;

namespace Broadcast.App.Platform;

/// <summary>
/// Windows toast notifications, through App Notifications. Actions come
/// back as arguments through the Invoked event.
/// </summary>
internal sealed class Toasts : INotifier
{
    /// <summary>
    /// Set only after Register returns without throwing; gates both Post and Unregister.
    /// </summary>
    private bool registered;

    public event Action<IDictionary<string, string>>? Invoked;

    public void Register()
    {
        try
        {
            // The lambda reads Invoked each time a notification fires, so subscribers added after
            // Register still receive clicks.
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default
                .NotificationInvoked += (_, args) => Invoked?.Invoke(args.Arguments);
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Register();
            registered = true;
        }
        catch (Exception)
        {
            // No notifications is degraded, not broken.
        }
    }

    public void Unregister()
    {
        if (registered)
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Unregister();
    }

    public void Post(AppNotice notice)
    {
        if (!registered)
            return;
        var builder = new Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder()
            .AddText(notice.Heading)
            .AddText(notice.Body);
        switch (notice)
        {
            case AppNotice.RecordingReady ready:
                // A click on the toast body and a click on the Watch button both produce
                // action=watch with the same recording id.
                builder.AddArgument("action", "watch").AddArgument("recording", ready.RecordingId)
                    .AddButton(new Microsoft.Windows.AppNotifications.Builder.AppNotificationButton("Watch")
                        .AddArgument("action", "watch")
                        .AddArgument("recording", ready.RecordingId));
                break;
            case AppNotice.SignedOut signedOut:
                // Reconnect carries the service's raw id, while Later carries only action=later,
                // with no service, so the handler has nothing to reconnect.
                builder.AddArgument("action", "connect").AddArgument("service", signedOut.Service.Raw)
                    .AddButton(new Microsoft.Windows.AppNotifications.Builder.AppNotificationButton("Reconnect")
                        .AddArgument("action", "connect")
                        .AddArgument("service", signedOut.Service.Raw))
                    .AddButton(new Microsoft.Windows.AppNotifications.Builder.AppNotificationButton("Later")
                        .AddArgument("action", "later"));
                break;
            case AppNotice.Downloaded downloaded:
                // The body click and Show in Folder both produce action=reveal with the file path;
                // Play sends the same path with action=play.
                builder.AddArgument("action", "reveal").AddArgument("file", downloaded.File)
                    .AddButton(new Microsoft.Windows.AppNotifications.Builder.AppNotificationButton("Show in Folder")
                        .AddArgument("action", "reveal")
                        .AddArgument("file", downloaded.File))
                    .AddButton(new Microsoft.Windows.AppNotifications.Builder.AppNotificationButton("Play")
                        .AddArgument("action", "play")
                        .AddArgument("file", downloaded.File));
                break;
            default:
                // Any other notice gets only action=open on the body and no buttons.
                builder.AddArgument("action", "open");
                break;
        }
        try
        {
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default
                .Show(builder.BuildNotification());
        }
        catch (Exception)
        {
            // A notification is never worth crashing the recorder over.
        }
    }
}
