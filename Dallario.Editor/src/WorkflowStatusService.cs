using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Builds the shared status lines that several editor workflows show; workflow-specific statuses
/// are built where they happen.
/// </summary>
public sealed class WorkflowStatusService
{
    /// <summary>
    /// A blank operation label falls back to "Operation" and a blank message to a generic reason,
    /// so the status always reads as a sentence.
    /// </summary>
    public WorkflowStatus CreateFailureStatus(string operationLabel, string message)
    {
        var normalizedOperationLabel = string.IsNullOrWhiteSpace(operationLabel) ? "Operation" : operationLabel.Trim();
        var normalizedMessage = string.IsNullOrWhiteSpace(message) ? "An unexpected error occurred." : message.Trim();
        return new WorkflowStatus("Error", $"{normalizedOperationLabel} failed: {normalizedMessage}");
    }

    public WorkflowStatus CreateCaptureSuccessStatus(string modeLabel)
        => new("Success", $"{modeLabel} copied to the clipboard.");

    public WorkflowStatus CreateCaptureCanceledStatus()
        => new("Canceled", "Capture was canceled.");

    public WorkflowStatus CreateReadyStatus(bool isHotkeyRegistered, string hotkeyLabel)
        => isHotkeyRegistered
            ? new WorkflowStatus("Ready", $"Press {hotkeyLabel} to capture.")
            : new WorkflowStatus("Attention", $"The capture hotkey {hotkeyLabel} is unavailable. Use the capture buttons instead.");

    public WorkflowStatus CreateSaveSuccessStatus()
        => new("Saved", "Capture saved as PNG.");

    public WorkflowStatus CreateDownloadSuccessStatus()
        => new("Success", "Capture downloaded as PNG.");

    public WorkflowStatus CreateSaveCanceledStatus()
        => new("Canceled", "Save was canceled.");
}
