/*
 * Adds window-tree frames to existing capture metadata. It finds visible top-level windows that
 * overlap the captured screen rectangle, narrows them to the active window when that window is
 * among them, and otherwise keeps at most 16. For each kept window it lists up to 48 overlapping
 * child windows. Each window becomes a frame whose bounds are clipped to the capture and shifted
 * into capture-local coordinates, with a parent link and a depth. The frames and one new source
 * record are appended to copies of the existing structure lists. The input is returned unchanged
 * when the metadata is null, the bounds are empty, or no window qualifies.
 */
using System.Globalization;
using Dallario.Models;
using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Captures the top-level and child <c>HWND</c> boxes that intersect the still capture frame.
/// The enrichment is hidden post-capture metadata.
/// </summary>
internal sealed class HwndCaptureStructureMetadataService : ICaptureStructureMetadataEnricher
{
    private const string ProviderKey = "windows-hwnd-tree";
    private const string ProviderLabel = "Windows HWND Tree";
    private const string ProvenanceKind = "system-window-tree";
    /// <summary>
    /// These caps bound the work and output size. The top-level cap applies only when no active
    /// window is chosen, and the child cap applies per top-level window after filtering.
    /// </summary>
    private const int MaxTopLevelFrames = 16;
    private const int MaxChildFramesPerRoot = 48;

    private readonly ISmartTargetWindowQuery _windowQuery;
    private readonly IScreenCaptureActiveWindowSource _activeWindowSource;

    public HwndCaptureStructureMetadataService(
        ISmartTargetWindowQuery? windowQuery = null,
        IScreenCaptureActiveWindowSource? activeWindowSource = null)
    {
        // Both dependencies can be injected, and when omitted they default to the Win32 and native
        // implementations.
        _windowQuery = windowQuery ?? new Win32SmartTargetWindowQuery();
        _activeWindowSource = activeWindowSource ?? new NativeScreenCaptureActiveWindowSource();
    }

    public CaptureContextMetadata? Enrich(
        CaptureContextMetadata? contextMetadata,
        System.Windows.Media.Imaging.BitmapSource captureImage,
        Int32Rect captureBounds,
        CaptureMode mode,
        DateTimeOffset capturedAt,
        nint? activeWindowHandle = null)
    {
        _ = captureImage;

        if (contextMetadata is null || captureBounds.Width <= 0 || captureBounds.Height <= 0)
        {
            return contextMetadata;
        }

        var topLevelWindows = ResolveTopLevelWindows(captureBounds, activeWindowHandle);
        if (topLevelWindows.Count == 0)
        {
            return contextMetadata;
        }

        // The source id is built from the capture time in UTC with invariant culture, for example
        // "source-hwnd-" followed by 17 digits from year through milliseconds.
        var sourceId = string.Create(
            CultureInfo.InvariantCulture,
            $"source-hwnd-{capturedAt.UtcDateTime:yyyyMMddHHmmssfff}");
        var frames = BuildFrames(sourceId, captureBounds, topLevelWindows);
        if (frames.Count == 0)
        {
            return contextMetadata;
        }

        // The existing sources, frames and outlines are copied into new lists, so the caller's
        // Structure is never modified. A null Structure starts from empty lists, and outlines are
        // carried over unchanged.
        var sources = contextMetadata.Structure?.Sources.ToList()
            ?? [];
        var structureFrames = contextMetadata.Structure?.Frames.ToList()
            ?? [];
        var outlines = contextMetadata.Structure?.Outlines.ToList()
            ?? [];

        sources.Add(new CaptureStructureSourceMetadata(
            sourceId,
            ProviderKey,
            ProviderLabel,
            ProvenanceKind,
            capturedAt,
            "Hidden post-capture HWND tree snapshot.",
            providerVersion: null,
            contributionKinds: new[] { "frame" },
            attributes: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["captureMode"] = mode.ToString(),
                ["coordinateSpace"] = "capture-local",
                ["topLevelFrameCount"] = topLevelWindows.Count.ToString(CultureInfo.InvariantCulture),
                ["frameCount"] = frames.Count.ToString(CultureInfo.InvariantCulture)
            }));
        structureFrames.AddRange(frames);

        // The with expression copies every other property of contextMetadata and replaces only
        // Structure.
        return contextMetadata with
        {
            Structure = new CaptureStructureMetadata(sources, structureFrames, outlines)
        };
    }

    /// <summary>
    /// Windows are filtered in the order the query returns them. A zero or null active handle keeps
    /// the first 16 candidates. An active handle that was filtered out, for example because the
    /// window is minimized or does not overlap the capture, is not found and falls back to the same
    /// first 16.
    /// </summary>
    private IReadOnlyList<SmartTargetWindowInfo> ResolveTopLevelWindows(
        Int32Rect captureBounds,
        nint? activeWindowHandle)
    {
        var topLevelWindows = _windowQuery.EnumerateTopLevelWindows()
            .Where(IsFrameCandidate)
            .Where(window => TryIntersectBounds(window.Bounds, captureBounds, out _))
            .ToList();

        var targetHandle = activeWindowHandle.GetValueOrDefault();
        if (targetHandle == nint.Zero)
        {
            return topLevelWindows.Take(MaxTopLevelFrames).ToList();
        }

        var targetWindow = topLevelWindows.FirstOrDefault(window => window.Handle == targetHandle);
        // A not-found result is detected by a zero Handle on the value FirstOrDefault returns.
        if (targetWindow.Handle == nint.Zero)
        {
            return topLevelWindows.Take(MaxTopLevelFrames).ToList();
        }

        // When the active window is found, it is the only top-level window kept, and the cap does
        // not apply.
        return [targetWindow];
    }

    private IReadOnlyList<CaptureFrameMetadata> BuildFrames(
        string sourceId,
        Int32Rect captureBounds,
        IReadOnlyList<SmartTargetWindowInfo> topLevelWindows)
    {
        var frames = new List<CaptureFrameMetadata>();

        // The loop index becomes the top-level window's ordinal and is also stored on each of its
        // children as topLevelOrdinal.
        for (var ordinal = 0; ordinal < topLevelWindows.Count; ordinal++)
        {
            var topLevelWindow = topLevelWindows[ordinal];
            // The windows were already filtered for overlap, and this second check computes the
            // clipped visible rectangle.
            if (!TryIntersectBounds(topLevelWindow.Bounds, captureBounds, out var topLevelVisibleBounds))
            {
                continue;
            }

            var topLevelLocalBounds = RebaseToCaptureSpace(topLevelVisibleBounds, captureBounds);
            var topLevelFrameId = CreateFrameId("hwnd-top", topLevelWindow.Handle);
            frames.Add(CreateFrameMetadata(
                sourceId,
                topLevelWindow,
                topLevelLocalBounds,
                topLevelFrameId,
                parentFrameId: null,
                depth: 0,
                kind: "window",
                ordinal,
                topLevelOrdinal: ordinal));

            // Children pass the same candidate and overlap filters before the 48 limit is taken,
            // in enumeration order.
            var childWindows = _windowQuery.EnumerateChildWindows(topLevelWindow.Handle)
                .Where(IsFrameCandidate)
                .Where(window => TryIntersectBounds(window.Bounds, captureBounds, out _))
                .Take(MaxChildFramesPerRoot)
                .ToArray();

            if (childWindows.Length == 0)
            {
                continue;
            }

            // Grouping by handle keeps the last entry for a duplicated handle instead of letting
            // ToDictionary throw. This map is used only to walk parent chains when computing
            // depth.
            var childWindowsByHandle = childWindows
                .GroupBy(window => window.Handle)
                .ToDictionary(group => group.Key, group => group.Last());
            // Frame ids are added as children are processed, so a child whose parent appears later
            // in the array, or not at all, is linked to the top-level frame instead.
            var frameIdsByHandle = new Dictionary<nint, string>
            {
                [topLevelWindow.Handle] = topLevelFrameId
            };

            for (var childOrdinal = 0; childOrdinal < childWindows.Length; childOrdinal++)
            {
                var childWindow = childWindows[childOrdinal];
                if (!TryIntersectBounds(childWindow.Bounds, captureBounds, out var childVisibleBounds))
                {
                    continue;
                }

                var childLocalBounds = RebaseToCaptureSpace(childVisibleBounds, captureBounds);
                var childFrameId = CreateFrameId("hwnd-child", childWindow.Handle);
                frameIdsByHandle[childWindow.Handle] = childFrameId;
                frames.Add(CreateFrameMetadata(
                    sourceId,
                    childWindow,
                    childLocalBounds,
                    childFrameId,
                    ResolveParentFrameId(childWindow, topLevelWindow.Handle, topLevelFrameId, frameIdsByHandle),
                    GetDepthFromRoot(childWindow, topLevelWindow.Handle, childWindowsByHandle),
                    kind: "child-window",
                    childOrdinal,
                    ordinal));
            }
        }

        return frames;
    }

    private CaptureFrameMetadata CreateFrameMetadata(
        string sourceId,
        SmartTargetWindowInfo window,
        Int32Rect clippedBounds,
        string frameId,
        string? parentFrameId,
        int depth,
        string kind,
        int ordinal,
        int topLevelOrdinal)
    {
        // Three lookups run for every frame. The label prefers the trimmed title, then the trimmed
        // class name, and finally the process name as returned, which may be blank.
        var windowTitle = _activeWindowSource.GetWindowTitle(window.Handle);
        var processName = _activeWindowSource.GetProcessName(window.Handle);
        var windowClass = _activeWindowSource.GetWindowClassName(window.Handle);
        var displayName = !string.IsNullOrWhiteSpace(windowTitle)
            ? windowTitle.Trim()
            : !string.IsNullOrWhiteSpace(windowClass)
                ? windowClass.Trim()
                : processName;

        // originalBounds records the window's unclipped screen bounds, while the frame's own
        // bounds are clipped and capture-local.
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["windowHandle"] = FormatHandle(window.Handle),
            ["originalBounds"] = FormatBounds(window.Bounds),
            ["isVisible"] = window.IsVisible.ToString(CultureInfo.InvariantCulture),
            ["isMinimized"] = window.IsMinimized.ToString(CultureInfo.InvariantCulture),
            ["isTransparent"] = window.IsTransparent.ToString(CultureInfo.InvariantCulture),
            ["isCloaked"] = window.IsCloaked.ToString(CultureInfo.InvariantCulture),
            ["isShellWindow"] = window.IsShellWindow.ToString(CultureInfo.InvariantCulture),
            ["ordinal"] = ordinal.ToString(CultureInfo.InvariantCulture),
            ["topLevelOrdinal"] = topLevelOrdinal.ToString(CultureInfo.InvariantCulture)
        };

        if (!string.IsNullOrWhiteSpace(windowTitle))
        {
            properties["windowTitle"] = windowTitle.Trim();
        }

        if (!string.IsNullOrWhiteSpace(processName))
        {
            properties["processName"] = processName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(windowClass))
        {
            properties["windowClass"] = windowClass.Trim();
        }

        return new CaptureFrameMetadata(
            frameId,
            sourceId,
            clippedBounds,
            kind,
            confidence: 1.0,
            label: displayName,
            parentFrameId: parentFrameId,
            depth: depth,
            tags: ["hwnd", kind, depth == 0 ? "top-level" : "child"],
            attributes: properties);
    }

    /// <summary>
    /// A window qualifies only if it has a non-zero handle, is visible, not minimized, transparent,
    /// cloaked or a shell window, and has a positive width and height.
    /// </summary>
    internal static bool IsFrameCandidate(SmartTargetWindowInfo window)
    {
        return window.Handle != nint.Zero
            && window.IsVisible
            && !window.IsMinimized
            && !window.IsTransparent
            && !window.IsCloaked
            && !window.IsShellWindow
            && window.Bounds.Width > 0
            && window.Bounds.Height > 0;
    }

    /// <summary>
    /// Right and bottom edges are exclusive, so rectangles that only touch do not intersect. For
    /// example, (0,0,100,100) and (50,20,200,50) give left 50, top 20, right 100 and bottom 70,
    /// which yields (50,20,50,50).
    /// </summary>
    private static bool TryIntersectBounds(
        Int32Rect first,
        Int32Rect second,
        out Int32Rect intersection)
    {
        var left = Math.Max(first.X, second.X);
        var top = Math.Max(first.Y, second.Y);
        var right = Math.Min(first.X + first.Width, second.X + second.Width);
        var bottom = Math.Min(first.Y + first.Height, second.Y + second.Height);

        if (right <= left || bottom <= top)
        {
            intersection = Int32Rect.Empty;
            return false;
        }

        intersection = new Int32Rect(left, top, right - left, bottom - top);
        return true;
    }

    /// <summary>
    /// Only the origin moves. For example, (150,120,40,30) with a capture at (100,100) becomes
    /// (50,20,40,30).
    /// </summary>
    private static Int32Rect RebaseToCaptureSpace(Int32Rect rect, Int32Rect captureBounds)
    {
        return new Int32Rect(
            rect.X - captureBounds.X,
            rect.Y - captureBounds.Y,
            rect.Width,
            rect.Height);
    }

    /// <summary>
    /// A direct child of the root has depth 1, and each intermediate ancestor adds one. The walk
    /// stops at a zero handle, at the root, or at a parent missing from the filtered children, and
    /// that missing parent still counts. For example, C under B under the root gives depth 2.
    /// </summary>
    private static int GetDepthFromRoot(
        SmartTargetWindowInfo window,
        nint rootHandle,
        IReadOnlyDictionary<nint, SmartTargetWindowInfo> windowsByHandle)
    {
        var depth = 1;
        var parentHandle = window.ParentHandle;
        while (parentHandle != nint.Zero && parentHandle != rootHandle)
        {
            depth++;
            if (!windowsByHandle.TryGetValue(parentHandle, out var parentWindow))
            {
                break;
            }

            parentHandle = parentWindow.ParentHandle;
        }

        return depth;
    }

    /// <summary>
    /// The frame links to the parent's frame id when the parent was already processed in this pass,
    /// and otherwise falls back to the top-level frame.
    /// </summary>
    private static string? ResolveParentFrameId(
        SmartTargetWindowInfo window,
        nint topLevelHandle,
        string topLevelFrameId,
        IReadOnlyDictionary<nint, string> frameIdsByHandle)
    {
        if (window.ParentHandle == nint.Zero || window.ParentHandle == topLevelHandle)
        {
            return topLevelFrameId;
        }

        return frameIdsByHandle.TryGetValue(window.ParentHandle, out var parentFrameId)
            ? parentFrameId
            : topLevelFrameId;
    }

    /// <summary>
    /// The handle is written in uppercase hexadecimal without a prefix, so handle 0x1A2B with
    /// prefix "hwnd-child" gives "hwnd-child-1A2B".
    /// </summary>
    private static string CreateFrameId(string prefix, nint handle)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{prefix}-{handle.ToInt64():X}");
    }

    private static string FormatHandle(nint handle)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"0x{handle.ToInt64():X}");
    }

    /// <summary>
    /// The output is "X,Y,Width,Height", with no spaces, written using invariant culture.
    /// </summary>
    private static string FormatBounds(Int32Rect bounds)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{bounds.X},{bounds.Y},{bounds.Width},{bounds.Height}");
    }
}
