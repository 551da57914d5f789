namespace Broadcast.Core;

/// <summary>
/// Something the panel is telling the viewer about, worded once.
/// </summary>
/// <remarks>
/// Each notice carries every field its wording needs.
/// </remarks>
public abstract record AppNotice
{
    /// <summary>A file is on disk to watch.</summary>
    /// <param name="Title">Name of the thing the file is of.</param>
    /// <param name="RecordingId">Which recording, for opening it later.</param>
    public sealed record RecordingReady(string Title, string RecordingId) : AppNotice;

    /// <summary>A recording that didn't succeed.</summary>
    /// <param name="Title">Name of the thing recorded.</param>
    /// <param name="Reason">Plain account of what happened, for notifications and the panel.</param>
    public sealed record RecordingFailed(string Title, string Reason) : AppNotice;

    /// <summary>
    /// Heading and Body both switch on the notice type. A type added here but left out of either
    /// switch gets an empty string there. This one carries the service so the heading can name it.
    /// </summary>
    public sealed record SignedOut(ServiceId Service) : AppNotice;

    /// <summary>A download finished.</summary>
    /// <param name="Name">Name of the thing downloaded.</param>
    /// <param name="File">Where it was saved.</param>
    public sealed record Downloaded(string Name, string File) : AppNotice;

    /// <summary>A saved row that referred to nothing, left out of the list.</summary>
    public sealed record SavedRemoved(string Title, string Message) : AppNotice;

    /// <summary>A recording is underway; the PC should stay open and plugged in.</summary>
    public sealed record KeepOpen : AppNotice;

    /// <summary>
    /// The PC is using more power than it's getting, so recording may stop.
    /// </summary>
    public sealed record PowerDrain : AppNotice;

    /// <summary>The heading.</summary>
    public string Heading => this switch
    {
        RecordingReady r => r.Title + " is ready",
        RecordingFailed f => f.Title + " didn't record",
        SignedOut s => s.Service.Name + " signed you out",
        Downloaded => "Download Complete",
        SavedRemoved r => r.Title,
        KeepOpen => "Broadcast is recording",
        PowerDrain => "Battery Running Down",
        _ => ""
    };

    /// <summary>What to do about it, or empty when there is nothing to say.</summary>
    public string Body => this switch
    {
        RecordingReady => "It's in your library. Watch it on any screen.",
        RecordingFailed f => f.Reason,
        SignedOut => "Reconnect to keep recording.",
        Downloaded d => d.Name + " is in your Downloads folder.",
        SavedRemoved r => r.Message,
        KeepOpen => "Keep your PC open and plugged in until it finishes.",
        PowerDrain => LidRules.PowerWarning,
        _ => ""
    };
}
