/*
 * Editor services for still project save and open. Every member repeats a signature from the still
 * image workflow host: the motion session check and release, history clearing and refresh, status,
 * dialogs and deferred enrichment.
 */
using System.Windows;
using System.Windows.Controls;
using Dallario.Models;
using Microsoft.Win32;

namespace Dallario;

internal interface IEditorStillProjectControllerHost
{
    bool HasActiveMotionSession { get; }
    void ReleaseActiveMotionSession(bool deleteFiles);
    void ClearMotionSessionHistory();
    void RefreshCaptureHistoryStrip();
    void ApplyWorkflowStatus(WorkflowStatus status);
    bool? ShowSaveFileDialog(SaveFileDialog dialog);
    bool? ShowOpenFileDialog(OpenFileDialog dialog);
    void ScheduleDeferredStillStructureMetadataEnrichment(CaptureSnapshot snapshot);
}
