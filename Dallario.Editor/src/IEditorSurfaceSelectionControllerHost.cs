/*
 * Declares the surface selection modes (crop, image area selection and repair), the define, move
 * and resize interactions, and the target or source roles for repair. The controller host renders
 * the visible still image for a snapshot, applies a derived snapshot and posts status. The
 * viewport host clamps points and drives the selection.
 */
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario
{
    internal enum EditorStillRepairSelectionRole
    {
        Target,
        Source
    }

    internal enum EditorSurfaceSelectionMode
    {
        None,
        Crop,
        ImageAreaSelection,
        Repair
    }

    internal enum EditorSurfaceSelectionInteractionMode
    {
        None,
        Define,
        Move,
        Resize
    }

    internal interface IEditorSurfaceSelectionControllerHost
    {
        CaptureSnapshot? CurrentStillCapture { get; }
        BitmapSource CreateVisibleStillImage(CaptureSnapshot snapshot);
        void ApplyDerivedStillSnapshot(CaptureSnapshot snapshot);
        void ApplyWorkflowStatus(WorkflowStatus status);
    }
}

namespace Dallario.Editor.Controls
{
    internal interface IEditorViewportSurfaceSelectionInteractionHost
    {
        System.Windows.Point ClampToCaptureSurface(System.Windows.Point point);
        void BeginSelectionInteraction(System.Windows.Point point);
        void UpdateSelectionInteraction(System.Windows.Point point);
        void UpdateSelectionHoverCursor(System.Windows.Point point);
        /// <summary>
        /// Unlike the annotation viewport host, ending a surface selection receives the final
        /// point.
        /// </summary>
        void EndSelectionInteraction(System.Windows.Point point);
    }
}
