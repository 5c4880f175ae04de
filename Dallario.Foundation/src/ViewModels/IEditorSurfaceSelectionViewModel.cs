/*
 * Exposes the editor's selection rectangle, its edges, outside margins, action-bar position and
 * handles as settable properties, plus Clear; whether a selection exists and whether it is active
 * are separate flags.
 */
using System.Windows;
using Dallario.Models;

namespace Dallario.ViewModels;

public interface IEditorSurfaceSelectionViewModel
{
    bool IsActive { get; set; }
    bool HasSelection { get; set; }
    double SelectionLeft { get; set; }
    double SelectionTop { get; set; }
    double SelectionWidth { get; set; }
    double SelectionHeight { get; set; }
    double SelectionRight { get; set; }
    double SelectionBottom { get; set; }
    double OutsideRightWidth { get; set; }
    double OutsideBottomHeight { get; set; }
    double ActionBarLeft { get; set; }
    double ActionBarTop { get; set; }
    IReadOnlyList<AnnotationSelectionHandle> SelectionHandles { get; set; }
    void Clear();
}
