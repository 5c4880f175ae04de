/*
 * Declares the contracts between the annotation controller, the editor that hosts it and the
 * viewport. The host supplies either the current still capture or the active motion session and
 * its frame index, and resolves mouse positions. It also receives status, dirty marks, motion
 * markup refreshes, text editor focus and playback stops. The sink lets a draft be cancelled and
 * the selection cleared. The viewport host takes pointer points to select, erase, and build,
 * stroke, commit or cancel annotations. Two enums name the cursor shapes and the selection
 * interaction modes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dallario.Models;
using Dallario.Editor.Controls;

namespace Dallario
{
    internal enum EditorAnnotationCursorKind
    {
        Arrow,
        Cross,
        SizeAll,
        SizeNwse,
        SizeNesw
    }

    internal enum EditorAnnotationSelectionInteractionMode
    {
        None,
        Move,
        Resize
    }

    internal interface IEditorAnnotationControllerHost
    {
        CaptureSnapshot? CurrentStillCapture { get; }
        MotionCaptureSession? ActiveMotionSession { get; }
        int ActiveMotionFrameIndex { get; }
        Point ResolveMousePosition(MouseEventArgs mouseEventArgs, IInputElement relativeTo);
        void ApplyWorkflowStatus(WorkflowStatus status);
        void MarkStillSessionDirty();
        void RefreshMotionMarkupState();
        void FocusAnnotationTextEditor();
        void StopMotionPlayback();
    }

    internal interface IEditorMotionAnnotationSink
    {
        void CancelDraftAnnotation();
        void ClearSelection();
    }
}

namespace Dallario.Editor.Controls
{
    /// <summary>
    /// Draft methods receive the drag start and the current point, and freehand strokes also pass
    /// the points gathered so far as a read-only list.
    /// </summary>
    internal interface IEditorViewportAnnotationInteractionHost
    {
        Point ResolveMousePosition(MouseEventArgs mouseEventArgs, IInputElement relativeTo);
        Point ClampToCaptureSurface(Point point);
        void BeginSelectionInteraction(Point point);
        /// <summary>
        /// Returns a bool, so the caller learns whether a context selection was prepared at that
        /// point.
        /// </summary>
        bool PrepareContextSelection(Point point);
        void UpdateSelectionInteraction(Point point);
        void UpdateSelectionHoverCursor(Point point);
        void EndSelectionInteraction();
        void EraseAnnotationAt(Point point);
        /// <summary>
        /// The result is nullable, so callers must handle a point commit that yields no annotation.
        /// </summary>
        AnnotationElement? CommitPointAnnotation(Point point);
        AnnotationElement CreateDraftAnnotation(Point dragStart, Point currentPosition);
        AnnotationElement UpdateDraftStroke(Point currentPosition, IReadOnlyList<Point> draftStrokePoints);
        AnnotationElement CommitDraftAnnotation(Point dragStart, Point currentPosition, IReadOnlyList<Point> draftStrokePoints);
        /// <summary>
        /// Returns whether there was an active draft to cancel.
        /// </summary>
        bool CancelActiveDraftAnnotation();
        void HandleCommittedAnnotation(AnnotationElement committedAnnotation);
    }
}
