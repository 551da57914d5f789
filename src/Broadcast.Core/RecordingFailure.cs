using System.Text.RegularExpressions;

namespace Broadcast.Core;

/// <summary>
/// What went wrong with a recording, said in words a person can act on.
/// </summary>
public static class RecordingFailure
{
    /// <summary>
    /// One reason per wording a failure can come in, and what to say about it.
    /// Ordered, because a message can match more than one, and
    /// <see cref="Reason"/> takes the first that fits.
    /// </summary>
    internal const string SignedOut = "^(needs_login|needs_sign_in)$|^Signed out of |sign-in expired";
    /// <summary>
    /// Kept as a named constant because NeedsReconnect matches it directly, so editing it changes
    /// both the message and the reconnect check.
    /// </summary>
    internal const string ConfirmAccount = "^needs_verification$|needs you to confirm your account";

    /// <summary>
    /// NotOnService reads index 2 (couldn't find) and index 6 (not in plan) by position, so
    /// inserting or reordering entries changes what it reports.
    /// </summary>
    internal static readonly (string Pattern, bool IgnoreCase, Func<string, string> Say)[] Reasons =
    {
        (SignedOut, true,         s => $"Signed out of {s}"),
        (ConfirmAccount, true,    s => $"Confirm your {s} account"),
        ("^(not_found_on_service|bad_title_id)$|^We couldn't find |\\bnot found\\b", true,
                                  s => $"Couldn't find it on {s}"),
        ("^not_released$|isn't on .+ yet$", false,
                                  s => $"Wasn't on {s} yet"),
        ("^profile_locked$", false, s => $"Your {s} profile is locked"),
        ("^profile_not_found$|profile", true, s => $"Couldn't find your {s} profile"),
        ("isn't in your .+ plan\\b", true, s => $"Not in your {s} plan"),
        ("^not_available$|not.?available|no longer|\\bnot on\\b", true,
                                  s => $"Not on {s} right now"),
        ("^player_did_not_start$", false, s => $"{s} didn't start playing it"),
        ("^(playback_error|stalled|left_player)$|playback error", true,
                                  s => $"{s} stopped playing it"),
        ("^deadline$", false,     _ => "Took too long to record"),
        ("^black screen ", false, s => $"{s} showed a black screen"),
        ("^video frozen ", false, _ => "The picture froze"),
        ("^silent for ", false,   _ => "No sound came through"),
        ("^short by ", false,     _ => "Stopped before the end"),
        ("^resolution .+ is below ", false, _ => "The picture was too low quality"),
        ("grew past the .+ limit", false, _ => "Too long for one recording"),
        ("isn't in your .+ lineup", true, s => $"Not in your {s} lineup anymore"),
        ("when this aired", false, _ => "Missed when it aired"),
        ("during this recording|stopped while processing", false,
                                  _ => "Stopped partway through"),
    };

    public const string Unknown = "Couldn't record";

    /// <summary>What to say for the given error. "Couldn't record" when none
    /// of the wordings are in it.</summary>
    public static string Reason(string? error, string service)
    {
        var i = Find(error);
        return i < 0 ? Unknown : Reasons[i].Say(service);
    }

    /// <summary>Signed-out and not-confirmed both mean one thing to do:
    /// sign in again.</summary>
    public static bool NeedsReconnect(string? error)
    {
        // This checks the two patterns directly rather than through Find. They are entries 0 and
        // 1, so it agrees with Reason for the same text.
        var e = FailedText(error);
        return Matches(e, SignedOut, ignoreCase: true)
            || Matches(e, ConfirmAccount, ignoreCase: true);
    }

    /// <summary>
    /// Whether the failure says the show couldn't be found on the service or
    /// isn't in the plan.
    /// </summary>
    public static bool NotOnService(string? error) => Find(error) is 2 or 6;

    /// <summary>Which reason says what's wrong with it; -1 when none of them
    /// do.</summary>
    private static int Find(string? error)
    {
        // Null or blank input gives -1 and so Unknown. For example, "gave up after 3 attempts:
        // needs_login" is reduced to "needs_login", which gives "Signed out of {service}".
        var e = FailedText(error);
        return e.Length == 0
            ? -1
            : Array.FindIndex(Reasons, r => Matches(e, r.Pattern, r.IgnoreCase));
    }

    /// <summary>
    /// .NET's ECMAScript option may be combined only with IgnoreCase or Multiline; adding any other
    /// option throws.
    /// </summary>
    private static bool Matches(string text, string pattern, bool ignoreCase) =>
        Regex.IsMatch(text, pattern, RegexOptions.ECMAScript | (ignoreCase ? RegexOptions.IgnoreCase : 0));

    /// <summary>What failed there, without the words for how many times we
    /// tried first.</summary>
    private static string FailedText(string? error) => Regex.Replace((error ?? "").Trim(), @"^gave up after \d+ attempts: ", "");
}
