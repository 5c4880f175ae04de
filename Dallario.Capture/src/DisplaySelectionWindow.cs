/*
 * Lets the user pick one display from a non-empty list and returns the choice through a completion
 * delegate. The initial selection comes from the state service, which picks the primary display or
 * else the first one. Once the window is loaded and sized, the topology service builds scaled
 * view-model items, which are shown in an items control inside a desktop frame. Topology buttons
 * change the selection. Capture completes with true and cancel with false. The layout is rebuilt
 * on each host resize, and the selection marks and summary text are reapplied after every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Presents the available displays and lets the user choose the monitor to capture.
/// </summary>
public partial class DisplaySelectionWindow : Window
{
    private readonly IReadOnlyList<CaptureDisplayOption> _displays;
    /// <summary>
    /// Completion and foregrounding are delegates so the internal constructors can supply
    /// replacements; passing null keeps the defaults, which set DialogResult and call the
    /// foreground service.
    /// </summary>
    private readonly Action<DisplaySelectionWindow, bool> _completeDialogAction;
    private readonly Action<DisplaySelectionWindow> _bringToForegroundAction;
    private readonly DisplaySelectionWindowStateService _stateService = new();
    private readonly DisplaySelectionTopologyService _topologyService = new();
    private CaptureDisplayOption? _selectedDisplay;
    /// <summary>
    /// Stays empty until the topology host has a positive size, so summary updates before then find
    /// no items.
    /// </summary>
    private IReadOnlyList<DisplayTopologyItemViewModel> _topologyDisplays = Array.Empty<DisplayTopologyItemViewModel>();

    /// <summary>
    /// Initializes a new instance of the <see cref="DisplaySelectionWindow"/> class.
    /// </summary>
    /// <param name="displays">The selectable display inventory.</param>
    public DisplaySelectionWindow(IReadOnlyList<CaptureDisplayOption> displays)
        : this(displays, null, null)
    {
    }

    internal DisplaySelectionWindow(
        IReadOnlyList<CaptureDisplayOption> displays,
        Action<DisplaySelectionWindow, bool>? completeDialogAction)
        : this(displays, completeDialogAction, null)
    {
    }

    internal DisplaySelectionWindow(
        IReadOnlyList<CaptureDisplayOption> displays,
        Action<DisplaySelectionWindow, bool>? completeDialogAction,
        Action<DisplaySelectionWindow>? bringToForegroundAction)
    {
        _displays = displays ?? throw new ArgumentNullException(nameof(displays));
        if (displays.Count == 0)
        {
            throw new ArgumentException("At least one display option is required.", nameof(displays));
        }

        _completeDialogAction = completeDialogAction ?? ((window, dialogResult) => window.DialogResult = dialogResult);
        var foregroundService = new DisplaySelectionWindowForegroundService();
        _bringToForegroundAction = bringToForegroundAction ?? foregroundService.BringToForeground;

        InitializeComponent();
        // Runs before any layout exists, so the next call fills the summary from the display
        // option itself; the topology items get their selected flags later, in
        // RefreshTopologyLayout.
        _selectedDisplay = _stateService.SelectInitialDisplay(displays);
        UpdateSelectedDisplayPresentation();
        // Layout and foregrounding wait for Loaded, when the host has an actual size and the
        // window has a handle.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Gets the explicit display selected by the user.
    /// </summary>
    public CaptureDisplayOption? SelectedDisplay => _selectedDisplay;

    internal IReadOnlyList<DisplayTopologyItemViewModel> TopologyDisplays => _topologyDisplays;

    internal void RefreshTopologyLayoutForTesting() => RefreshTopologyLayout();

    private void CaptureButton_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

    private void CancelButton_Click(object sender, RoutedEventArgs e) => CompleteDialog(false);

    internal void SelectDisplayFromTopologyForTesting(CaptureDisplayOption display)
    {
        ArgumentNullException.ThrowIfNull(display);
        SelectDisplayFromTopology(display);
    }

    internal void ConfirmSelectionForTesting() => ConfirmSelection();

    internal void CancelSelectionForTesting() => CompleteDialog(false);

    private void ConfirmSelection()
    {
        // Confirmation completes the dialog only when a selection exists; otherwise the window
        // stays open.
        if (SelectedDisplay is null)
        {
            return;
        }

        CompleteDialog(true);
    }

    private void CompleteDialog(bool dialogResult) => _completeDialogAction(this, dialogResult);

    private void TopologyDisplayButton_Click(object sender, RoutedEventArgs e)
    {
        // Each topology button carries its display option in Tag; any other sender or tag is
        // ignored.
        if (sender is not FrameworkElement { Tag: CaptureDisplayOption display })
        {
            return;
        }

        SelectDisplayFromTopology(display);
    }

    private void SelectDisplayFromTopology(CaptureDisplayOption display)
    {
        // Options not in the constructor's inventory are ignored, so the selection always stays
        // within that list.
        if (!_displays.Contains(display))
        {
            return;
        }

        _selectedDisplay = display;
        UpdateSelectedDisplayPresentation();
    }

    private void UpdateSelectedDisplayPresentation()
    {
        var selectedDisplay = SelectedDisplay;
        foreach (var item in _topologyDisplays)
        {
            // Matching is by reference, so only the item wrapping the exact selected instance is
            // marked.
            item.IsSelected = ReferenceEquals(item.Display, selectedDisplay);
        }

        var topologyItem = selectedDisplay is null
            ? null
            : _topologyDisplays.FirstOrDefault(item => ReferenceEquals(item.Display, selectedDisplay));
        // Falls back to the option's own label when no topology item exists yet.
        SelectedDisplayTitleText.Text = topologyItem?.Display.DisplayLabel ?? selectedDisplay?.DisplayLabel ?? string.Empty;
        SelectedDisplayResolutionText.Text = selectedDisplay?.ResolutionDetailLabel ?? string.Empty;
        SelectedDisplayPrimaryBadge.Visibility = selectedDisplay?.IsPrimary == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        // For example, the tooltip reads "<BoundsLabel> · System name <DeviceLabel>".
        SelectedDisplaySummaryPanel.ToolTip = selectedDisplay is null
            ? null
            : $"{selectedDisplay.BoundsLabel} · {_stateService.GetDetailLabel(selectedDisplay)}";
    }

    private void UpdateTopologyDesktopFramePresentation()
    {
        if (_topologyDisplays.Count == 0)
        {
            TopologyDesktopFrame.Visibility = Visibility.Collapsed;
            return;
        }

        // The frame is the union of the item rectangles: items at left 16 and 116, each 100 wide,
        // with top 40 and height 60, give a frame at (16, 40) that is 200 by 60.
        var left = _topologyDisplays.Min(item => item.Left);
        var top = _topologyDisplays.Min(item => item.Top);
        var right = _topologyDisplays.Max(item => item.Left + item.Width);
        var bottom = _topologyDisplays.Max(item => item.Top + item.Height);

        Canvas.SetLeft(TopologyDesktopFrame, left);
        Canvas.SetTop(TopologyDesktopFrame, top);
        TopologyDesktopFrame.Width = right - left;
        TopologyDesktopFrame.Height = bottom - top;
        TopologyDesktopFrame.Visibility = Visibility.Visible;
    }

    private void RefreshTopologyLayout()
    {
        if (TopologySurfaceHost.ActualWidth <= 0 || TopologySurfaceHost.ActualHeight <= 0)
        {
            return;
        }

        // Each rebuild creates new items whose selected flags start false. The frame update and
        // the selection update must follow because they read these new items.
        _topologyDisplays = _topologyService.BuildLayout(
            _displays,
            new Size(TopologySurfaceHost.ActualWidth, TopologySurfaceHost.ActualHeight));
        TopologyItemsControl.ItemsSource = _topologyDisplays;
        UpdateTopologyDesktopFramePresentation();
        UpdateSelectedDisplayPresentation();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        RefreshTopologyLayout();
        // Runs after the first layout so the window comes forward already showing the arrangement.
        _bringToForegroundAction(this);
    }

    /// <summary>
    /// Every resize of the host replaces the layout, scaling it to the new size.
    /// </summary>
    private void TopologySurfaceHost_SizeChanged(object sender, SizeChangedEventArgs e) => RefreshTopologyLayout();
}
