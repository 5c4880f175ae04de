/*
 * Editor services for ticket pack export: owner window, save and folder dialogs, starting folder,
 * export images, guide export steps and status.
 */
using System.Windows;
using Dallario.Models;
using Microsoft.Win32;

namespace Dallario;

internal interface IEditorTicketPackWorkflowControllerHost
{
    Window OwnerWindow { get; }
    bool? ShowSaveFileDialog(SaveFileDialog dialog, Window owner);
    bool? ShowOpenFolderDialog(OpenFolderDialog dialog, Window owner);
    string GetInitialSaveDirectory();
    System.Windows.Media.Imaging.BitmapSource CreateExportImage(CaptureSnapshot snapshot);
    IReadOnlyList<GuideExportStep> BuildGuideExportSteps();
    void ApplyWorkflowStatus(WorkflowStatus status);
}
