/*
 * Keeps an ordered, observable list of annotation elements together with an undo/redo history of
 * edits to it. Each public edit changes the list, then hands a pair of undo and redo closures to
 * PushHistory, which stacks them and empties the redo stack; bulk edits capture whole-list
 * snapshots that RestoreAnnotations reapplies. UndoLast and RedoLast run an entry's action and
 * move it to the other stack. Between BeginHistoryCoalescing and the matching outermost
 * EndHistoryCoalescing, PushHistory drops entries and one snapshot entry covers the whole batch.
 * ReplaceAll loads a list without history and wipes both stacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Dallario.Models;

namespace Dallario.Services;
public sealed class AnnotationSessionService
{
private readonly ObservableCollection<AnnotationElement> _annotations = [];
/// <summary>
/// Live read-only view over the same collection, so callers see every change but cannot edit around
/// the history.
/// </summary>
private readonly ReadOnlyObservableCollection<AnnotationElement> _readOnlyAnnotations;
private readonly Stack<HistoryEntry> _undoActions = [];
private readonly Stack<HistoryEntry> _redoActions = [];
/// <summary>
/// Holds the list as it was when the outermost coalescing scope began; null outside a scope.
/// </summary>
private AnnotationElement[]? _coalescedBeforeSnapshot;
/// <summary>
/// Nesting count of coalescing scopes; only the transition back to zero records history.
/// </summary>
private int _historyCoalescingDepth;
public AnnotationSessionService()
{
_readOnlyAnnotations = new ReadOnlyObservableCollection<AnnotationElement>(_annotations);
}
public ReadOnlyObservableCollection<AnnotationElement> Annotations => _readOnlyAnnotations;
public event NotifyCollectionChangedEventHandler? AnnotationsChanged
{
add => _annotations.CollectionChanged += value;
remove => _annotations.CollectionChanged -= value;
}
public bool HasAnnotations => _annotations.Count > 0;
public bool CanUndo => _undoActions.Count > 0;
public bool CanRedo => _redoActions.Count > 0;
public int Count => _annotations.Count;
public void BeginHistoryCoalescing()
{
_historyCoalescingDepth++;
// Only the first Begin takes the snapshot, so nested scopes share one starting state.
if (_historyCoalescingDepth == 1)
{
_coalescedBeforeSnapshot = CreateSnapshot();
}
}
public void EndHistoryCoalescing()
{
// An End without a matching Begin is ignored rather than driving the depth negative.
if (_historyCoalescingDepth == 0)
{
return;
}
_historyCoalescingDepth--;
if (_historyCoalescingDepth != 0)
{
return;
}
var beforeSnapshot = _coalescedBeforeSnapshot;
if (beforeSnapshot is null)
{
return;
}
_coalescedBeforeSnapshot = null;
var afterSnapshot = CreateSnapshot();
// If the batch left the same items in the same order (default equality), no entry is pushed and
// the redo stack is kept.
if (beforeSnapshot.SequenceEqual(afterSnapshot))
{
return;
}
_undoActions.Push(new HistoryEntry(
() => RestoreAnnotations(beforeSnapshot),
() => RestoreAnnotations(afterSnapshot)));
_redoActions.Clear();
}
public void Add(AnnotationElement annotation)
{
ArgumentNullException.ThrowIfNull(annotation);
_annotations.Add(annotation);
// Undo finds the item by lookup rather than index; redo appends it at the end, where Add first
// placed it.
PushHistory(
() => RemoveAnnotation(annotation),
() => _annotations.Add(annotation));
}
public void AddRange(IEnumerable<AnnotationElement> annotations)
{
ArgumentNullException.ThrowIfNull(annotations);
// Materialises the input once so validation and insertion see the same items.
var annotationArray = annotations.ToArray();
if (annotationArray.Length == 0)
{
return;
}
// Validated before any change, so one null item leaves the list untouched.
if (annotationArray.Any(annotation => annotation is null))
{
throw new ArgumentNullException(nameof(annotations), "Annotations cannot contain null items.");
}
var beforeSnapshot = CreateSnapshot();
foreach (var annotation in annotationArray)
{
_annotations.Add(annotation);
}
var afterSnapshot = CreateSnapshot();
PushHistory(
() => RestoreAnnotations(beforeSnapshot),
() => RestoreAnnotations(afterSnapshot));
}
public bool Replace(AnnotationElement existing, AnnotationElement replacement)
{
ArgumentNullException.ThrowIfNull(existing);
ArgumentNullException.ThrowIfNull(replacement);
var index = _annotations.IndexOf(existing);
if (index < 0)
{
return false;
}
_annotations[index] = replacement;
// Undo looks up the replacement and swaps the original back in; redo does the reverse.
PushHistory(
() => ReplaceAnnotation(replacement, existing),
() => ReplaceAnnotation(existing, replacement));
return true;
}
public bool Remove(AnnotationElement annotation)
{
ArgumentNullException.ThrowIfNull(annotation);
var index = _annotations.IndexOf(annotation);
if (index < 0)
{
return false;
}
_annotations.RemoveAt(index);
// Undo reinserts at the recorded index; InsertAnnotation clamps it, so index 5 with 3 items
// inserts at 3.
PushHistory(
() => InsertAnnotation(index, annotation),
() => RemoveAnnotation(annotation));
return true;
}
public bool RemoveRange(IEnumerable<AnnotationElement> annotations)
{
ArgumentNullException.ThrowIfNull(annotations);
var annotationArray = annotations.ToArray();
if (annotationArray.Length == 0)
{
return false;
}
if (annotationArray.Any(annotation => annotation is null))
{
throw new ArgumentNullException(nameof(annotations), "Annotations cannot contain null items.");
}
// All-or-nothing: if any item is absent, nothing is removed.
if (annotationArray.Any(annotation => !_annotations.Contains(annotation)))
{
return false;
}
var beforeSnapshot = CreateSnapshot();
foreach (var annotation in annotationArray)
{
// Each pass removes the first match, so an item listed twice removes two occurrences.
RemoveAnnotation(annotation);
}
var afterSnapshot = CreateSnapshot();
PushHistory(
() => RestoreAnnotations(beforeSnapshot),
() => RestoreAnnotations(afterSnapshot));
return true;
}
public bool ReplaceRange(IEnumerable<(AnnotationElement Existing, AnnotationElement Replacement)> replacements)
{
ArgumentNullException.ThrowIfNull(replacements);
var replacementArray = replacements.ToArray();
if (replacementArray.Length == 0)
{
return false;
}
foreach (var (existing, replacement) in replacementArray)
{
ArgumentNullException.ThrowIfNull(existing);
ArgumentNullException.ThrowIfNull(replacement);
}
// Indices are all found before any write, so a missing item returns false with the list unchanged.
// Two pairs with the same existing item share an index and the later replacement wins.
var indices = new int[replacementArray.Length];
for (var i = 0; i < replacementArray.Length; i++)
{
var (existing, _) = replacementArray[i];
var index = _annotations.IndexOf(existing);
if (index < 0)
{
return false;
}
indices[i] = index;
}
var beforeSnapshot = CreateSnapshot();
for (var i = 0; i < replacementArray.Length; i++)
{
_annotations[indices[i]] = replacementArray[i].Replacement;
}
var afterSnapshot = CreateSnapshot();
PushHistory(
() => RestoreAnnotations(beforeSnapshot),
() => RestoreAnnotations(afterSnapshot));
return true;
}
/// <summary>
/// Applies a new stacking order of the same items as one undoable step. Returns false, and changes
/// nothing, when the order holds other items than the list (compared by reference) or is the
/// current order.
/// </summary>
public bool Reorder(IReadOnlyList<AnnotationElement> newOrder)
{
ArgumentNullException.ThrowIfNull(newOrder);
if (newOrder.Count != _annotations.Count || newOrder.SequenceEqual(_annotations))
{
return false;
}
// Removing each item from a copy enforces matching multiplicity: with list [A, B], order [A, A]
// fails because the second Remove of A finds nothing.
var remaining = _annotations.ToList();
foreach (var annotation in newOrder)
{
if (annotation is null || !remaining.Remove(annotation))
{
return false;
}
}
var beforeSnapshot = CreateSnapshot();
RestoreAnnotations(newOrder);
var afterSnapshot = CreateSnapshot();
PushHistory(
() => RestoreAnnotations(beforeSnapshot),
() => RestoreAnnotations(afterSnapshot));
return true;
}
public bool UndoLast()
{
if (_undoActions.Count == 0)
{
return false;
}
var entry = _undoActions.Pop();
entry.Undo();
// Moving the entry to the redo stack lets RedoLast replay it; redo pushes back onto the undo stack
// without clearing redo.
_redoActions.Push(entry);
return true;
}
public bool RedoLast()
{
if (_redoActions.Count == 0)
{
return false;
}
var entry = _redoActions.Pop();
entry.Redo();
_undoActions.Push(entry);
return true;
}
public void ReplaceAll(IEnumerable<AnnotationElement> annotations)
{
ArgumentNullException.ThrowIfNull(annotations);
_annotations.Clear();
foreach (var annotation in annotations)
{
_annotations.Add(annotation);
}
// History is cleared because earlier entries would restore states from before the load.
_undoActions.Clear();
_redoActions.Clear();
}
public void Clear()
{
if (_annotations.Count == 0)
{
return;
}
// Copy taken before clearing, so undo can rebuild the exact order.
var snapshot = _annotations.ToArray();
_annotations.Clear();
PushHistory(
() => RestoreAnnotations(snapshot),
() => _annotations.Clear());
}
private void PushHistory(Action undo, Action redo)
{
// Inside a coalescing scope, entries are dropped; EndHistoryCoalescing records the batch as one
// step.
if (_historyCoalescingDepth > 0)
{
return;
}
_undoActions.Push(new HistoryEntry(undo, redo));
_redoActions.Clear();
}
private AnnotationElement[] CreateSnapshot()
{
return [.. _annotations];
}
private void InsertAnnotation(int index, AnnotationElement annotation)
{
// Clamping keeps Insert within range if the list has shrunk since the index was recorded.
var clampedIndex = Math.Clamp(index, 0, _annotations.Count);
_annotations.Insert(clampedIndex, annotation);
}
private void RemoveAnnotation(AnnotationElement annotation)
{
var index = _annotations.IndexOf(annotation);
if (index >= 0)
{
_annotations.RemoveAt(index);
}
}
private void ReplaceAnnotation(AnnotationElement existing, AnnotationElement replacement)
{
var index = _annotations.IndexOf(existing);
if (index >= 0)
{
_annotations[index] = replacement;
}
}
private void RestoreAnnotations(IEnumerable<AnnotationElement> annotations)
{
_annotations.Clear();
foreach (var annotation in annotations)
{
_annotations.Add(annotation);
}
}
/// <summary>
/// Pair of closures that revert and reapply one recorded edit.
/// </summary>
private readonly record struct HistoryEntry(Action Undo, Action Redo);
}
