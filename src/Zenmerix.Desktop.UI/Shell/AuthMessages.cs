using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.UI.Shell;

/// <summary>
/// Turns a domain/infrastructure <see cref="Error"/> into the sentence a human reads on the screen.
/// Pure mapping kept next to the shell (which owns the auth flow) rather than in the UI kit,
/// because it is the shell's copy; the kit only shows whatever we hand it.
/// </summary>
public static class AuthMessages
{
    /// <summary>Human-readable text for an auth/enrollment error, or a neutral fallback.</summary>
    public static string For(Error? error)
    {
        // A null error gets the same neutral fallback as an unknown code whose message is blank.
        if (error is null)
        {
            return "Something went wrong. Try again.";
        }

        // Codes are matched exactly, including case. An unrecognised code shows the error's own
        // Message, or the fallback when that is null, empty or whitespace.
        return error.Code switch
        {
            "invalid_credentials" => "Wrong email or password.",
            "locked_out" => "This account is locked after too many attempts. Try again later or ask an administrator.",
            "email_unconfirmed" => "Confirm your email address first — check your inbox for the link.",
            "offline_not_available" => "You're offline, and you haven't signed in on this till before. Connect to the internet to sign in the first time.",
            "offline_expired" => "You've been offline too long since your last online sign-in. Connect to the internet and sign in again.",
            "not_a_cashier" => "You can't use this till. Ask an administrator to give you access to the POS.",
            "invalid_pin" => AttemptsText(error),
            "pin_locked" => "Too many wrong PINs. This PIN is locked for now.",
            "pin_not_set" => "You don't have a POS PIN yet. Sign in with your password, or ask an administrator to set one.",
            "device_not_enrolled" => "This till isn't registered. Set it up again.",
            "device_revoked" => "This till was removed from your business by an administrator.",
            "wrong_tenant" => "This account doesn't belong to the business this till is registered to.",
            "server_error" => "The server had a problem. Try again in a moment.",
            "forbidden" => "This account can't register tills. It needs the \"Desktop Devices\" permission.",
            "already_enrolled" => "This computer is already registered to another business. Reset it before registering again.",
            "module_disabled" => "Desktop tills are turned off for this business. Ask ZENMERIX support to enable them.",
            "offline" => "Can't reach the server. Registering a till needs an internet connection.",
            _ => string.IsNullOrWhiteSpace(error.Message) ? "Something went wrong. Try again." : error.Message,
        };
    }

    private static string AttemptsText(Error error)
    {
        // Accepts both camelCase and PascalCase keys. A missing key or a non-integer value falls
        // back to the generic text, so the line never shows a bogus count.
        if (error.Fields is { } fields
            && (fields.TryGetValue("attemptsRemaining", out var raw) || fields.TryGetValue("AttemptsRemaining", out raw))
            && int.TryParse(raw, out var left))
        {
            // Only exactly 1 uses the singular. Any other integer, including 0, reads as plural,
            // e.g. "2" gives "Wrong PIN — 2 attempts left".
            return left == 1 ? "Wrong PIN — 1 attempt left" : $"Wrong PIN — {left} attempts left";
        }

        return "Wrong PIN — try again";
    }
}
