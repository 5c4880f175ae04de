/*
 * Collects optional overrides used when composing the editor window: service instances, storage
 * directories, and delegates that stand in for dialogs, message boxes, mouse position lookup, OCR
 * and motion export. All properties are init-only, so an options instance is fixed once it is
 * built. Most properties default to null, which leaves the choice of fallback to whatever consumes
 * the options.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed record EditorWindowCompositionOptions
{
    public CaptureHostClientService? CaptureHostClient { get; init; }

    public HostProcessClientService? ControlHostClient { get; init; }

    public string? HotkeySettingsDirectoryOverride { get; init; }

    public ClipboardService? ClipboardService { get; init; }

    public string? StillSessionDirectoryOverride { get; init; }

    /// <summary>
    /// Dialog delegates take the dialog and an optional owner and return the nullable bool a dialog
    /// result uses.
    /// </summary>
    public Func<SaveFileDialog, Window?, bool?>? ShowSaveFileDialog { get; init; }

    public Func<OpenFileDialog, Window?, bool?>? ShowOpenFileDialog { get; init; }

    public Func<Window?, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? ShowMessageBox { get; init; }

    public Func<MouseEventArgs, IInputElement?, Point>? ResolveMousePosition { get; init; }

    public Func<BitmapSource, Task<OcrExtractionResult>>? ExtractTextAsync { get; init; }

    /// <summary>
    /// The GIF and frame-based MP4 exporters share one parameter shape: frames, output path, two
    /// integers, optional progress and a cancellation token.
    /// </summary>
    public Func<IReadOnlyList<BitmapSource>, string, int, int, IProgress<MotionExportProgress>?, CancellationToken, Task<AnimatedGifExportResult>>? ExportGifAsync { get; init; }

    public Func<IReadOnlyList<BitmapSource>, string, int, int, IProgress<MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>>? ExportMp4FramesAsync { get; init; }

    public Func<MotionCaptureSession, string, int, IProgress<MotionExportProgress>?, CancellationToken, Task<MotionMp4ExportResult>>? ExportActiveMp4Async { get; init; }

    public MotionMp4ExportService? MotionMp4ExportService { get; init; }

    public string? CustomAnnotationStyleDirectoryOverride { get; init; }

    public string? EditorWindowPlacementDirectoryOverride { get; init; }

    public string? RecentWorkspaceDirectoryOverride { get; init; }

    /// <summary>
    /// Unlike the other service members, this is never null by default: each options instance gets
    /// its own new placement service unless one is supplied.
    /// </summary>
    public EditorWindowPlacementService EditorWindowPlacementService { get; init; } = new();

    /// <summary>
    /// Non-null default used as the guide document title when none is given.
    /// </summary>
    public string GuideDocumentTitle { get; init; } = "Dallario Guide";

    public Action<WorkflowStatus>? ApplyWorkflowStatus { get; init; }
}
