/*
 * Editor services for the still image workflow: checking for and releasing the active motion
 * session, and clearing motion history. It also covers refreshing review and history state,
 * building export images, file dialogs and message boxes, and starting directories. The last
 * service schedules deferred structure metadata enrichment for a snapshot.
 */
using System.Windows;
using Microsoft.Win32;
using WpfImaging = System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario;

internal interface IEditorStillImageWorkflowControllerHost
{
    bool HasActiveMotionSession { get; }
    void ReleaseActiveMotionSession(bool deleteFiles);
    void UpdateMotionReviewState();
    void RefreshCaptureHistoryStrip();
    void ActivateEditorWindow();
    void ApplyWorkflowStatus(WorkflowStatus status);
    void ClearMotionSessionHistory();
    WpfImaging.BitmapSource CreateExportImage(CaptureSnapshot snapshot);
    bool? ShowSaveFileDialog(SaveFileDialog dialog);
    bool? ShowOpenFileDialog(OpenFileDialog dialog);
    /// <summary>
    /// Returns the button chosen as a WPF MessageBoxResult.
    /// </summary>
    MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage icon);
    string GetInitialSaveDirectory();
    string GetInitialWorkspaceDirectory();
    string GetDownloadsDirectory();
    void ScheduleDeferredStillStructureMetadataEnrichment(CaptureSnapshot snapshot);
}
