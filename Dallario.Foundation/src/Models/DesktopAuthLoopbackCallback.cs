/*
 * Loopback callback data; Error and ErrorDescription default to null when not supplied.
 */
namespace Dallario.Models;

public sealed record DesktopAuthLoopbackCallback(
    string RequestPath,
    string AuthAttemptId,
    string State,
    string CallbackCode,
    string? Error = null,
    string? ErrorDescription = null);
