/*
 * Holds the sign-in screen's fixed messages and turns typed input and failed requests into them.
 * The two Normalize methods return the cleaned value, or null when it breaks the rule. SendError
 * and VerifyError map a failure to one of the messages, and read any exception that isn't an
 * ApiException as no connection.
 */
namespace Broadcast.Core;

// The sign-in screen's fixed words and its rules for checking what was typed
// - standing here rather than in the view, so the rules can be tested.
public static class LoginWords
{
    public const string InvalidEmail = "Enter a valid email address.";
    public const string InvalidCode = "Enter the 6-digit code from the email.";
    public const string SendRateLimited =
        "We've sent too many codes in the last hour. Your last code may still be on its way, so check spam. Otherwise, try again in a few minutes.";
    public const string SendNotAllowed = "We can't send a code to that address right now.";
    public const string SendFailed = "We couldn't send a code. Please try again.";
    public const string CodeRejected =
        "Each code works once, for 1 hour. Check you typed the code from the latest email, or send a new one.";
    public const string VerifyRateLimited = "Too many tries. Please wait a few minutes and try again.";
    public const string VerifyFailed = "We couldn't check that code. Please try again.";
    public const string Offline = "Couldn't reach Broadcast. Check your connection and try again.";

    // Tidied here rather than in the view so the rule lives with its tests.
    public static string? NormalizeEmail(string raw)
    {
        var e = raw.Trim().ToLowerInvariant();
        return e.Length <= 254
            && System.Text.RegularExpressions.Regex.IsMatch(e, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")
            ? e
            : null;
    }

    public static string? NormalizeCode(string raw)
    {
        // Spaces and hyphens are dropped first, so "123 456" and "123-456" both become "123456".
        // Anything else must leave exactly six digits.
        var c = System.Text.RegularExpressions.Regex.Replace(raw, @"[\s-]", "");
        return System.Text.RegularExpressions.Regex.IsMatch(c, @"^\d{6}$") ? c : null;
    }

    public static string SendError(Exception error)
    {
        if (error is not ApiException api) return Offline;
        return api.Code switch
        {
            "email_address_invalid" or "validation_failed" => InvalidEmail,
            "over_email_send_rate_limit" or "over_request_rate_limit" => SendRateLimited,
            "email_address_not_authorized" or "signup_disabled" => SendNotAllowed,
            _ => SendFailed,
        };
    }

    public static string VerifyError(Exception error)
    {
        if (error is not ApiException api) return Offline;
        // The same "validation_failed" code means a bad email when sending but a rejected code
        // here.
        if (api.Code is "otp_expired" or "validation_failed") return CodeRejected;
        // A 429 status counts as rate limited even when the code names something else.
        if (api.Code == "over_request_rate_limit" || api.Status == 429) return VerifyRateLimited;
        return VerifyFailed;
    }
}
