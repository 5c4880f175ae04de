/*
 * Builds the status snapshots and sign-in button text that the desktop UI shows at each stage of
 * browser sign-in. The Create* methods turn a status, plus an optional message, account label or
 * session, into a DesktopAuthStateSnapshot carrying display-ready text. CreateActionLabel and
 * CreateActionToolTip read a snapshot's Status and AccountLabel back to pick the button caption
 * and tooltip. The class keeps no state, so its methods can be called in any order.
 */
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class DesktopAuthStatePresentationService
{
    public DesktopAuthStateSnapshot CreateUnknown()
    {
        return new DesktopAuthStateSnapshot(
            DesktopAuthStatus.Unknown,
            "Auth: checking the desktop session.");
    }

    /// <summary>
    /// A null, empty or whitespace message falls back to the default text, so callers can pass an
    /// error string straight through without checking it first.
    /// </summary>
    public DesktopAuthStateSnapshot CreateUnauthenticated(string? message = null)
    {
        return new DesktopAuthStateSnapshot(
            DesktopAuthStatus.Unauthenticated,
            string.IsNullOrWhiteSpace(message) ? "Not signed in." : message);
    }

    public DesktopAuthStateSnapshot CreateAuthenticating()
    {
        return new DesktopAuthStateSnapshot(
            DesktopAuthStatus.Authenticating,
            "Waiting for browser sign-in.");
    }

    public DesktopAuthStateSnapshot CreateAuthenticated(DesktopAuthSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A blank label falls back to the session's user id, so the message and the stored
        // AccountLabel show the id instead of nothing.
        string accountLabel = string.IsNullOrWhiteSpace(session.AccountLabel)
            ? session.ClerkUserId
            : session.AccountLabel;

        // The "t" format gives a short local time in the current culture, such as 17:30 or 5:30
        // PM, while the snapshot still stores the UTC value.
        string expiresAtLocal = session.ExpiresAtUtc
            .ToLocalTime()
            .ToString("t", CultureInfo.CurrentCulture);

        return new DesktopAuthStateSnapshot(
            DesktopAuthStatus.Authenticated,
            $"Signed in as {accountLabel}. Expires {expiresAtLocal}.",
            accountLabel,
            session.ExpiresAtUtc);
    }

    /// <summary>
    /// The label only changes the wording; it is passed into the snapshot even when blank.
    /// </summary>
    public DesktopAuthStateSnapshot CreateExpired(string? accountLabel = null)
    {
        return new DesktopAuthStateSnapshot(
            DesktopAuthStatus.Expired,
            string.IsNullOrWhiteSpace(accountLabel)
                ? "The desktop session expired. Sign in again."
                : $"The desktop session for {accountLabel} expired. Sign in again.",
            accountLabel);
    }

    public DesktopAuthStateSnapshot CreateFailed(string message, string? accountLabel = null)
    {
        // There is no default failure text, so a blank message throws instead of producing an
        // empty status line.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        return new DesktopAuthStateSnapshot(DesktopAuthStatus.Failed, message, accountLabel);
    }

    public string CreateActionLabel(DesktopAuthStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Every status not listed, including Expired and Failed, offers "Sign in".
        return snapshot.Status switch
        {
            DesktopAuthStatus.Authenticating => "Working...",
            DesktopAuthStatus.Authenticated => "Sign out",
            _ => "Sign in",
        };
    }

    public string CreateActionToolTip(DesktopAuthStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // This switch must stay in step with CreateActionLabel so that the tooltip describes the
        // action the caption names.
        return snapshot.Status switch
        {
            DesktopAuthStatus.Authenticating => "Browser sign-in is already in progress.",
            DesktopAuthStatus.Authenticated => string.IsNullOrWhiteSpace(snapshot.AccountLabel)
                ? "Sign out of the current desktop session."
                : $"Sign out {snapshot.AccountLabel} from the current desktop session.",
            _ => "Open the system browser and sign in.",
        };
    }
}
