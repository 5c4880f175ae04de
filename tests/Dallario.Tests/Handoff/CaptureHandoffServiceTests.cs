using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Handoff;

public sealed class CaptureHandoffServiceTests
{
    [Fact]
    public void CleanupStaleHandoffFiles_DeletesOnlyItemsOlderThanMaxAge()
    {
        var root = Directory.CreateTempSubdirectory("dallario-handoff-").FullName;
        try
        {
            var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
            var oldImage = Path.Combine(root, "capture-old.png");
            var oldSession = Path.Combine(root, "motion-old");
            var freshImage = Path.Combine(root, "capture-fresh.png");
            File.WriteAllText(oldImage, "x");
            Directory.CreateDirectory(oldSession);
            File.WriteAllText(Path.Combine(oldSession, "frame-0000.png"), "x");
            File.WriteAllText(freshImage, "x");
            File.SetLastWriteTimeUtc(oldImage, now.AddHours(-25).UtcDateTime);
            Directory.SetLastWriteTimeUtc(oldSession, now.AddHours(-25).UtcDateTime);
            File.SetLastWriteTimeUtc(freshImage, now.AddHours(-1).UtcDateTime);
            var service = new CaptureHandoffService(root, () => now);

            Assert.Equal(2, service.CleanupStaleHandoffFiles(TimeSpan.FromHours(24)));
            Assert.False(File.Exists(oldImage));
            Assert.False(Directory.Exists(oldSession));
            Assert.True(File.Exists(freshImage));
            Assert.Equal(0, new CaptureHandoffService(Path.Combine(root, "missing"), () => now).CleanupStaleHandoffFiles(TimeSpan.FromHours(24)));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void MotionLaunchArguments_RoundTrip_AndOtherEditorArgumentsAreNotTaken()
    {
        var service = new CaptureHandoffService();
        var manifestPath = Path.Combine(Path.GetTempPath(), "motion-1", "manifest.json");

        var args = service.CreateLaunchArguments(new MotionCaptureHandoffDescriptor(manifestPath));

        Assert.StartsWith("--", args[0]);
        Assert.True(service.TryParseMotionLaunchArguments(args, out var descriptor));
        Assert.Equal(manifestPath, descriptor!.ManifestPath);
        Assert.False(service.TryParseMotionLaunchArguments([manifestPath], out _));
        Assert.False(service.TryParseMotionLaunchArguments(["--motion", manifestPath], out _));
        Assert.False(service.TryParseMotionLaunchArguments(["--capture-failed", "Region capture", "boom"], out _));
        Assert.False(service.TryParseMotionLaunchArguments([args[0], " "], out _));
    }
}
