/*
 * Sends JSON requests to the desktop auth backend and turns failures into typed exceptions. Each
 * public call posts to a fixed relative path under a base URI that is resolved once, in the
 * constructor. The precedence is the HttpClient's BaseAddress, then an explicit URL, then the
 * authority service's environment and channel rules. A successful response is deserialised into
 * the response type, though logout reads nothing back. A failed one has its body read and parsed
 * as an error object where possible, and then it is thrown as DesktopAuthBackendException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// The explicit JsonPropertyName attributes fix the wire names of the error object, whatever naming
/// policy the serializer options use.
/// </summary>
internal sealed record DesktopAuthBackendErrorBody(
    [property: System.Text.Json.Serialization.JsonPropertyName("error")]
    string? Error,
    [property: System.Text.Json.Serialization.JsonPropertyName("error_description")]
    string? ErrorDescription,
    [property: System.Text.Json.Serialization.JsonPropertyName("policy_decision")]
    string? PolicyDecision);

/// <summary>
/// Carries the raw body beside the parsed error fields, so callers can branch on ErrorCode or
/// PolicyDecision and still see bodies that were not JSON.
/// </summary>
public sealed class DesktopAuthBackendException(
    string message,
    System.Net.HttpStatusCode statusCode,
    string relativePath,
    string responseBody,
    string? errorCode = null,
    string? errorDescription = null,
    string? policyDecision = null) : InvalidOperationException(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
    public string RelativePath { get; } = relativePath;
    public string ResponseBody { get; } = responseBody;
    public string? ErrorCode { get; } = errorCode;
    public string? ErrorDescription { get; } = errorDescription;
    public string? PolicyDecision { get; } = policyDecision;
}

public sealed class DesktopAuthBackendClientService
{
    /// <summary>
    /// These options are shared by requests, responses and error bodies: a property named
    /// CallbackCode travels as "callback_code".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    public const string BaseUrlEnvironmentVariableName = "DALLARIO_AUTH_BACKEND_BASE_URL";

    public DesktopAuthBackendClientService(
        HttpClient? httpClient = null,
        string? baseUrl = null,
        Func<string, string?>? readEnvironmentVariable = null,
        DallarioChannelService? channelService = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        // The base URI is fixed here, so environment changes after construction do not move an
        // existing instance.
        _baseUri = ResolveBaseUri(_httpClient.BaseAddress, baseUrl, readEnvironmentVariable, channelService);
    }

    public Task<DesktopAuthPrepareResponse> PrepareAsync(
        DesktopAuthPrepareRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostJsonAsync<DesktopAuthPrepareRequest, DesktopAuthPrepareResponse>(
            "v1/desktop-auth/prepare",
            request,
            cancellationToken);
    }

    public Task<DesktopAuthExchangeResponse> ExchangeAsync(
        DesktopAuthExchangeRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostJsonAsync<DesktopAuthExchangeRequest, DesktopAuthExchangeResponse>(
            "v1/desktop-auth/exchange",
            request,
            cancellationToken);
    }

    public Task<DesktopAuthActivationProofResponse> RequestActivationProofAsync(
        DesktopAuthActivationProofRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostJsonAsync<DesktopAuthActivationProofRequest, DesktopAuthActivationProofResponse>(
            "v1/desktop-auth/activation-proof",
            request,
            cancellationToken);
    }

    public Task<DeviceLicenseActivationResponse> ActivateDeviceLicenseAsync(
        DeviceLicenseActivationRequest request,
        CancellationToken cancellationToken = default)
    {
        return PostJsonAsync<DeviceLicenseActivationRequest, DeviceLicenseActivationResponse>(
            "v1/device-licenses/activate",
            request,
            cancellationToken);
    }

    public async Task LogoutAsync(
        DesktopAuthLogoutRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Logout is posted directly rather than through PostJsonAsync, because a success needs no
        // response body.
        using var response = await _httpClient.PostAsJsonAsync(
            new Uri(_baseUri, "v1/desktop-auth/logout"),
            request,
            SerializerOptions,
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The label differs from the generic "Desktop auth request" only in the exception message.
        throw CreateRequestException("v1/desktop-auth/logout", response.StatusCode, body, "Desktop auth logout");
    }

    private async Task<TResponse> PostJsonAsync<TRequest, TResponse>(
        string relativePath,
        TRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(request);

        using var response = await _httpClient.PostAsJsonAsync(
            new Uri(_baseUri, relativePath),
            request,
            SerializerOptions,
            cancellationToken);

        // On failure the body is read before throwing, so the exception can keep it even when it
        // is not valid JSON.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw CreateRequestException(relativePath, response.StatusCode, body, "Desktop auth request");
        }

        // A body that is the JSON literal null deserialises to null here, and that case is
        // rejected below instead of returning null to callers.
        var payload = await response.Content.ReadFromJsonAsync<TResponse>(SerializerOptions, cancellationToken);
        if (payload is null)
        {
            throw new InvalidOperationException(
                $"Desktop auth request '{relativePath}' returned an empty JSON body.");
        }

        return payload;
    }

    private static DesktopAuthBackendException CreateRequestException(
        string relativePath,
        System.Net.HttpStatusCode statusCode,
        string responseBody,
        string operationLabel)
    {
        var parsedError = TryParseErrorBody(responseBody);

        // The message prefers the parsed description. For example, status 403 with
        // error_description "denied" gives "Desktop auth request 'v1/desktop-auth/exchange' failed
        // (403): denied"; without a description, the raw body takes its place.
        return new DesktopAuthBackendException(
            string.IsNullOrWhiteSpace(parsedError?.ErrorDescription)
                ? $"{operationLabel} '{relativePath}' failed ({(int)statusCode}): {responseBody}"
                : $"{operationLabel} '{relativePath}' failed ({(int)statusCode}): {parsedError.ErrorDescription}",
            statusCode,
            relativePath,
            responseBody,
            parsedError?.Error,
            parsedError?.ErrorDescription,
            parsedError?.PolicyDecision);
    }

    private static DesktopAuthBackendErrorBody? TryParseErrorBody(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        // Any failure while deserialising, such as an HTML error page, yields null, and the
        // message then falls back to the raw body.
        try
        {
            return JsonSerializer.Deserialize<DesktopAuthBackendErrorBody>(responseBody, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    private static Uri ResolveBaseUri(
        Uri? clientBaseAddress,
        string? baseUrl,
        Func<string, string?>? readEnvironmentVariable,
        DallarioChannelService? channelService)
    {
        // A BaseAddress already set on the supplied HttpClient overrides both the baseUrl argument
        // and the environment.
        if (clientBaseAddress is not null)
        {
            return DesktopAuthBackendAuthorityService.EnsureTrailingSlash(clientBaseAddress);
        }

        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            return DesktopAuthBackendAuthorityService.ParseAbsoluteUri(baseUrl);
        }

        // When neither a base address nor a URL is given, the environment override (Dev only) or
        // the channel default decides.
        return new DesktopAuthBackendAuthorityService(channelService, readEnvironmentVariable ?? Environment.GetEnvironmentVariable)
            .ResolveBaseUri();
    }
}
