/*
 * Defines how one motion capture is run. The capture function and every follow-up step are passed
 * in as delegates: success handling, editor argument dispatch, stop notice, info and failure
 * messages, and state reset.
 */
using System.Collections.Generic;
using Dallario.Services;

namespace Dallario;

internal delegate Task ResidentMotionCaptureWorkflowExecutionDelegate(
    Func<Task<LiveMotionCaptureResult>> captureAsync,
    Func<LiveMotionCaptureResult, Task> onSuccessAsync,
    Func<IReadOnlyList<string>, Task> dispatchEditorCaptureArgsAsync,
    Func<string, string, Task> notifyMotionStoppedAsync,
    Action<string, string> showInfo,
    Action<string, bool> showFailureNotification,
    Func<bool, Task> resetMotionCaptureStateAsync);
