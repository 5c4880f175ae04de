using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dallario.Models;

namespace Dallario.Services;

public sealed class DesktopAuthLoopbackListenerService
{
    public DesktopAuthLoopbackListenerLease Start(string callbackPath = "/auth/callback")
    {
        // The path is appended directly after the port, so it must begin with "/" to form a valid
        // URI.
        if (string.IsNullOrWhiteSpace(callbackPath) || !callbackPath.StartsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("The callback path must start with '/'.", nameof(callbackPath));
        }

        // Port 0 asks the OS for a free port; the real port is only known from LocalEndpoint after
        // Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(backlog: 1);

        var endpoint = (IPEndPoint)listener.LocalEndpoint;
        var callbackUri = new Uri($"http://127.0.0.1:{endpoint.Port}{callbackPath}", UriKind.Absolute);
        return new DesktopAuthLoopbackListenerLease(listener, callbackUri);
    }
}

public sealed class DesktopAuthLoopbackListenerLease : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// This caps how much of one request is buffered while searching for the end of its headers.
    /// </summary>
    private const int MaxRequestHeaderBytes = 32 * 1024;
    private readonly TcpListener _listener;
    private bool _disposed;

    internal DesktopAuthLoopbackListenerLease(TcpListener listener, Uri callbackUri)
    {
        _listener = listener ?? throw new ArgumentNullException(nameof(listener));
        CallbackUri = callbackUri ?? throw new ArgumentNullException(nameof(callbackUri));
    }

    public Uri CallbackUri { get; }

    public async Task<DesktopAuthLoopbackCallback> WaitForCallbackAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // One linked source bounds the whole wait across all connections, not each connection.
        // When the timeout expires or the caller cancels, the pending accept or read ends with
        // OperationCanceledException.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(timeout);

        while (true)
        {
            // Each connection is disposed at the end of its loop pass, so the socket closes right
            // after its single reply.
            using var client = await _listener.AcceptTcpClientAsync(timeoutCancellation.Token);
            using var stream = client.GetStream();
            string? requestLine;
            try
            {
                requestLine = await ReadRequestLineAsync(stream, timeoutCancellation.Token);
            }
            catch (IOException)
            {
                // A connection that the browser resets before its request is skipped.
                continue;
            }

            // A null line means the peer closed the connection or sent 32 KB without a blank line
            // ending the headers.
            if (string.IsNullOrWhiteSpace(requestLine))
            {
                await WriteResponseAsync(stream, 400, "Bad Request", "Invalid loopback request.", timeoutCancellation.Token);
                continue;
            }

            if (!TryParseRequestTarget(requestLine, out var requestTarget))
            {
                await WriteResponseAsync(stream, 400, "Bad Request", "Invalid loopback request.", timeoutCancellation.Token);
                continue;
            }

            if (!Uri.TryCreate($"http://127.0.0.1{requestTarget}", UriKind.Absolute, out var requestUri))
            {
                await WriteResponseAsync(stream, 400, "Bad Request", "Invalid loopback request URI.", timeoutCancellation.Token);
                continue;
            }

            // Only the path is compared, ignoring case; the port and the query do not take part in
            // the match.
            if (!string.Equals(requestUri.AbsolutePath, CallbackUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                await WriteResponseAsync(stream, 404, "Not Found", "Unknown Dallario auth callback path.", timeoutCancellation.Token);
                continue;
            }

            var query = ParseQuery(requestUri.Query);
            var callback = new DesktopAuthLoopbackCallback(
                requestUri.AbsolutePath,
                GetQueryValue(query, "auth_attempt_id"),
                GetQueryValue(query, "state"),
                GetQueryValue(query, "callback_code"),
                GetQueryValue(query, "error"),
                GetQueryValue(query, "error_description"));

            // Success needs no error and a non-blank callback code; state and attempt id are not
            // checked here and are left to the caller.
            var isSuccess = string.IsNullOrWhiteSpace(callback.Error) && !string.IsNullOrWhiteSpace(callback.CallbackCode);
            await WriteResponseAsync(
                stream,
                isSuccess ? 200 : 400,
                isSuccess ? "OK" : "Bad Request",
                isSuccess
                    ? "Dallario sign-in finished. You can close this browser window."
                    : "Dallario sign-in failed. Return to the app and try again.",
                timeoutCancellation.Token);

            // A failed callback is returned as well, so any request to the callback path ends the
            // wait.
            return callback;
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are harmless; only the first stops the listener.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _listener.Stop();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Reads 1 KB chunks until "\r\n\r\n" marks the end of the headers, then returns the first line
    /// without its CRLF. The cap is checked before each read, so up to 32 KB plus one chunk may be
    /// buffered before giving up with null. The request body is never read.
    /// </summary>
    private static async Task<string?> ReadRequestLineAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[1024];
        using var requestBuffer = new MemoryStream();

        while (requestBuffer.Length < MaxRequestHeaderBytes)
        {
            var bytesRead = await stream.ReadAsync(buffer, cancellationToken);
            if (bytesRead <= 0)
            {
                break;
            }

            requestBuffer.Write(buffer, 0, bytesRead);
            // The whole buffer is decoded again on each pass so that a terminator split across two
            // chunks is still found.
            var requestText = Encoding.ASCII.GetString(requestBuffer.ToArray());
            if (requestText.IndexOf("\r\n\r\n", StringComparison.Ordinal) >= 0)
            {
                var lineEnd = requestText.IndexOf("\r\n", StringComparison.Ordinal);
                return lineEnd >= 0
                    ? requestText[..lineEnd]
                    : null;
            }
        }

        return null;
    }

    private static bool TryParseRequestTarget(string requestLine, out string requestTarget)
    {
        requestTarget = string.Empty;
        // "GET /auth/callback?code=x HTTP/1.1" splits into three parts, and parts[1] is the
        // target. Any method other than GET, matched without regard to case, is rejected.
        var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        requestTarget = parts[1];
        return true;
    }

    private static async Task WriteResponseAsync(
        NetworkStream stream,
        int statusCode,
        string statusText,
        string responseBody,
        CancellationToken cancellationToken)
    {
        var responseBytes = Encoding.UTF8.GetBytes(responseBody);
        // Content-Length counts UTF-8 bytes rather than characters, and "Connection: close"
        // matches closing the socket after this one reply.
        var response = string.Create(
            CultureInfo.InvariantCulture,
            $"HTTP/1.1 {statusCode} {statusText}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {responseBytes.Length}\r\nConnection: close\r\n\r\n");
        var payload = Encoding.ASCII.GetBytes(response);
        // A browser that has already closed the socket gets no reply, and the wait goes on.
        try
        {
            await stream.WriteAsync(payload, cancellationToken);
            await stream.WriteAsync(responseBytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        catch (IOException)
        {
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys ignore case, and a later duplicate replaces an earlier one: "state=a&STATE=b"
        // yields "b".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return values;
        }

        var normalized = query.StartsWith("?", StringComparison.Ordinal) ? query[1..] : query;
        foreach (var pair in normalized.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex < 0)
            {
                // A key with no '=' gets an empty value, which GetQueryValue then reports as null.
                values[WebUtility.UrlDecode(pair)] = string.Empty;
                continue;
            }

            var key = WebUtility.UrlDecode(pair[..separatorIndex]);
            // WebUtility.UrlDecode also turns '+' into a space, as in form encoding.
            var value = WebUtility.UrlDecode(pair[(separatorIndex + 1)..]);
            values[key] = value;
        }

        return values;
    }

    private static string? GetQueryValue(IReadOnlyDictionary<string, string> query, string key)
    {
        // Blank and whitespace-only values count as missing, so callers only ever see null or real
        // text.
        return query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
