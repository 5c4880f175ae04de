/*
 * Tracks which capture-strip items are picked for bulk actions and projects that choice onto
 * immutable strip state. Still items are keyed by their snapshot instance and motion items by
 * manifest path, ignoring case, in two separate sets. Start, Toggle and SelectAll change the sets.
 * Apply prunes entries whose items have left the strip, then rebuilds each item's selection flags
 * and tooltips and the strip's button flags and summary text. Apply must run again after any
 * change for the returned state to reflect it.
 */
namespace Dallario;

using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Media.Imaging;
using System.Globalization;
using Dallario.Models;

/// <summary>
/// Keeps explicit reference selection for the two already-distinct editor-strip item families.
/// Object references are the count identity so equal neighbouring captures remain separately selectable.
/// </summary>
internal sealed class EditorCaptureHistoryBulkSelectionService
{
    /// <summary>
    /// Matches only the exact instance an item holds, so a snapshot replaced by an equal but
    /// different object no longer counts as selected.
    /// </summary>
    private readonly HashSet<CaptureSnapshot> _selectedStillCaptures = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Paths differing only in letter case share one entry, and a rebuilt motion item with the same
    /// manifest path stays selected.
    /// </summary>
    private readonly HashSet<string> _selectedMotionManifestPaths = new(StringComparer.OrdinalIgnoreCase);
    public bool IsBulkSelectionModeActive { get; private set; }
    public void Start() { IsBulkSelectionModeActive = true; }
    /// <summary>
    /// Start, unlike Exit, keeps any existing selection.
    /// </summary>
    public void Exit() { IsBulkSelectionModeActive = false; ClearSelection(); }
    public void ClearSelection() { _selectedStillCaptures.Clear(); _selectedMotionManifestPaths.Clear(); }
    /// <summary>
    /// Replaces rather than extends the selection.
    /// </summary>
    public void SelectAll(IReadOnlyList<EditorCaptureHistoryStripItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        IsBulkSelectionModeActive = true;
        ClearSelection();
        // Items whose kind is neither Still nor Motion, or whose matching payload is null, are
        // skipped, so the selection can end up smaller than the list.
        foreach (var item in items) Select(item);
    }
    public void Toggle(EditorCaptureHistoryStripItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        IsBulkSelectionModeActive = true;
        // An item with no usable payload is never selected and cannot be added, so toggling it
        // only switches the mode on.
        if (IsSelected(item)) Deselect(item); else Select(item);
    }
    public IReadOnlyList<EditorCaptureHistoryStripItem> GetSelectedItems(IReadOnlyList<EditorCaptureHistoryStripItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Results follow the order of the given list, not the order of selection, and keys with no
        // matching item are left out.
        return items.Where(IsSelected).ToArray();
    }
    public EditorCaptureHistoryStripState Apply(EditorCaptureHistoryStripState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!IsBulkSelectionModeActive)
        {
            return state with
            {
                CanStartBulkSelection = state.Items.Count > 1,
                IsBulkSelectionModeActive = false,
                CanSelectAllBulkItems = false,
                CanClearBulkSelection = false,
                CanRemoveBulkSelection = false,
                BulkSelectionSummary = string.Empty
            };
        }

        var validStillCaptures = state.Items
            .Where(item => item.Kind == EditorCaptureHistoryStripItemKind.Still && item.Snapshot is not null)
            .Select(item => item.Snapshot!)
            .ToHashSet(ReferenceEqualityComparer.Instance);
        // Pruning changes the stored selection itself, so an item that leaves the strip and later
        // returns comes back unselected.
        _selectedStillCaptures.RemoveWhere(snapshot => !validStillCaptures.Contains(snapshot));
        var validMotionManifestPaths = state.Items
            .Where(item => item.Kind == EditorCaptureHistoryStripItemKind.Motion && item.MotionEntry is not null)
            .Select(item => item.MotionEntry!.Session.Descriptor.ManifestPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both prunes run before counting, so the summary counts only items present in this state.
        _selectedMotionManifestPaths.RemoveWhere(path => !validMotionManifestPaths.Contains(path));

        var selectedCount = 0;
        var items = new EditorCaptureHistoryStripItem[state.Items.Count];
        for (var index = 0; index < state.Items.Count; index++)
        {
            var item = state.Items[index];
            var isSelected = IsSelected(item);
            if (isSelected) selectedCount++;
            // Every item is copied with bulk mode on, whether selected or not.
            items[index] = item with
            {
                SelectionToolTip = isSelected ? "Remove this capture from the current bulk selection" : "Add this capture to the current bulk selection",
                IsBulkSelectionModeActive = true,
                IsBulkSelected = isSelected,
                BulkSelectionToolTip = isSelected ? "Selected for bulk actions" : "Not selected for bulk actions"
            };
        }
        // With 3 items and 2 selected this is true; with 3 of 3, or with no items, it is false.
        var canSelectAll = items.Length > 0 && selectedCount < items.Length;
        // Clear and Remove share one flag, and both need at least one selected item.
        var canChangeSelection = selectedCount > 0;
        // The summary uses singular wording for one item only, so 0 gives "No history items
        // selected." and 4 gives "4 history items selected."
        return state with
        {
            Items = items,
            CanStartBulkSelection = false,
            IsBulkSelectionModeActive = true,
            CanSelectAllBulkItems = canSelectAll,
            CanClearBulkSelection = canChangeSelection,
            CanRemoveBulkSelection = canChangeSelection,
            BulkSelectionSummary = selectedCount switch
            {
                0 => "No history items selected.",
                1 => "1 history item selected.",
                _ => $"{selectedCount} history items selected."
            }
        };
    }
    /// <summary>
    /// Any other kind, or a missing payload, reads as not selected.
    /// </summary>
    private bool IsSelected(EditorCaptureHistoryStripItem item) => item.Kind switch
    {
        EditorCaptureHistoryStripItemKind.Still => item.Snapshot is not null && _selectedStillCaptures.Contains(item.Snapshot),
        EditorCaptureHistoryStripItemKind.Motion => item.MotionEntry is not null && _selectedMotionManifestPaths.Contains(item.MotionEntry.Session.Descriptor.ManifestPath),
        _ => false
    };
    private void Select(EditorCaptureHistoryStripItem item)
    {
        switch (item.Kind)
        {
            // The when guards let an item with a null payload match no case, so it is ignored
            // without error.
            case EditorCaptureHistoryStripItemKind.Still when item.Snapshot is not null: _selectedStillCaptures.Add(item.Snapshot); break;
            case EditorCaptureHistoryStripItemKind.Motion when item.MotionEntry is not null: _selectedMotionManifestPaths.Add(item.MotionEntry.Session.Descriptor.ManifestPath); break;
        }
    }
    private void Deselect(EditorCaptureHistoryStripItem item)
    {
        switch (item.Kind)
        {
            case EditorCaptureHistoryStripItemKind.Still when item.Snapshot is not null: _selectedStillCaptures.Remove(item.Snapshot); break;
            case EditorCaptureHistoryStripItemKind.Motion when item.MotionEntry is not null: _selectedMotionManifestPaths.Remove(item.MotionEntry.Session.Descriptor.ManifestPath); break;
        }
    }
}
/// <summary>
/// Immutable presentation item for the editor capture strip.
/// </summary>
internal sealed record EditorCaptureHistoryStripItem(
    EditorCaptureHistoryStripItemKind Kind,
    CaptureSnapshot? Snapshot,
    EditorMotionSessionHistoryEntry? MotionEntry,
    BitmapSource PreviewImage,
    string Title,
    string Detail,
    bool IsCurrent,
    bool HasBadge,
    string BadgeText,
    string SelectionToolTip,
    string RemovalToolTip,
    bool IsBulkSelectionModeActive = false,
    bool IsBulkSelected = false,
    string BulkSelectionToolTip = "")
{
    public override string ToString()
    {
        // With Title "A" and Detail "B", a blank badge gives "A · B" and a badge "New" gives "A ·
        // B · New".
        var badgePart = string.IsNullOrWhiteSpace(BadgeText) ? string.Empty : " · " + BadgeText;
        return string.Create(CultureInfo.InvariantCulture, $"{Title} · {Detail}{badgePart}");
    }
}

/// <summary>
/// Immutable presentation state for the editor capture strip.
/// </summary>
internal sealed record EditorCaptureHistoryStripState(
    IReadOnlyList<EditorCaptureHistoryStripItem> Items,
    string Summary,
    bool CanStartBulkSelection = false,
    bool IsBulkSelectionModeActive = false,
    bool CanSelectAllBulkItems = false,
    bool CanClearBulkSelection = false,
    bool CanRemoveBulkSelection = false,
    string BulkSelectionSummary = "");
