/*
 * Declares what a motion-recording controller needs from its host: settable recording state,
 * profile label, elapsed time and frame count, plus restore, capture-surface, region-avoidance and
 * status calls.
 */
using System;
using System.Windows;

namespace Dallario;

internal interface IControlMotionRecordingControllerHost
{
    bool IsMotionRecording { get; set; }

    string MotionRecordingProfileLabel { get; set; }

    TimeSpan MotionRecordingElapsed { get; set; }

    int MotionRecordingFrameCount { get; set; }

    void RestoreFromCapture();

    void ApplyCaptureSurfaceUi();

    void MoveAwayFromRegion(Int32Rect region);

    void SetStatusText(string statusText);
}
