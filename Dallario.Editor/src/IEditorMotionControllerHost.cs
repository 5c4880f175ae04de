/*
 * Splits the motion controller's needs into two contracts. The host supplies the owner window,
 * save directory, viewport refresh scheduling, export popup content and visibility, status and
 * history refresh. The shell state sink refreshes guide, compare and session context presentation
 * and resets OCR state.
 */
using System.Windows;
using Dallario.Models;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Dallario;

internal interface IEditorMotionControllerHost
{
    Window OwnerWindow { get; }
    string GetInitialSaveDirectory();
    void ScheduleCaptureViewportRefresh();
    /// <summary>
    /// The summary and the read-only preset list are passed together in one call.
    /// </summary>
    void SetMotionExportPresentation(string summary, IReadOnlyList<MotionExportPreset> presets);
    void SetMotionExportPopupOpen(bool isOpen);
    void ApplyWorkflowStatus(WorkflowStatus status);
    void RefreshCaptureHistoryStrip();
}

internal interface IEditorMotionShellStateSink
{
    void RefreshGuideState();
    void RefreshCompareState();
    void RefreshSessionContextPresentation();
    void ResetOcrState();
}
