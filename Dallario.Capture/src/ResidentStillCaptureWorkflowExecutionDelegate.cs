/*
 * Defines how one still capture is run. It takes a label and delay, the capture function, success
 * handling, editor and control visibility callbacks, an info message callback and a completion
 * action.
 */
using System.Collections.Generic;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal delegate Task ResidentStillCaptureWorkflowExecutionDelegate(
    string operationLabel,
    int delaySeconds,
    Func<Task<CaptureWorkflowResult>> captureAsync,
    Func<CaptureSnapshot, int, Task> onSuccessAsync,
    Func<IReadOnlyList<string>, Task> sendEditorArgsAsync,
    Func<Task> hideControlAsync,
    Func<Task> hideEditorAsync,
    Func<Task> restoreControlAsync,
    Action<string, string> showInfo,
    Action completeCapture);
