/*
 * Code-behind for a control that shows a strip of capture history items with a header for choosing
 * several items at once. The control keeps no selection state of its own: each button click
 * becomes an event, and the owner answers by setting ItemsSource, the summaries and the Can… and
 * IsBulkSelectionModeActive properties. Whether bulk selection is on is not stored in a field but
 * read from the select-all button's visibility, and the summary and start-button visibilities are
 * worked out from that same state. Item buttons must carry their EditorCaptureHistoryStripItem in
 * Tag, because both item click handlers read it from there.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Dallario.Editor.Controls;

public partial class CaptureGalleryControl : UserControl
{
    internal event EventHandler<EditorCaptureHistoryStripItemEventArgs>? CaptureInvoked;

    internal event EventHandler<EditorCaptureHistoryStripItemEventArgs>? CaptureRemovalRequested;

    internal event EventHandler<EditorCaptureHistoryStripItemEventArgs>? CaptureBulkSelectionToggleRequested;

    internal event EventHandler? BulkSelectionStarted;

    internal event EventHandler? BulkSelectionCanceled;

    internal event EventHandler? BulkSelectionSelectAllRequested;

    internal event EventHandler? BulkSelectionClearRequested;

    internal event EventHandler? BulkSelectionRemoveRequested;

    public CaptureGalleryControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These properties hand out the named XAML elements themselves, so outside code can change
    /// them directly and bypass the visibility rules below.
    /// </summary>
    public Border GalleryHost => CaptureHistoryStripHost;

    public TextBlock SummaryTextBlock => CaptureHistoryStripSummaryText;

    public TextBlock BulkSelectionSummaryTextBlock => CaptureHistoryBulkSelectionSummaryText;

    public ItemsControl HistoryItemsControl => CaptureHistoryStripItemsControl;

    public Button BulkSelectionStartButtonElement => CaptureHistoryBulkSelectionStartButton;

    public Button BulkSelectionSelectAllButtonElement => CaptureHistoryBulkSelectionSelectAllButton;

    public Button BulkSelectionClearButtonElement => CaptureHistoryBulkSelectionClearButton;

    public Button BulkSelectionRemoveButtonElement => CaptureHistoryBulkSelectionRemoveButton;

    public Button BulkSelectionDoneButtonElement => CaptureHistoryBulkSelectionDoneButton;

    public IEnumerable? ItemsSource
    {
        get => CaptureHistoryStripItemsControl.ItemsSource;
        set => CaptureHistoryStripItemsControl.ItemsSource = value;
    }

    public string? Summary
    {
        get => CaptureHistoryStripSummaryText.Text;
        set
        {
            CaptureHistoryStripSummaryText.Text = value;
            // Null, empty or whitespace-only text collapses the block, so a missing summary takes
            // no layout space at all rather than leaving a blank gap.
            CaptureHistoryStripSummaryText.Visibility = string.IsNullOrWhiteSpace(value)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    public string? BulkSelectionSummary
    {
        get => CaptureHistoryBulkSelectionSummaryText.Text;
        set
        {
            CaptureHistoryBulkSelectionSummaryText.Text = value;
            // The text is stored even while the mode is off; SetBulkSelectionModeActive checks the
            // stored text again, so a summary set early appears once the mode turns on.
            CaptureHistoryBulkSelectionSummaryText.Visibility = IsBulkSelectionModeActive && !string.IsNullOrWhiteSpace(value)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    public Visibility GalleryVisibility
    {
        get => CaptureHistoryStripHost.Visibility;
        set => CaptureHistoryStripHost.Visibility = value;
    }

    public bool CanStartBulkSelection
    {
        get => CaptureHistoryBulkSelectionStartButton.IsEnabled;
        set
        {
            CaptureHistoryBulkSelectionStartButton.IsEnabled = value;
            // This only changes the start button's visibility while the mode is off; during the
            // mode the button stays collapsed whatever this value is.
            RefreshBulkSelectionHeaderState();
        }
    }

    public bool IsBulkSelectionModeActive
    {
        // Any change to the select-all button's visibility made elsewhere, for example through
        // BulkSelectionSelectAllButtonElement, also changes the mode this reports.
        get => CaptureHistoryBulkSelectionSelectAllButton.Visibility == Visibility.Visible;
        set => SetBulkSelectionModeActive(value);
    }

    public bool CanSelectAllBulkItems
    {
        get => CaptureHistoryBulkSelectionSelectAllButton.IsEnabled;
        set => CaptureHistoryBulkSelectionSelectAllButton.IsEnabled = value;
    }

    public bool CanClearBulkSelection
    {
        get => CaptureHistoryBulkSelectionClearButton.IsEnabled;
        set => CaptureHistoryBulkSelectionClearButton.IsEnabled = value;
    }

    public bool CanRemoveBulkSelection
    {
        get => CaptureHistoryBulkSelectionRemoveButton.IsEnabled;
        set => CaptureHistoryBulkSelectionRemoveButton.IsEnabled = value;
    }

    private void CaptureHistoryItemButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from buttons whose Tag holds no item are ignored and left unhandled, so they keep
        // bubbling.
        if (sender is not Button { Tag: EditorCaptureHistoryStripItem item })
        {
            return;
        }

        // In bulk mode a click toggles the item's selection instead of opening it, and is marked
        // handled. Outside the mode the click stays unhandled after CaptureInvoked.
        if (IsBulkSelectionModeActive)
        {
            CaptureBulkSelectionToggleRequested?.Invoke(this, new EditorCaptureHistoryStripItemEventArgs(item));
            e.Handled = true;
            return;
        }

        CaptureInvoked?.Invoke(this, new EditorCaptureHistoryStripItemEventArgs(item));
    }

    private void CaptureHistoryItemRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: EditorCaptureHistoryStripItem item })
        {
            return;
        }

        CaptureRemovalRequested?.Invoke(this, new EditorCaptureHistoryStripItemEventArgs(item));
        // Marking the click handled stops the routed Click from bubbling to ancestors, which could
        // otherwise react to the same press.
        e.Handled = true;
    }

    private void CaptureHistoryBulkSelectionStartButton_Click(object sender, RoutedEventArgs e)
    {
        // The control does not enter the mode itself; the owner has to set
        // IsBulkSelectionModeActive to true in response.
        BulkSelectionStarted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void CaptureHistoryBulkSelectionSelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        BulkSelectionSelectAllRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void CaptureHistoryBulkSelectionClearButton_Click(object sender, RoutedEventArgs e)
    {
        BulkSelectionClearRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void CaptureHistoryBulkSelectionRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        BulkSelectionRemoveRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void CaptureHistoryBulkSelectionDoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Done only raises BulkSelectionCanceled; the header stays as it is until the owner sets
        // IsBulkSelectionModeActive to false.
        BulkSelectionCanceled?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void SetBulkSelectionModeActive(bool value)
    {
        // This uses the text already stored, so turning the mode on with an empty summary still
        // leaves it collapsed.
        CaptureHistoryBulkSelectionSummaryText.Visibility = value &&
            !string.IsNullOrWhiteSpace(CaptureHistoryBulkSelectionSummaryText.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        CaptureHistoryBulkSelectionSelectAllButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        CaptureHistoryBulkSelectionClearButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        CaptureHistoryBulkSelectionRemoveButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        CaptureHistoryBulkSelectionDoneButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // The start button shows only when the mode is off and starting is allowed. For example,
        // mode off with CanStartBulkSelection false gives Collapsed, and mode on gives Collapsed
        // whatever the flag is.
        CaptureHistoryBulkSelectionStartButton.Visibility = !value && CanStartBulkSelection ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshBulkSelectionHeaderState()
    {
        if (!IsBulkSelectionModeActive)
        {
            // Outside the mode this is the same rule SetBulkSelectionModeActive applies to the
            // start button.
            CaptureHistoryBulkSelectionStartButton.Visibility = CanStartBulkSelection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
