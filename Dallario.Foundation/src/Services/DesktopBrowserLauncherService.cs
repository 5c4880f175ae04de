using System.Diagnostics;

namespace Dallario.Services;

/// <summary>
/// Opens browser-auth URLs with the operating-system default browser.
/// </summary>
public sealed class DesktopBrowserLauncherService
{
    private readonly Func<ProcessStartInfo, Process?> _processStarter;

    /// <summary>
    /// Creates a browser launcher. Tests may inject <paramref name="processStarter"/> to avoid
    /// launching a real browser.
    /// </summary>
    /// <param name="processStarter">Optional process starter abstraction.</param>
    public DesktopBrowserLauncherService(Func<ProcessStartInfo, Process?>? processStarter = null)
    {
        // Without an injected starter, Process.Start launches a real process.
        _processStarter = processStarter ?? Process.Start;
    }

    /// <summary>
    /// Opens <paramref name="url"/> with the operating-system default browser.
    /// </summary>
    /// <param name="url">Absolute browser-auth URL to open.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        // Cancellation is checked once, before launch. The launch itself cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // Relative strings are rejected. The normalised uri.ToString(), not the raw input, is what
        // gets opened.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            throw new InvalidOperationException("The browser-auth URL must be an absolute URI.");
        }

        using Process? process = _processStarter(
            new ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true,
            });

        return Task.CompletedTask;
    }
}
