/*
 * Turns the protocol's step strings into a SignInStep with StepOf, then builds the window's title
 * and per-step detail text for a service, so a parsed step feeds straight into Detail.
 */
namespace Broadcast.Core;

// What the sign-in window keeps showing while it waits. The step names are the wire protocol's values.
public static class SignInWords
{
    /// <summary>
    /// Null and any string not listed give null rather than a step.
    /// </summary>
    public static SignInStep? StepOf(string? raw) => raw switch
    {
        "signing_in" => SignInStep.SigningIn,
        "finishing" => SignInStep.Finishing,
        "needs_mydisney" => SignInStep.NeedsMyDisney,
        "checking" => SignInStep.Checking,
        "not_signed_in_yet" => SignInStep.NotSignedInYet,
        _ => null,
    };

    public static string Title(ServiceId service) => $"Sign in to {service.Name} in the window that opened";

    public static string Detail(ServiceId service, SignInStep step)
    {
        // Only read by the general SigningIn arm, because Hulu and ESPN+ match their own arms
        // first.
        var mydisney = ServiceWords.SignsInWithMyDisney(service);
        // Guarded arms must stay above the unguarded arm for the same step, or they'd never match;
        // the discard covers NotSignedInYet and any other step.
        return step switch
        {
            SignInStep.SigningIn when service == ServiceId.Hulu => "Hulu signs in with your MyDisney account, on Disney+.",
            SignInStep.SigningIn when service == ServiceId.EspnPlus => "ESPN+ signs in with your MyDisney account, on Disney+.",
            SignInStep.SigningIn => mydisney ? "Use your MyDisney account." : "It closes by itself once you're in.",
            SignInStep.Finishing => "Signed in. Finishing up…",
            SignInStep.NeedsMyDisney when service == ServiceId.DisneyPlus => "Disney+ needs your MyDisney sign-in to finish connecting.",
            SignInStep.NeedsMyDisney => $"Disney+ needs your MyDisney sign-in to finish connecting {service.Name}.",
            SignInStep.Checking => "Checking your sign-in…",
            _ => "Not signed in yet. Finish signing in in the window, then click I'm Signed In.",
        };
    }

    public static string NotConnected(ServiceId service) => $"{service.Name} isn't connected yet. Click Connect to try again.";
}
