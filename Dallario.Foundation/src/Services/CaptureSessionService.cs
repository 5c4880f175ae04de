/*
 * Keeps an ordered history of at most twelve capture snapshots, plus an index to the selected one.
 * Each mutator changes the list, trims the oldest entries when the list is over the limit, and
 * sets the index. It then calls RefreshCurrentPointers, which clamps the index and recomputes
 * PreviousCapture as the entry just before the selection. Lookups by snapshot use the list's
 * IndexOf, so they find the first matching entry.
 */
using System;
using System.Collections.Generic;
using Dallario.Models;

namespace Dallario.Services;

public sealed class CaptureSessionService
{
    private readonly List<CaptureSnapshot> _captureHistory = new();
    /// <summary>
    /// -1 means nothing is selected; otherwise the index is kept within 0 to Count - 1.
    /// </summary>
    private int _currentCaptureIndex = -1;

    public const int MaxHistoryCount = 12;

    /// <summary>
    /// Same value as CurrentCapture, the selected entry, which can differ from LatestCapture, the
    /// last entry in the list.
    /// </summary>
    public CaptureSnapshot? LastCapture => CurrentCapture;

    /// <summary>
    /// The entry just before the selected one in list order, not the capture that was selected
    /// earlier.
    /// </summary>
    public CaptureSnapshot? PreviousCapture { get; private set; }

    public CaptureSnapshot? CurrentCapture =>
        _currentCaptureIndex >= 0 && _currentCaptureIndex < _captureHistory.Count
            ? _captureHistory[_currentCaptureIndex]
            : null;

    public CaptureSnapshot? LatestCapture => _captureHistory.Count == 0 ? null : _captureHistory[^1];

    public bool HasCapture => CurrentCapture is not null;

    public bool HasPreviousCapture => PreviousCapture is not null;

    /// <summary>
    /// Returns the live list itself, so readers see later changes.
    /// </summary>
    public IReadOnlyList<CaptureSnapshot> CaptureHistory => _captureHistory;

    public int CaptureHistoryCount => _captureHistory.Count;

    public int CurrentCaptureIndex => _currentCaptureIndex;

    public void Store(CaptureSnapshot capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        _captureHistory.Add(capture);
        // Trimming removes from the front, so the new capture at the end always survives.
        TrimHistoryIfNeeded();
        _currentCaptureIndex = _captureHistory.Count - 1;
        RefreshCurrentPointers();
    }

    public void InsertAfterCurrent(CaptureSnapshot capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        if (_captureHistory.Count == 0 || _currentCaptureIndex < 0)
        {
            Store(capture);
            return;
        }

        // For example, with index 11 in a full history, the capture goes in at 12 and trimming
        // drops entry 0. The index is then looked up again because every position has shifted down
        // by one.
        var insertIndex = Math.Clamp(_currentCaptureIndex + 1, 0, _captureHistory.Count);
        _captureHistory.Insert(insertIndex, capture);
        TrimHistoryIfNeeded();
        _currentCaptureIndex = _captureHistory.IndexOf(capture);
        RefreshCurrentPointers();
    }

    public void ResetGuideHistory()
    {
        var currentCapture = CurrentCapture;
        if (currentCapture is null)
        {
            _captureHistory.Clear();
            _currentCaptureIndex = -1;
            PreviousCapture = null;
            return;
        }

        _captureHistory.Clear();
        // Only the selected capture survives and becomes index 0, so PreviousCapture becomes null.
        _captureHistory.Add(currentCapture);
        _currentCaptureIndex = 0;
        RefreshCurrentPointers();
    }

    public void ReplaceHistory(IEnumerable<CaptureSnapshot> captures)
    {
        ArgumentNullException.ThrowIfNull(captures);

        _captureHistory.Clear();
        _captureHistory.AddRange(captures);
        TrimHistoryIfNeeded();
        // The newest entry is selected; an empty input gives -1, which RefreshCurrentPointers
        // keeps as no selection.
        _currentCaptureIndex = _captureHistory.Count - 1;
        RefreshCurrentPointers();
    }

    public bool TrySelectCapture(CaptureSnapshot capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        var index = _captureHistory.IndexOf(capture);
        if (index < 0)
        {
            return false;
        }

        _currentCaptureIndex = index;
        RefreshCurrentPointers();
        return true;
    }

    public bool TryReplaceCapture(CaptureSnapshot originalCapture, CaptureSnapshot replacementCapture)
    {
        ArgumentNullException.ThrowIfNull(originalCapture);
        ArgumentNullException.ThrowIfNull(replacementCapture);

        var index = _captureHistory.IndexOf(originalCapture);
        if (index < 0)
        {
            return false;
        }

        // The index is unchanged, so a replaced selected entry stays selected.
        _captureHistory[index] = replacementCapture;
        RefreshCurrentPointers();
        return true;
    }

    public bool Remove(CaptureSnapshot capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        var index = _captureHistory.IndexOf(capture);
        if (index < 0)
        {
            return false;
        }

        _captureHistory.RemoveAt(index);
        if (_captureHistory.Count == 0)
        {
            _currentCaptureIndex = -1;
            PreviousCapture = null;
            return true;
        }

        // Removing an earlier entry shifts the selected entry down by one, so the index follows
        // it.
        if (index < _currentCaptureIndex)
        {
            _currentCaptureIndex--;
        }
        else if (index == _currentCaptureIndex)
        {
            // Removing the selected entry selects the one that moved into its place, or the new
            // last entry if it was last; for example, removing C from A, B, C with C selected
            // leaves B selected.
            _currentCaptureIndex = Math.Min(index, _captureHistory.Count - 1);
        }

        RefreshCurrentPointers();
        return true;
    }

    public void Clear()
    {
        _captureHistory.Clear();
        _currentCaptureIndex = -1;
        PreviousCapture = null;
    }

    private void TrimHistoryIfNeeded()
    {
        while (_captureHistory.Count > MaxHistoryCount)
        {
            _captureHistory.RemoveAt(0);
        }
    }

    private void RefreshCurrentPointers()
    {
        if (_captureHistory.Count == 0)
        {
            _currentCaptureIndex = -1;
            PreviousCapture = null;
            return;
        }

        _currentCaptureIndex = Math.Clamp(_currentCaptureIndex, 0, _captureHistory.Count - 1);
        PreviousCapture = _currentCaptureIndex > 0 ? _captureHistory[_currentCaptureIndex - 1] : null;
    }
}
