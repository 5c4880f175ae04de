/*
 * Keeps an ordered, observable list of draft guide steps built from capture snapshots, and leaves
 * out Motion captures. SyncFromCaptures matches the list to the current captures: it drops steps
 * whose snapshot is gone and appends new snapshots unless the user removed them earlier. Snapshots
 * are matched by reference, never by value. Removed snapshots are kept in a tombstone list so a
 * later sync does not bring them back. RestoreDraft rebuilds both lists from saved entries that
 * point at capture indexes, and ExportDraft writes those entries out. After changes to the order
 * or the contents, RefreshStepContext renumbers the steps and recomputes their suggested titles
 * and summaries from the stored factories.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

public sealed class GuideAuthoringSessionService
{
    /// <summary>
    /// A step's position in this list plus one is its step number once RefreshStepContext has run.
    /// </summary>
    private readonly ObservableCollection<GuideDraftStep> _steps = [];
    /// <summary>
    /// Tombstones for snapshots the user removed. SyncFromCaptures skips these, and drops an entry
    /// once its snapshot is no longer among the captures.
    /// </summary>
    private readonly List<CaptureSnapshot> _removedSnapshots = [];
    private readonly ReadOnlyObservableCollection<GuideDraftStep> _readOnlySteps;
    /// <summary>
    /// Default factories, used until SyncFromCaptures or RestoreDraft supplies new ones.
    /// RefreshStepContext always uses whichever pair was stored last.
    /// </summary>
    private Func<CaptureSnapshot, int, string> _suggestedTitleFactory = static (snapshot, stepNumber) => $"Step {stepNumber}: {snapshot.Mode}";
    private Func<CaptureSnapshot, string> _summaryFactory = static snapshot => $"{snapshot.Mode}: {snapshot.Bounds.Width} x {snapshot.Bounds.Height} Pixel.";

    public GuideAuthoringSessionService()
    {
        _readOnlySteps = new ReadOnlyObservableCollection<GuideDraftStep>(_steps);
    }

    public ReadOnlyObservableCollection<GuideDraftStep> Steps => _readOnlySteps;

    public int StepCount => _steps.Count;

    public bool HasSteps => _steps.Count > 0;

    public void SyncFromCaptures(
        IReadOnlyList<CaptureSnapshot> captures,
        Func<CaptureSnapshot, int, string> suggestedTitleFactory,
        Func<CaptureSnapshot, string> summaryFactory)
    {
        ArgumentNullException.ThrowIfNull(captures);
        ArgumentNullException.ThrowIfNull(suggestedTitleFactory);
        ArgumentNullException.ThrowIfNull(summaryFactory);

        // Stored so that later moves and removals recompute titles and summaries with the same
        // factories.
        _suggestedTitleFactory = suggestedTitleFactory;
        _summaryFactory = summaryFactory;

        var referencedSnapshots = captures
            .Where(static capture => capture.Mode != CaptureMode.Motion)
            .ToArray();

        // Pruning first leaves both lists holding only snapshots still present, before any new
        // step is appended.
        RemoveMissingSteps(referencedSnapshots);
        RemoveReleasedSnapshotTombstones(referencedSnapshots);

        foreach (var capture in referencedSnapshots)
        {
            if (ContainsSnapshot(_removedSnapshots, capture))
            {
                continue;
            }

            if (TryGetStep(capture) is not null)
            {
                continue;
            }

            // New snapshots go after the existing steps, so the user's order is kept. With 3
            // steps, the next one is numbered 4.
            var stepNumber = _steps.Count + 1;
            _steps.Add(new GuideDraftStep(
                capture,
                stepNumber,
                _suggestedTitleFactory(capture, stepNumber),
                _summaryFactory(capture)));
        }

        // Renumbers after removals. For example, if step 2 of 3 vanished, the old step 3 becomes
        // step 2.
        RefreshStepContext();
    }

    public bool MoveUp(GuideDraftStep step)
    {
        ArgumentNullException.ThrowIfNull(step);

        var index = _steps.IndexOf(step);
        // A step that is not found (-1) or is already first (0) returns false and leaves the list
        // unchanged.
        if (index <= 0)
        {
            return false;
        }

        _steps.Move(index, index - 1);
        RefreshStepContext();
        return true;
    }

    public bool MoveDown(GuideDraftStep step)
    {
        ArgumentNullException.ThrowIfNull(step);

        var index = _steps.IndexOf(step);
        // A step that is not found or is already last returns false.
        if (index < 0 || index >= _steps.Count - 1)
        {
            return false;
        }

        _steps.Move(index, index + 1);
        RefreshStepContext();
        return true;
    }

    public bool Remove(GuideDraftStep step)
    {
        ArgumentNullException.ThrowIfNull(step);

        if (!_steps.Remove(step))
        {
            return false;
        }

        // Guards against a duplicate tombstone for the same snapshot object.
        if (!ContainsSnapshot(_removedSnapshots, step.Snapshot))
        {
            _removedSnapshots.Add(step.Snapshot);
        }

        RefreshStepContext();
        return true;
    }

    public void Clear()
    {
        _steps.Clear();
        _removedSnapshots.Clear();
    }

    /// <summary>
    /// Saves each step as its index in the given captures, with its title and notes, in the current
    /// step order. Steps whose snapshot is not in captures are left out, so the saved indexes only
    /// make sense against this same captures list.
    /// </summary>
    public IReadOnlyList<GuideDraftStateEntry> ExportDraft(IReadOnlyList<CaptureSnapshot> captures)
    {
        ArgumentNullException.ThrowIfNull(captures);

        var entries = new List<GuideDraftStateEntry>(_steps.Count);
        foreach (var step in _steps)
        {
            var snapshotIndex = IndexOfSnapshot(captures, step.Snapshot);
            if (snapshotIndex < 0)
            {
                continue;
            }

            entries.Add(new GuideDraftStateEntry(
                snapshotIndex,
                step.Title,
                step.Notes));
        }

        return entries;
    }

    public void RestoreDraft(
        IReadOnlyList<CaptureSnapshot> captures,
        IReadOnlyList<GuideDraftStateEntry> steps,
        Func<CaptureSnapshot, int, string> suggestedTitleFactory,
        Func<CaptureSnapshot, string> summaryFactory)
    {
        ArgumentNullException.ThrowIfNull(captures);
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(suggestedTitleFactory);
        ArgumentNullException.ThrowIfNull(summaryFactory);

        _suggestedTitleFactory = suggestedTitleFactory;
        _summaryFactory = summaryFactory;
        // Any prior state is discarded, and both lists are rebuilt only from the saved entries.
        _steps.Clear();
        _removedSnapshots.Clear();

        var referencedSnapshots = new List<CaptureSnapshot>(steps.Count);
        foreach (var savedStep in steps)
        {
            // Out-of-range entries are skipped. For example, index 5 with 5 captures is skipped.
            if (savedStep.CaptureIndex < 0 || savedStep.CaptureIndex >= captures.Count)
            {
                continue;
            }

            var snapshot = captures[savedStep.CaptureIndex];
            // Motion captures produce no step. Several entries pointing at the same snapshot also
            // produce only one step, because the first occurrence wins.
            if (snapshot.Mode == CaptureMode.Motion || ContainsSnapshot(referencedSnapshots, snapshot))
            {
                continue;
            }

            var stepNumber = _steps.Count + 1;
            // The constructor gets the suggested title and summary, and the initializer then puts
            // back the saved title and notes.
            var step = new GuideDraftStep(
                snapshot,
                stepNumber,
                _suggestedTitleFactory(snapshot, stepNumber),
                _summaryFactory(snapshot))
            {
                Title = savedStep.Title,
                Notes = savedStep.Notes
            };

            _steps.Add(step);
            referencedSnapshots.Add(snapshot);
        }

        // Every non-Motion capture that was not restored as a step becomes a tombstone, so the
        // next SyncFromCaptures does not add it back.
        foreach (var snapshot in captures.Where(static capture => capture.Mode != CaptureMode.Motion))
        {
            if (!ContainsSnapshot(referencedSnapshots, snapshot))
            {
                _removedSnapshots.Add(snapshot);
            }
        }

        RefreshStepContext();
    }

    public IReadOnlyList<GuideExportStep> BuildExportSteps(
        CaptureSnapshot? lastCapture,
        Func<CaptureSnapshot, BitmapSource> exportImageFactory)
    {
        ArgumentNullException.ThrowIfNull(exportImageFactory);

        var exportSteps = new List<GuideExportStep>(_steps.Count);
        foreach (var step in _steps)
        {
            var snapshot = step.Snapshot;
            // Only the step whose snapshot is the same object as lastCapture gets its image from
            // the factory, and the others use the stored image. A null lastCapture means every
            // step uses its stored image.
            var image = lastCapture is not null && ReferenceEquals(snapshot, lastCapture)
                ? exportImageFactory(snapshot)
                : snapshot.Image;

            exportSteps.Add(new GuideExportStep(
                step.EffectiveTitle,
                step.Summary,
                step.Notes,
                image,
                snapshot.CapturedAt));
        }

        return exportSteps;
    }

    private void RemoveMissingSteps(IReadOnlyList<CaptureSnapshot> captures)
    {
        // Iterates backwards so RemoveAt does not shift indexes that are still to be visited.
        for (var index = _steps.Count - 1; index >= 0; index--)
        {
            if (!ContainsSnapshot(captures, _steps[index].Snapshot))
            {
                _steps.RemoveAt(index);
            }
        }
    }

    private void RemoveReleasedSnapshotTombstones(IReadOnlyList<CaptureSnapshot> captures)
    {
        // Backwards for the same reason: removal must not skip the next entry.
        for (var index = _removedSnapshots.Count - 1; index >= 0; index--)
        {
            if (!ContainsSnapshot(captures, _removedSnapshots[index]))
            {
                _removedSnapshots.RemoveAt(index);
            }
        }
    }

    private void RefreshStepContext()
    {
        // Numbers run from 1 in list order, and the titles are recomputed because they can include
        // the step number.
        for (var index = 0; index < _steps.Count; index++)
        {
            var step = _steps[index];
            var stepNumber = index + 1;
            step.RefreshContext(
                stepNumber,
                _suggestedTitleFactory(step.Snapshot, stepNumber),
                _summaryFactory(step.Snapshot));
        }
    }

    private GuideDraftStep? TryGetStep(CaptureSnapshot capture)
    {
        foreach (var step in _steps)
        {
            if (ReferenceEquals(step.Snapshot, capture))
            {
                return step;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares by reference, so two snapshots with equal values still count as different.
    /// </summary>
    private static bool ContainsSnapshot(IEnumerable<CaptureSnapshot> captures, CaptureSnapshot snapshot)
    {
        foreach (var candidate in captures)
        {
            if (ReferenceEquals(candidate, snapshot))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns -1 when the snapshot is absent, and ExportDraft skips such steps.
    /// </summary>
    private static int IndexOfSnapshot(IReadOnlyList<CaptureSnapshot> captures, CaptureSnapshot snapshot)
    {
        for (var index = 0; index < captures.Count; index++)
        {
            if (ReferenceEquals(captures[index], snapshot))
            {
                return index;
            }
        }

        return -1;
    }
}
