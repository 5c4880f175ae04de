// Stand-in for the Dallario sign-in backend that the dev channel calls at http://127.0.0.1:8787/.
// It serves the calls DesktopAuthBackendClientService makes: v1/desktop-auth/prepare, exchange,
// activation-proof and logout, and v1/device-licenses/activate, which always refuses with a policy
// denial. It issues no licence and holds no signing key.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Dallario.AuthBackendStub;

public static class AuthBackendStub
{
    public const string DefaultUrl = "http://127.0.0.1:8787";

    private sealed record PrepareRequest(string State, string LocalCallbackUrl, string HostName, string ScopeToken);

    private sealed record ExchangeRequest(string AuthAttemptId, string State, string CallbackCode);

    private sealed record SessionTokenRequest(string DesktopSessionToken);

    private sealed record Attempt(string State, string LocalCallbackUrl, string CallbackCode, DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Listens on 127.0.0.1:8787 unless a --urls argument names another address.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }

        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        var attempts = new ConcurrentDictionary<string, Attempt>();
        var sessions = new ConcurrentDictionary<string, byte>();

        app.MapPost("/v1/desktop-auth/prepare", (PrepareRequest request, HttpRequest http) =>
        {
            var attemptId = NewToken("att_");
            var expiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(10);
            attempts[attemptId] = new Attempt(request.State, request.LocalCallbackUrl, NewToken("code_"), expiresAtUtc);
            return Results.Ok(new
            {
                AuthAttemptId = attemptId,
                BrowserUrl = $"{http.Scheme}://{http.Host}/sign-in?auth_attempt_id={Uri.EscapeDataString(attemptId)}",
                ExpiresAtUtc = expiresAtUtc,
            });
        });

        // The browser page: sends the browser on to the app's local callback with the attempt id,
        // the app's state and a one-time code.
        app.MapGet("/sign-in", ([FromQuery(Name = "auth_attempt_id")] string? authAttemptId) =>
        {
            if (authAttemptId is null || !attempts.TryGetValue(authAttemptId, out var attempt))
            {
                return Results.Content("Unknown or expired sign-in attempt.", "text/plain", statusCode: 404);
            }

            var separator = attempt.LocalCallbackUrl.Contains('?') ? '&' : '?';
            return Results.Redirect(
                $"{attempt.LocalCallbackUrl}{separator}auth_attempt_id={Uri.EscapeDataString(authAttemptId)}" +
                $"&state={Uri.EscapeDataString(attempt.State)}&callback_code={Uri.EscapeDataString(attempt.CallbackCode)}");
        });

        app.MapPost("/v1/desktop-auth/exchange", (ExchangeRequest request) =>
        {
            if (!attempts.TryRemove(request.AuthAttemptId, out var attempt) ||
                attempt.State != request.State ||
                attempt.CallbackCode != request.CallbackCode ||
                attempt.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return Error(400, "invalid_grant", "The sign-in attempt is unknown, expired or does not match.");
            }

            var token = NewToken("dst_");
            sessions[token] = 0;
            var issuedAtUtc = DateTimeOffset.UtcNow;
            return Results.Ok(new
            {
                DesktopSessionToken = token,
                ClerkUserId = "user_local_stand_in",
                AccountLabel = "Local stand-in account",
                IssuedAtUtc = issuedAtUtc,
                ExpiresAtUtc = issuedAtUtc.AddHours(8),
            });
        });

        app.MapPost("/v1/desktop-auth/activation-proof", (SessionTokenRequest request) =>
            sessions.ContainsKey(request.DesktopSessionToken)
                ? Results.Ok(new { ActivationProof = NewToken("proof_"), ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(5) })
                : Error(401, "invalid_session", "The desktop session is unknown or signed out."));

        app.MapPost("/v1/desktop-auth/logout", (SessionTokenRequest request) =>
        {
            sessions.TryRemove(request.DesktopSessionToken, out _);
            return Results.NoContent();
        });

        // Licence activation is never granted here.
        app.MapPost("/v1/device-licenses/activate", () =>
            Error(403, "activation_denied", "This local stand-in does not issue device licenses.", "denied_activation"));

        return app;
    }

    private static IResult Error(int statusCode, string error, string description, string? policyDecision = null)
    {
        // Serialized with the snake_case options configured above, like every other reply.
        return Results.Json(
            new { Error = error, ErrorDescription = description, PolicyDecision = policyDecision },
            statusCode: statusCode);
    }

    private static string NewToken(string prefix)
    {
        return prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    }
}
