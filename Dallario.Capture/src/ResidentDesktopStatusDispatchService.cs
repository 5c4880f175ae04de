/*
 * Sends auth, license and access state snapshots as positional, command-line style argument lists
 * to two receivers. One is the editor, reached through an injected send delegate; the other is the
 * control bridge, resolved on every dispatch. Each public method checks its snapshot, builds a
 * list with a leading flag and a status token, and passes it with its own error texts to one
 * shared routine. Editor failures are logged and do not stop the control dispatch, so the control
 * side still receives the update.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentDesktopStatusDispatchService
{
    private readonly DesktopLicenseStatePresentationService _licenseStatePresentationService;
    private readonly DesktopAccessStatePresentationService _accessStatePresentationService;
    private readonly Func<IReadOnlyList<string>, Task> _sendEditorArgsAsync;
    private readonly Func<ResidentControlBridgeDispatchService> _resolveControlBridgeDispatchService;
    private readonly Action<string, Exception> _logError;

    /// <summary>
    /// All five dependencies are required and checked eagerly, so a missing one fails at
    /// construction rather than on first dispatch.
    /// </summary>
    public ResidentDesktopStatusDispatchService(
        DesktopLicenseStatePresentationService licenseStatePresentationService,
        DesktopAccessStatePresentationService accessStatePresentationService,
        Func<IReadOnlyList<string>, Task> sendEditorArgsAsync,
        Func<ResidentControlBridgeDispatchService> resolveControlBridgeDispatchService,
        Action<string, Exception> logError)
    {
        _licenseStatePresentationService = licenseStatePresentationService
            ?? throw new ArgumentNullException(nameof(licenseStatePresentationService));
        _accessStatePresentationService = accessStatePresentationService
            ?? throw new ArgumentNullException(nameof(accessStatePresentationService));
        _sendEditorArgsAsync = sendEditorArgsAsync
            ?? throw new ArgumentNullException(nameof(sendEditorArgsAsync));
        _resolveControlBridgeDispatchService = resolveControlBridgeDispatchService
            ?? throw new ArgumentNullException(nameof(resolveControlBridgeDispatchService));
        _logError = logError ?? throw new ArgumentNullException(nameof(logError));
    }

    public Task DispatchAuthStatusAsync(DesktopAuthStateSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return DispatchStatusAsync(
            CreateAuthStatusArguments(state),
            "Dispatching auth status to Dallario.Editor failed.",
            "Auth state",
            "Dispatching auth state to Dallario.Control failed.");
    }

    public Task DispatchLicenseStatusAsync(DesktopLicenseStateSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return DispatchStatusAsync(
            CreateLicenseStatusArguments(state),
            "Dispatching license status to Dallario.Editor failed.",
            "License state",
            "Dispatching license state to Dallario.Control failed.");
    }

    public Task DispatchAccessStatusAsync(DesktopAccessStateSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return DispatchStatusAsync(
            CreateAccessStatusArguments(state),
            "Dispatching access state to Dallario.Editor failed.",
            "Access state",
            "Dispatching access state to Dallario.Control failed.");
    }

    /// <summary>
    /// The same args list goes to both receivers in order, editor first. Exceptions from the
    /// control bridge's TryDispatchAsync are not caught here and reach the caller.
    /// </summary>
    private async Task DispatchStatusAsync(
        IReadOnlyList<string> args,
        string editorErrorMessage,
        string unavailableOperationLabel,
        string controlErrorMessage)
    {
        try
        {
            await _sendEditorArgsAsync(args);
        }
        catch (Exception exception)
        {
            _logError(editorErrorMessage, exception);
        }

        // The bridge is fetched through the delegate at each call rather than cached, so the
        // instance used is whichever one the delegate returns at that moment.
        await _resolveControlBridgeDispatchService().TryDispatchAsync(
            args,
            unavailableOperationLabel,
            controlErrorMessage);
    }

    /// <summary>
    /// The list always has four positional entries. A null account label becomes an empty string so
    /// the message stays in the fourth slot, for example --auth-status, authenticated, an empty
    /// string, then the message.
    /// </summary>
    private static IReadOnlyList<string> CreateAuthStatusArguments(DesktopAuthStateSnapshot state)
    {
        return
        [
            "--auth-status",
            FormatAuthStatusToken(state.Status),
            state.AccountLabel ?? string.Empty,
            state.Message
        ];
    }

    /// <summary>
    /// License and access tokens come from the presentation services, while auth tokens are
    /// formatted locally below.
    /// </summary>
    private IReadOnlyList<string> CreateLicenseStatusArguments(DesktopLicenseStateSnapshot state)
    {
        return
        [
            "--license-status",
            _licenseStatePresentationService.CreateStatusToken(state.Status),
            state.Message
        ];
    }

    private IReadOnlyList<string> CreateAccessStatusArguments(DesktopAccessStateSnapshot state)
    {
        return
        [
            "--access-status",
            _accessStatePresentationService.CreateStatusToken(state.Kind),
            state.Message
        ];
    }

    /// <summary>
    /// Any value outside the five listed statuses, such as an undefined cast value, is sent as
    /// "unknown".
    /// </summary>
    private static string FormatAuthStatusToken(DesktopAuthStatus status)
    {
        return status switch
        {
            DesktopAuthStatus.Unauthenticated => "unauthenticated",
            DesktopAuthStatus.Authenticating => "authenticating",
            DesktopAuthStatus.Authenticated => "authenticated",
            DesktopAuthStatus.Expired => "expired",
            DesktopAuthStatus.Failed => "failed",
            _ => "unknown"
        };
    }
}
