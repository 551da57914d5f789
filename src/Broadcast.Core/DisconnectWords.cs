using System.Linq;

namespace Broadcast.Core;

// What the app says on the way out - the confirmation, and what a refused disconnect says - in words both
// front ends share.
public static class DisconnectWords
{
    public const string Busy = "Broadcast is recording. Disconnect after it finishes.";
    public const string Failed = "Couldn't disconnect. Try again.";

    /// <summary>
    /// Disney+, Hulu and ESPN+ share one MyDisney sign-in, so any of them disconnects all three;
    /// every other service goes alone.
    /// </summary>
    public static IReadOnlyList<ServiceId> Sharing(ServiceId service) =>
        service == ServiceId.DisneyPlus || service == ServiceId.Hulu || service == ServiceId.EspnPlus
            ? [ServiceId.DisneyPlus, ServiceId.Hulu, ServiceId.EspnPlus]
            : [service];

    public static string Title(ServiceId service) => $"Disconnect {service.Name}?";

    /// <summary>
    /// More than one service going picks the shared MyDisney wording.
    /// </summary>
    public static string Body(ServiceId service) => Sharing(service).Count <= 1
        ? $"Broadcast signs out of {service.Name} on this PC. Its recordings wait until you connect again, maybe with another account."
        : "Broadcast signs out of your MyDisney account on this PC, so Disney+, Hulu and ESPN+ disconnect together. Their recordings wait until you connect again, maybe with another account.";
}
