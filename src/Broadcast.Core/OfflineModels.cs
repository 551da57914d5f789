using System;
using System.Collections.Generic;

namespace Broadcast.Core;

/// <summary>
/// A single offline playback pass, as minted by the signaling server and relayed
/// verbatim by the BFF. The client persists these as received — the contract is
/// opaque to it.
/// <para>
/// The pass is bound to its recording (mismatch → <c>pass_mismatch</c>), a device
/// (<c>device_mismatch</c>) and a time window → <c>pass_expired</c>. The signaling
/// server holds the signing key; we verify it never. <c>PlaylistUrl</c> is
/// absolute, pointing at this same deployment by construction.
/// </para>
/// </summary>
public sealed record OfflinePass
{
    /// <summary>The recording this pass covers. The natural identity key for an offline copy.</summary>
    public string RecordingId { get; init; }

    /// <summary>The device this pass is bound to.</summary>
    public string DeviceId { get; init; }

    /// <summary>When the pass was minted (ISO string).</summary>
    public string IssuedAt { get; init; }

    /// <summary>When the pass lapses (ISO string). Past this the copy is no longer playable.</summary>
    public string ExpiresAt { get; init; }

    /// <summary>
    /// Absolute URL of the MASTER playlist for the downloaded recording — pointing
    /// at this same deployment by construction. Offline the Broadcast server is
    /// gone, so this is streamed from the BFF's local cache rather than a CDN.
    /// </summary>
    public string PlaylistUrl { get; init; }

    /// <summary>
    /// Total bytes the pack occupies when streamed, so the Library can show size.
    /// Optional: absent means "unknown", not zero.
    /// </summary>
    public long? SizeBytes { get; init; }
}

/// <summary>A single refreshed pass returned by <c>POST offline-passes</c>. Only the expiry moves; the rest of the pass is unchanged, so renewing never needs to re-download.</summary>
public sealed record RenewedOfflinePass(string RecordingId, string ExpiresAt);

/// <summary>The response to a renew sweep: the refreshed passes, plus any recording the server has since revoked.</summary>
public sealed record RenewOfflinePassesResponse(
    IReadOnlyList<RenewedOfflinePass> Passes,
    IReadOnlyList<string> Revoked);

/// <summary>
/// One offline copy as the Library shows it: what it is (so it renders with no
/// network), where its bytes sit, and how far the journey got. Persisted to a single
/// JSON document by <see cref="OfflineStore"/>, keyed on <see cref="RecordingId"/>.
/// </summary>
public sealed record OfflineCopy
{
    /// <summary>The recording this copy is for. Key: there is at most one copy per recording.</summary>
    public string RecordingId { get; init; } = "";

    /// <summary>The title the recording belongs to.</summary>
    public string TitleId { get; init; } = "";

    /// <summary>Display name of the title, for the Library row.</summary>
    public string Name { get; init; } = "";

    /// <summary>Which service the Library attributes this copy to (All 4 / Catch-up TV).</summary>
    public ServiceId Service { get; init; }

    /// <summary>Series number, when the title is a series.</summary>
    public int? Season { get; init; }

    /// <summary>Episode number within <see cref="Season"/>.</summary>
    public int? Episode { get; init; }

    /// <summary>Display name of the episode, when known.</summary>
    public string EpisodeName { get; init; }

    /// <summary>Absolute poster URL; when offline the app uses its cached copy instead.</summary>
    public string PosterUrl { get; init; }

    /// <summary>Total runtime, when known (seconds). Without it the Library cannot show progress or time left.</summary>
    public int? DurationSeconds { get; init; }

    /// <summary>
    /// Where this copy is on its journey. The user's "it isn't there yet" (<c>Downloading</c>)
    /// read and "it is saved" (<c>Ready</c>) read are different things.
    /// </summary>
    public OfflineState State { get; init; }

    /// <summary>Fraction of the pack fetched so far, 0..1. Only meaningful while <c>Downloading</c>/<c>Saving</c>.</summary>
    public double Progress { get; init; }

    /// <summary>Bytes the pack occupies, once known. Null while it is still unknown.</summary>
    public long? SizeBytes { get; init; }

    /// <summary>Pass expiry (ISO string) — the date the copy leaves the Library on its own.</summary>
    public string PassExpiresAt { get; init; }

    /// <summary>When the copy was added (for "most recently saved" ordering).</summary>
    public DateTimeOffset AddedAt { get; init; }

    /// <summary>
    /// When the copy finished saving, so Settings can show "Saved N ago". Null until
    /// it does; a record that finished writing before this field existed stays null
    /// and simply shows no date.
    /// </summary>
    public DateTimeOffset? SavedAt { get; init; }

    /// <summary>
    /// The last playback position recorded against the offline copy, in seconds, for
    /// resume. Distinct from the server's watched progress: this is a local journey,
    /// possibly made with no connection. Null until the viewer has watched anything
    /// of it offline.
    /// </summary>
    public double? PositionSeconds { get; init; }

    /// <summary>
    /// True while <see cref="PositionSeconds"/> is a local journey the viewer has not
    /// yet been able to reconcile to their watch history (saved offline, or could not
    /// write through). The next time the Broadcast service is reachable and signed
    /// in, <see cref="OfflineLibrary.SendPositions"/> sends it and clears this — so Up
    /// Next still moves the episode on, exactly as it would have online.
    /// </summary>
    public bool PositionUnsent { get; init; }

    /// <summary>
    /// True when playback of this copy was cut short and has not yet been acted on.
    /// The player closes on any error or if the web service becomes unreachable, so a
    /// truncated copy is offered again when the viewer goes back to it — while they are
    /// still offline — mirroring the streamed terminal-states flow.
    /// </summary>
    public bool Interrupted { get; init; }
}

/// <summary>
/// What the Library shows after a playback attempt that ended without finishing.
/// The same flow offered after a streamed attempt that ended badly.
/// </summary>
public sealed record OfflineNotice(string Title, string Message);
