/*
 * Runs browser-based desktop sign-in: it opens a loopback listener, asks the backend to prepare an
 * attempt with a fresh random state token and the callback URI, opens the returned browser URL,
 * waits for and validates the callback, exchanges its code for a desktop session and saves it. The
 * session, the last state snapshot and the backend client are cached in fields.
 * ResolveCurrentState lazily loads the stored session and deletes it once expired; logout and
 * activation-proof requests go through it, so they act only on an unexpired session. A flag turns
 * repeat sign-in calls into reopening the active browser URL, and failures other than caller
 * cancellation clear the stored session and return a failed snapshot.
 */
using System.Net.Http;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Coordinates generalized desktop sign-in from local session state through prepare/exchange and staged auth transitions.
/// </summary>
internal sealed class ResidentDesktopAuthWorkflowService
{
    /// <summary>
    /// Default wait for the browser callback, used when no timeout is passed to the constructor.
    /// </summary>
    private static readonly TimeSpan DefaultCallbackTimeout = TimeSpan.FromMinutes(5);

    private readonly DesktopAuthSessionStorageService _sessionStorageService;
    private readonly DesktopAuthStatePresentationService _presentationService;
    private readonly DesktopAuthLoopbackListenerService _loopbackListenerService;
    private readonly DesktopBrowserLauncherService _browserLauncherService;
    /// <summary>
    /// Factory so a supplied client is reused, while a default client is only built on the first
    /// backend call through GetBackendClientService.
    /// </summary>
    private readonly Func<DesktopAuthBackendClientService> _resolveBackendClientService;
    private readonly HostRuntimeIdentity _runtimeIdentity;
    private readonly string _hostName;
    private readonly TimeSpan _callbackTimeout;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<string> _createStateToken;

    private DesktopAuthBackendClientService? _backendClientService;
    private DesktopAuthSession? _currentSession;
    private DesktopAuthStateSnapshot? _currentState;
    /// <summary>
    /// True for the whole of StartSignInAsync and reset in its finally block; while set,
    /// ResolveCurrentState reports authenticating without touching storage.
    /// </summary>
    private bool _signInInProgress;
    /// <summary>
    /// Kept so a repeated sign-in call can reopen the same browser page instead of starting a
    /// second attempt.
    /// </summary>
    private string? _activeBrowserUrl;

    /// <summary>Initializes the workflow with optional native/service overrides used by tests and callers.</summary>
    public ResidentDesktopAuthWorkflowService(
        DesktopAuthSessionStorageService? sessionStorageService = null,
        DesktopAuthStatePresentationService? presentationService = null,
        DesktopAuthLoopbackListenerService? loopbackListenerService = null,
        DesktopAuthBackendClientService? backendClientService = null,
        DesktopBrowserLauncherService? browserLauncherService = null,
        HostRuntimeIdentity? runtimeIdentity = null,
        string? hostName = "Dallario.Capture",
        TimeSpan? callbackTimeout = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<string>? createStateToken = null)
    {
        _sessionStorageService = sessionStorageService ?? new DesktopAuthSessionStorageService();
        _presentationService = presentationService ?? new DesktopAuthStatePresentationService();
        _loopbackListenerService = loopbackListenerService ?? new DesktopAuthLoopbackListenerService();
        _browserLauncherService = browserLauncherService ?? new DesktopBrowserLauncherService();
        _resolveBackendClientService = backendClientService is null
            ? () => new DesktopAuthBackendClientService()
            : () => backendClientService;
        // The runtime identity is resolved eagerly in the constructor when none is supplied; its
        // scope token goes into every prepare request.
        _runtimeIdentity = runtimeIdentity ?? new HostRuntimeIdentityService().Resolve();
        _hostName = string.IsNullOrWhiteSpace(hostName) ? "Dallario.Capture" : hostName;
        _callbackTimeout = callbackTimeout ?? DefaultCallbackTimeout;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _createStateToken = createStateToken ?? CreateStateToken;
    }

    /// <summary>Loads and upgrades the current local session into a UI-safe state snapshot.</summary>
    public DesktopAuthStateSnapshot ResolveCurrentState()
    {
        if (_signInInProgress)
        {
            _currentState = _presentationService.CreateAuthenticating();
            return _currentState;
        }

        // Loads from storage once and then uses the cache; a null load is retried on each call
        // because ??= assigns only while the field is null.
        _currentSession ??= _sessionStorageService.Load();
        if (_currentSession is null)
        {
            _currentState = _presentationService.CreateUnauthenticated();
            return _currentState;
        }

        // Expiry is inclusive: with ExpiresAtUtc 12:00:00 and now 12:00:00 the session counts as
        // expired, is deleted, and the snapshot reports it as expired.
        if (_currentSession.ExpiresAtUtc <= _utcNow())
        {
            // Captured before the session is cleared so the expired snapshot can still name the
            // account.
            var accountLabel = _currentSession.AccountLabel;
            _sessionStorageService.Clear();
            _currentSession = null;
            _currentState = _presentationService.CreateExpired(accountLabel);
            return _currentState;
        }

        _currentState = _presentationService.CreateAuthenticated(_currentSession);
        return _currentState;
    }

    /// <summary>Runs prepare, browser launch, callback validation, exchange, and local session persistence.</summary>
    public async Task<DesktopAuthStateSnapshot> StartSignInAsync(CancellationToken cancellationToken = default)
    {
        // A second call during an attempt starts no new listener or backend attempt; it only
        // reopens the browser, which stays skipped until the prepare step has set the URL.
        if (_signInInProgress)
        {
            if (!string.IsNullOrWhiteSpace(_activeBrowserUrl))
            {
                await _browserLauncherService.OpenAsync(_activeBrowserUrl, cancellationToken);
            }

            _currentState = _presentationService.CreateAuthenticating();
            return _currentState;
        }

        _signInInProgress = true;
        _currentState = _presentationService.CreateAuthenticating();

        try
        {
            // await using disposes the listener on every exit path, including timeout, validation
            // failure and cancellation.
            await using var listener = _loopbackListenerService.Start("/auth/callback");
            // Sent to the backend in prepare and exchange and required back unchanged in the
            // callback, tying the callback to this attempt.
            var stateToken = _createStateToken();
            var prepareResponse = await GetBackendClientService().PrepareAsync(new DesktopAuthPrepareRequest(
                stateToken,
                listener.CallbackUri.ToString(),
                _hostName,
                _runtimeIdentity.ScopeToken), cancellationToken);

            _activeBrowserUrl = prepareResponse.BrowserUrl;
            await _browserLauncherService.OpenAsync(prepareResponse.BrowserUrl, cancellationToken);

            var callback = await listener.WaitForCallbackAsync(_callbackTimeout, cancellationToken);
            // Throws InvalidOperationException on any mismatch, which the general catch turns into
            // a failed snapshot.
            ValidateCallback(prepareResponse, callback, stateToken);

            // The null-forgiving use of CallbackCode is backed by ValidateCallback, which rejects
            // a blank code.
            var exchangeResponse = await GetBackendClientService().ExchangeAsync(new DesktopAuthExchangeRequest(
                prepareResponse.AuthAttemptId,
                stateToken,
                callback.CallbackCode!), cancellationToken);

            // Same inclusive expiry rule as ResolveCurrentState, so an exchange that returns an
            // already expired session is never saved.
            if (exchangeResponse.ExpiresAtUtc <= _utcNow())
            {
                _sessionStorageService.Clear();
                _currentSession = null;
                _currentState = _presentationService.CreateFailed("Sign-in completed, but the desktop session was already expired.");
                return _currentState;
            }

            _currentSession = new DesktopAuthSession(
                exchangeResponse.DesktopSessionToken,
                exchangeResponse.ClerkUserId,
                exchangeResponse.AccountLabel,
                exchangeResponse.IssuedAtUtc,
                exchangeResponse.ExpiresAtUtc);
            // Persisted before the authenticated snapshot is built, so a later load sees the same
            // session.
            _sessionStorageService.Save(_currentSession);
            _currentState = _presentationService.CreateAuthenticated(_currentSession);
            return _currentState;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Handles an OperationCanceledException raised while the caller's token is not
            // cancelled, which this code treats as the callback wait running out.
            _sessionStorageService.Clear();
            _currentSession = null;
            _currentState = _presentationService.CreateFailed("Browser sign-in timed out before the callback arrived.");
            return _currentState;
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation propagates without clearing the stored session; the finally
            // block still resets the in-progress flag.
            throw;
        }
        catch (Exception ex)
        {
            _sessionStorageService.Clear();
            _currentSession = null;
            _currentState = _presentationService.CreateFailed("Sign-in failed: " + ex.Message);
            return _currentState;
        }
        finally
        {
            // Resetting both fields here lets the next call start a new attempt whatever the
            // outcome.
            _signInInProgress = false;
            _activeBrowserUrl = null;
        }
    }

    /// <summary>Attempts backend logout for the current session and always clears the local session file.</summary>
    public async Task<DesktopAuthStateSnapshot> LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Resolving first deletes an expired session, so the backend logout is sent only for an
        // unexpired one.
        var currentSession = GetCurrentSession();
        var signedOutMessage = "Signed out.";

        if (currentSession is not null)
        {
            try
            {
                await GetBackendClientService().LogoutAsync(new DesktopAuthLogoutRequest(currentSession.DesktopSessionToken), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A backend failure only changes the message; cancellation is excluded by the
                // filter, escapes, and skips the local clearing below.
                signedOutMessage = "Signed out locally. Backend logout could not be confirmed: " + ex.Message;
            }
        }

        // Reached after a successful or failed backend call alike, so the local session is removed
        // either way.
        _sessionStorageService.Clear();
        _currentSession = null;
        _currentState = _presentationService.CreateUnauthenticated(signedOutMessage);
        return _currentState;
    }

    /// <summary>Requests a fresh activation proof using the current valid desktop session.</summary>
    public async Task<DesktopAuthActivationProofResponse> RequestActivationProofAsync(CancellationToken cancellationToken = default)
    {
        // Null when no session is stored or it has just been cleared as expired, so the request is
        // refused before any backend call.
        var currentSession = GetCurrentSession();
        if (currentSession is null)
        {
            throw new InvalidOperationException("A valid desktop session is required before an activation proof can be requested.");
        }

        return await GetBackendClientService().RequestActivationProofAsync(new DesktopAuthActivationProofRequest(
            currentSession.DesktopSessionToken), cancellationToken);
    }

    private DesktopAuthSession? GetCurrentSession()
    {
        // Called for its side effects of loading and expiry clearing; during a sign-in it returns
        // early, so the cached field is used as it stands.
        _ = ResolveCurrentState();
        return _currentSession;
    }

    private DesktopAuthBackendClientService GetBackendClientService()
    {
        _backendClientService ??= _resolveBackendClientService();
        return _backendClientService;
    }

    /// <summary>
    /// Checks in order the reported error, the attempt id, the state token and the code, throwing
    /// at the first failure so the earliest problem is what gets reported.
    /// </summary>
    private static void ValidateCallback(
        DesktopAuthPrepareResponse prepareResponse,
        DesktopAuthLoopbackCallback callback,
        string expectedStateToken)
    {
        ArgumentNullException.ThrowIfNull(prepareResponse);
        ArgumentNullException.ThrowIfNull(callback);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedStateToken);

        if (!string.IsNullOrWhiteSpace(callback.Error))
        {
            // Prefers the callback's own description and falls back to a message naming the raw
            // error value.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(callback.ErrorDescription)
                ? $"The browser-auth callback returned '{callback.Error}'."
                : callback.ErrorDescription);
        }

        // Ordinal comparison, so identifiers differing only in case or culture-specific forms are
        // rejected.
        if (!string.Equals(callback.AuthAttemptId, prepareResponse.AuthAttemptId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The browser-auth callback returned an unexpected auth attempt identifier.");
        }

        if (!string.Equals(callback.State, expectedStateToken, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The browser-auth callback state did not match the original desktop auth attempt.");
        }

        if (string.IsNullOrWhiteSpace(callback.CallbackCode))
        {
            throw new InvalidOperationException("The browser-auth callback did not include a usable callback code.");
        }
    }

    private static string CreateStateToken()
    {
        // 32 random bytes encode to 44 Base64 characters with one '=' pad; trimming the pad and
        // swapping '+' and '/' yields a 43-character URL-safe token.
        return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
