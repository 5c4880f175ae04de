/*
 * Immutable record whose only value is the desktop session token for logout.
 */
namespace Dallario.Models;

public sealed record DesktopAuthLogoutRequest(string DesktopSessionToken);
