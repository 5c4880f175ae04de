/*
 * Event arguments that carry one capture history strip item; the constructor rejects null, so Item
 * is never null.
 */
using System;

namespace Dallario.Editor.Controls;

internal sealed class EditorCaptureHistoryStripItemEventArgs : EventArgs
{
    public EditorCaptureHistoryStripItemEventArgs(EditorCaptureHistoryStripItem item)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
    }

    public EditorCaptureHistoryStripItem Item { get; }
}
