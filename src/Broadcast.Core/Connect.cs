namespace Broadcast.Core;

// A single place to decide whether a service connection still needs a step. Both connect
// flows, the Windows dialog and the Linux library will read it instead of repeating the
// checks, which is what let them drift apart.

/// <summary>Where a connection currently is. Connecting and save failures are the app's.</summary>
public enum ConnectStage
{
    /// <summary>More than one unlocked profile and none chosen yet.</summary>
    ChooseProfile,
    /// <summary>
    /// Set when at most one profile is unlocked, so the picker never appears. Locked profiles never
    /// count toward that, however many there are. With no unlocked profile, Done still comes with
    /// no chosen profile, so Done alone does not mean a profile was picked.
    /// </summary>
    Done,
}

/// <summary>What the app was doing when it began connecting. Decides the one question:
/// whether a chosen profile is saved when the connection completes.</summary>
public enum ConnectOrigin
{
    /// <summary>Signing in because a recording needs it.</summary>
    WhenNeeded,
    /// <summary>A deliberate Connect. The chosen profile is saved on completion.</summary>
    Connect,
    /// <summary>Opening the browser for a system that needs the web, rather than the service
    /// asking. The sign-in runs in the background and the chosen profile is saved on completion,
    /// the same as a deliberate Connect.</summary>
    Web,
}

/// <summary>The words a connection flow speaks, once, on every platform.</summary>
public static class ConnectWords
{
    /// <summary>The picker's title.</summary>
    public const string ChooseTitle = "Choose the Profile We Record From";

    /// <summary>What the picker says about a kid-only profile.</summary>
    public const string KidsLine = "Only kids' titles can be recorded";

    /// <summary>What the picker says about a profile that needs its PIN.</summary>
    public const string LockedLine = "PIN locked";

    /// <summary>What the picker says about shared accounts.</summary>
    public static string? SharedLine(ServiceId service) =>
        service == ServiceId.DisneyPlus ? "Hulu is included: it signs in with the same MyDisney account."
        : service == ServiceId.Hulu ? "Disney+ is included: it signs in with the same MyDisney account."
        : null;

    /// <summary>The primary button, naming the profile it will use.</summary>
    public static string RecordFrom(string name) => "Record from " + name;

    /// <summary>What the picker says when the choice could not be saved.</summary>
    public const string ProfileNotSaved = "Couldn't save the profile. Try again.";

    /// <summary>"You're signed in to Netflix. Recordings play as this profile, so..."</summary>
    public static string ChooseLine(ServiceId service) =>
        "You're signed in to " + service.Name + ". Recordings play as this profile, so pick the one" +
        " whose shows you want.";

    /// <summary>"Netflix Is Connected". The finished state while the browser stays open.</summary>
    public static string ConnectedTitle(ServiceId service) => service.Name + " Is Connected";

    /// <summary>Says the account has been confirmed.</summary>
    public const string AccountConfirmed = "Account confirmed";

    /// <summary>"Profile chosen: " and the profile's name. The finished state inside the app.</summary>
    public static string ProfileChosen(string name) => "Profile chosen: " + name;

    /// <summary>"Ready to record from Netflix".</summary>
    public static string Ready(ServiceId service) => "Ready to record from " + service.Name;
}
