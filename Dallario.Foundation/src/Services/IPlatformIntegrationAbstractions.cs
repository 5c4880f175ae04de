/*
 * Declares the interfaces between services and the operating system: MP4 export of motion
 * captures, tracked processes, window enumeration, warm-start launch, and the active-window,
 * structure-enrichment and bitmap steps that ScreenCaptureService combines into a snapshot.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

internal interface IMotionMp4ExportPlatform
{
    Task ExportAsync(
        MotionMp4EncodingRequest request,
        IProgress<MotionExportProgress> progress,
        CancellationToken cancellationToken);
}

internal interface ITrackedProcess
{
    int Id { get; }
    long StartTimeUtcTicks { get; }
    string ExecutablePath { get; }

    Task KillAndWaitForExitAsync(bool entireProcessTree, CancellationToken cancellationToken);
}

public interface ISmartTargetWindowQuery
{
    IEnumerable<SmartTargetWindowInfo> EnumerateTopLevelWindows();
    IEnumerable<SmartTargetWindowInfo> EnumerateChildWindows(IntPtr parentWindowHandle);
}

public interface IWarmStartWindowHost
{
    void PrepareWarmStartLaunch();
    void FinalizeWarmStartLaunch();
}

/// <summary>
/// ScreenCaptureService refuses a zero handle, the shell window or a minimized window as the active
/// window, then captures the bounds this source reports.
/// </summary>
internal interface IScreenCaptureActiveWindowSource
{
    IntPtr GetForegroundWindow();
    IntPtr GetShellWindow();
    string GetWindowClassName(IntPtr windowHandle);
    string GetWindowTitle(IntPtr windowHandle);
    string GetProcessName(IntPtr windowHandle);
    bool IsMinimized(IntPtr windowHandle);
    Int32Rect GetWindowBounds(IntPtr windowHandle);
}

/// <summary>
/// Returns the context metadata with structure added; region and display snapshots pass no active
/// window handle, and only active-window snapshots pass one.
/// </summary>
internal interface ICaptureStructureMetadataEnricher
{
    CaptureContextMetadata Enrich(
        CaptureContextMetadata contextMetadata,
        BitmapSource captureImage,
        Int32Rect captureBounds,
        Dallario.Models.CaptureMode mode,
        DateTimeOffset capturedAt,
        IntPtr? activeWindowHandle = null);
}

/// <summary>
/// ScreenCaptureService calls this only with bounds whose width and height are both positive.
/// </summary>
internal interface IScreenCaptureBitmapProvider
{
    BitmapSource CaptureBitmap(Int32Rect region);
}
