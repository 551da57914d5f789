using System.Linq;

namespace Broadcast.Core;

/// <summary>
/// The recorder's one word about itself, everywhere the software talks about the user's own
/// recorder. One word, so a screen can't say "Ready" where another says "Off".
///
/// Kept apart from the apps for the same reason <see cref="ServiceRows"/> and
/// <see cref="ServiceWords"/> are: so it can be tested on its own.
/// </summary>
public static class RecorderStatusWords
{
	/// <summary>
	/// Which of the three states the recorder is in, in the eyes of the user.
	/// </summary>
	/// <remarks>
	/// Recording wins; otherwise any signed-out service makes it <c>NeedsYou</c>, and
	/// anything else is <c>Ready</c>.
	/// </remarks>
	public static RecorderStatus Of(bool recording, IReadOnlyList<ServiceRow> rows)
	{
		// Checked first, so an active recording shows even while a service is signed out.
		if (recording) return RecorderStatus.Recording;
		// Only Reconnect rows count. An empty list reads as Ready.
		return rows.Any(r => r.Status == ServiceRow.Kind.Reconnect)
			? RecorderStatus.NeedsYou
			: RecorderStatus.Ready;
	}

	/// <summary>
	/// The status's word, spelt once for every screen.
	///
	/// <code>
	/// Recording = "Recording"
	/// NeedsYou  = "Reconnect a Service"
	/// Ready     = "Ready to Record"
	/// </code>
	/// </summary>
	public static string Label(this RecorderStatus status) => status switch
	{
		RecorderStatus.Recording => "Recording",
		RecorderStatus.NeedsYou => "Reconnect a Service",
		_ => "Ready to Record",
	};
}

/// <summary>
/// How the recorder stands, in the user's terms.
/// </summary>
public enum RecorderStatus
{
	/// <summary>A recording is underway.</summary>
	Recording,

	/// <summary>Idle, and at least one service has been signed out.</summary>
	NeedsYou,

	/// <summary>Idle, with nothing signed out.</summary>
	Ready,

	/// <summary>Nobody is signed in on this PC, so nothing records here.</summary>
	NotRecording,
}
