/*
 * Copies images or text to the system clipboard through WPF's Clipboard class, and retries when a
 * COM call fails with one specific HResult. CopyImage and CopyText check their input, then pass a
 * closure to ExecuteClipboardAction, which runs it up to retryCount times with a wait between
 * tries. The internal constructor can replace both copy actions, and ExecuteClipboardAction takes
 * a delay action, so retries can run without touching the real clipboard or sleeping.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dallario.Services;

public sealed class ClipboardService
{
    private const int ClipboardUnavailableHResult = unchecked((int)0x800401D0);
    internal static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(50);
    internal const int DefaultRetryCount = 5;
    private readonly Action<BitmapSource> _copyImageAction;
    private readonly Action<string> _copyTextAction;

    public ClipboardService()
        : this(null, null)
    {
    }

    internal ClipboardService(
        Action<BitmapSource>? copyImageAction,
        Action<string>? copyTextAction)
    {
        // A null argument falls back to WPF's Clipboard.SetImage or Clipboard.SetText, so the
        // public constructor always writes to the real clipboard.
        _copyImageAction = copyImageAction ?? Clipboard.SetImage;
        _copyTextAction = copyTextAction ?? Clipboard.SetText;
    }

    public void CopyImage(BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);

        ExecuteClipboardAction(() => _copyImageAction(image));
    }

    public void CopyText(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        ExecuteClipboardAction(() => _copyTextAction(text));
    }

    internal static void ExecuteClipboardAction(
        Action action,
        int retryCount = DefaultRetryCount,
        TimeSpan? retryDelay = null,
        Action<TimeSpan>? delayAction = null)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (retryCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(retryCount),
                "The retry count must be greater than zero.");
        }

        var resolvedRetryDelay = retryDelay ?? DefaultRetryDelay;
        delayAction ??= Thread.Sleep;

        COMException? lastComException = null;
        // With the default retryCount of 5, matching failures on attempts 1 to 4 each wait once,
        // and a fifth matching failure breaks out, so at most four delays happen before the
        // exception is rethrown.
        for (var attempt = 1; attempt <= retryCount; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (COMException exception)
                when (exception.HResult == ClipboardUnavailableHResult
                    && attempt < retryCount)
            {
                lastComException = exception;
                delayAction(resolvedRetryDelay);
            }
            catch (COMException exception)
                when (exception.HResult == ClipboardUnavailableHResult)
            {
                lastComException = exception;
                break;
            }
        }

        throw (Exception?)lastComException
            ?? new InvalidOperationException("The clipboard action did not complete.");
    }
}
