namespace Broadcast.Core;

/// <summary>
/// The words a service gets, and what its Detail says.
///
/// The same words on every screen: "Ready", "Signed out", "Not connected", "Coming soon".
///
/// A screen quotes the word rather than restating the same decision with its own words.
/// Shared so the screens can't drift apart.
/// </summary>
public static class ServiceWords
{
	/// <summary>
	/// <see cref="ServiceRow.Kind"/>'s word, in the one place the apps share.
	/// </summary>
	public static string Status(ServiceRow.Kind status) => status switch
	{
		ServiceRow.Kind.Connected or ServiceRow.Kind.Free => "Ready",
		ServiceRow.Kind.Reconnect => "Signed out",
		ServiceRow.Kind.Connect => "Not connected",
		_ => "Coming soon",
	};

	/// <summary>
	/// Whether the service signs in with a MyDisney account rather than its own page: Hulu, Disney+
	/// and ESPN+. <see cref="SignIn"/> keys off this.
	/// </summary>
	public static bool SignsInWithMyDisney(ServiceId service) =>
		service == ServiceId.Hulu || service == ServiceId.DisneyPlus || service == ServiceId.EspnPlus;

	/// <summary>
	/// How this service signs in.
	///
	/// <code>
	/// Is it among Hulu, Disney+ and ESPN+ (SignsInWithMyDisney)?
	///   Yes -> name + " signs in with your MyDisney account, on Disney's own page. Broadcast never sees your password."
	///   No  -> "You sign in on " + name + "'s own page. Broadcast never sees your password."
	/// </code>
	/// </summary>
	public static string SignIn(ServiceId service) =>
		SignsInWithMyDisney(service)
			? $"{service.Name} signs in with your MyDisney account, on Disney's own page. Broadcast never sees your password."
			: $"You sign in on {service.Name}'s own page. Broadcast never sees your password.";

	/// <summary>
	/// What the mini row shows under this service's name, chosen by its status.
	/// <see cref="SignIn"/> is the formula the connect and reconnect lines lean on.
	///
	/// <code>
	/// status = Connected:  "Pick anything from " + name + " on your iPhone, the web or here, and it records to your library."
	/// status = Free:       "Nothing to sign in to. Pick anything from " + name + " and it records to your library."
	/// status = Reconnect:  name + " signed you out, so its recordings are waiting. " + signIn
	/// status = Connect:    "Connect it once and anything you pick from " + name + " records to your library. " + signIn
	/// otherwise:           "Broadcast can't record " + name + " yet. We'll email you as soon as you can connect it."
	/// </code>
	/// </summary>
	public static string Detail(ServiceRow row)
	{
		// A name missing from ServiceId's table is spelt out from Raw, so "some_service" reads
		// "Some Service".
		var name = row.Service.Name;
		// Any status not matched here, ComingSoon or a member added later, gets the can't-record
		// line, just as Status words it "Coming soon". Only Reconnect and Connect append SignIn,
		// so the MyDisney wording for Hulu, Disney+ and ESPN+ follows SignsInWithMyDisney.
		return row.Status switch
		{
			ServiceRow.Kind.Connected =>
				$"Pick anything from {name} on your iPhone, the web or here, and it records to your library.",
			ServiceRow.Kind.Free =>
				$"Nothing to sign in to. Pick anything from {name} and it records to your library.",
			ServiceRow.Kind.Reconnect =>
				$"{name} signed you out, so its recordings are waiting. {SignIn(row.Service)}",
			ServiceRow.Kind.Connect =>
				$"Connect it once and anything you pick from {name} records to your library. {SignIn(row.Service)}",
			_ =>
				$"Broadcast can't record {name} yet. We'll email you as soon as you can connect it.",
		};
	}

	/// <summary>
	/// What a click does, or no click at all.
	///
	/// <code>
	/// status = Connect:   "Connect " + name
	/// status = Reconnect: "Reconnect " + name
	/// otherwise: nothing
	/// </code>
	/// </summary>
	public static string? Action(ServiceRow row) => row.Status switch
	{
		ServiceRow.Kind.Connect => $"Connect {row.Service.Name}",
		ServiceRow.Kind.Reconnect => $"Reconnect {row.Service.Name}",
		_ => null,
	};
}
