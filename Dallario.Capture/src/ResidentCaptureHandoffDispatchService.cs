using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Coordinates successful resident capture handoff into clipboard preview and integrated editor launch.
/// </summary>
internal sealed class ResidentCaptureHandoffDispatchService
{
    private readonly Action<BitmapSource> _copyImage;
    private readonly Func<CaptureSnapshot, CaptureHandoffDescriptor> _persistSnapshot;
    private readonly Func<CaptureHandoffDescriptor, IReadOnlyList<string>> _createStillLaunchArguments;
    private readonly Func<MotionCaptureHandoffDescriptor, IReadOnlyList<string>> _createMotionLaunchArguments;
    private readonly Func<IReadOnlyList<string>, Task> _dispatchEditorArgsAsync;

    /// <summary>
    /// Initializes a resident capture handoff dispatch service.
    /// </summary>
    /// <param name="copyImage">Clipboard-copy callback.</param>
    /// <param name="persistSnapshot">Persists a still capture into a handoff descriptor.</param>
    /// <param name="createStillLaunchArguments">Creates still-capture editor arguments.</param>
    /// <param name="createMotionLaunchArguments">Creates motion-capture editor arguments.</param>
    /// <param name="dispatchEditorArgsAsync">Launches the integrated editor with the prepared arguments.</param>
    public ResidentCaptureHandoffDispatchService(
        Action<BitmapSource> copyImage,
        Func<CaptureSnapshot, CaptureHandoffDescriptor> persistSnapshot,
        Func<CaptureHandoffDescriptor, IReadOnlyList<string>> createStillLaunchArguments,
        Func<MotionCaptureHandoffDescriptor, IReadOnlyList<string>> createMotionLaunchArguments,
        Func<IReadOnlyList<string>, Task> dispatchEditorArgsAsync)
    {
        _copyImage = copyImage ?? throw new ArgumentNullException(nameof(copyImage));
        _persistSnapshot = persistSnapshot ?? throw new ArgumentNullException(nameof(persistSnapshot));
        _createStillLaunchArguments = createStillLaunchArguments ?? throw new ArgumentNullException(nameof(createStillLaunchArguments));
        _createMotionLaunchArguments = createMotionLaunchArguments ?? throw new ArgumentNullException(nameof(createMotionLaunchArguments));
        _dispatchEditorArgsAsync = dispatchEditorArgsAsync ?? throw new ArgumentNullException(nameof(dispatchEditorArgsAsync));
    }

    /// <summary>
    /// Copies a finished still capture to the clipboard and dispatches the integrated editor.
    /// </summary>
    /// <param name="snapshot">Finished still-capture snapshot.</param>
    public async Task DispatchStillCaptureAsync(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The clipboard copy happens before persisting, so the image is on the clipboard even if
        // persisting or editor launch throws.
        _copyImage(snapshot.Image);
        var descriptor = _persistSnapshot(snapshot);
        IReadOnlyList<string> arguments = _createStillLaunchArguments(descriptor);
        // The continuation stays on the captured context, so callers on the UI thread resume there
        // after the editor dispatch.
        await _dispatchEditorArgsAsync(arguments).ConfigureAwait(true);
    }

    /// <summary>
    /// Copies the final motion frame to the clipboard and dispatches the integrated editor.
    /// </summary>
    /// <param name="result">Finished motion-capture result.</param>
    public async Task DispatchMotionCaptureAsync(LiveMotionCaptureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Both the last frame and the persisted session are checked before any side effect, so a
        // bad result neither touches the clipboard nor starts the editor.
        var snapshot = result.LastFrame
            ?? throw new InvalidOperationException("A successful motion capture must expose the final frame.");
        var descriptor = result.Session?.Descriptor
            ?? throw new InvalidOperationException("A successful motion capture must expose the persisted motion session.");

        // Motion results copy only their last frame; the session was already persisted, so no
        // persist step runs here.
        _copyImage(snapshot.Image);
        IReadOnlyList<string> arguments = _createMotionLaunchArguments(descriptor);
        await _dispatchEditorArgsAsync(arguments).ConfigureAwait(true);
    }
}
