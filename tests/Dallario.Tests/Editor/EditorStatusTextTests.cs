using System.Globalization;
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Editor;

public sealed class EditorStatusTextTests
{
    [Fact]
    public void WorkflowStatuses_CarryKindAndSentence()
    {
        var service = new WorkflowStatusService();

        var failure = service.CreateFailureStatus("Save", " disk full ");
        Assert.Equal("Error", failure.KindLabel);
        Assert.Equal("Save failed: disk full", failure.Message);
        Assert.Equal("Capture failed: An unexpected error occurred.", service.CreateFailureStatus("Capture", "").Message);
        Assert.Equal("Canceled", service.CreateSaveCanceledStatus().KindLabel);
        Assert.Equal("Canceled", service.CreateCaptureCanceledStatus().KindLabel);
        Assert.Equal("Saved", service.CreateSaveSuccessStatus().KindLabel);
        Assert.Equal("Region copied to the clipboard.", service.CreateCaptureSuccessStatus("Region").Message);
        Assert.Equal("Press Ctrl + Shift + S to capture.", service.CreateReadyStatus(true, "Ctrl + Shift + S").Message);
        Assert.Equal("Attention", service.CreateReadyStatus(false, "Ctrl + Shift + S").KindLabel);
    }

    [Fact]
    public void MotionTexts_AreCultureInvariant_AndNameEveryOutcome()
    {
        var previousCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Equal("12.4 s", MotionReviewTextFormatter.FormatDuration(TimeSpan.FromMilliseconds(12_440)));
            Assert.Equal("1:05", MotionReviewTextFormatter.FormatDuration(TimeSpan.FromSeconds(65)));
            Assert.Equal("0.0 s", MotionReviewTextFormatter.FormatDuration(TimeSpan.FromSeconds(-3)));
        }
        finally
        {
            CultureInfo.CurrentCulture = previousCulture;
        }

        var outcomes = Enum.GetValues<MotionCaptureCompletion>().Select(MotionReviewTextFormatter.FormatOutcome).ToArray();
        Assert.All(outcomes, outcome => Assert.False(string.IsNullOrWhiteSpace(outcome)));
        Assert.Equal(outcomes.Length, outcomes.Distinct().Count());
    }
}
