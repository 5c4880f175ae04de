/*
 * Checks CaptureHandoffService against real temporary folders on three points. Cleanup is based on
 * age and covers both files and session folders. Deletion only removes session folders inside the
 * handoff root. Motion launch arguments round-trip, and other editor arguments are refused. A
 * clock function passed to the constructor fixes "now", so the ages are exact.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Handoff;

public sealed class CaptureHandoffServiceTests
{
    [Fact]
    public void Cleanup_stale_handoff_files_deletes_only_items_older_than_max_age()
    {
        var root = Directory.CreateTempSubdirectory("dallario-handoff-").FullName;
        try
        {
            // Last-write times below are set relative to this fixed clock. An item 25 hours old is
            // past the 24-hour limit, and one 1 hour old is not.
            var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
            var oldImage = Path.Combine(root, "capture-old.png");
            var oldSession = Path.Combine(root, "motion-old");
            var freshImage = Path.Combine(root, "capture-fresh.png");
            File.WriteAllText(oldImage, "x");
            Directory.CreateDirectory(oldSession);
            File.WriteAllText(Path.Combine(oldSession, "frame-0000.png"), "x");
            File.WriteAllText(freshImage, "x");
            File.SetLastWriteTimeUtc(oldImage, now.AddHours(-25).UtcDateTime);
            // The folder's time is set after its frame file is written, because creating a file
            // inside a folder updates that folder's last-write time.
            Directory.SetLastWriteTimeUtc(oldSession, now.AddHours(-25).UtcDateTime);
            File.SetLastWriteTimeUtc(freshImage, now.AddHours(-1).UtcDateTime);
            var service = new CaptureHandoffService(root, () => now);

            // Two items are removed: the old image and the old session folder, each counted once.
            Assert.Equal(2, service.CleanupStaleHandoffFiles(TimeSpan.FromHours(24)));
            Assert.False(File.Exists(oldImage));
            Assert.False(Directory.Exists(oldSession));
            Assert.True(File.Exists(freshImage));
            // A root that does not exist yields zero rather than an exception.
            Assert.Equal(0, new CaptureHandoffService(Path.Combine(root, "missing"), () => now).CleanupStaleHandoffFiles(TimeSpan.FromHours(24)));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Deleting_motion_handoff_files_removes_a_session_folder_in_the_handoff_root_only()
    {
        var root = Directory.CreateTempSubdirectory("dallario-handoff-").FullName;
        var outside = Directory.CreateTempSubdirectory("dallario-outside-").FullName;
        try
        {
            var session = Directory.CreateDirectory(Path.Combine(root, "motion-1")).FullName;
            var foreign = Directory.CreateDirectory(Path.Combine(outside, "motion-2")).FullName;
            File.WriteAllText(Path.Combine(session, "frame-0000.png"), "x");
            File.WriteAllText(Path.Combine(foreign, "frame-0000.png"), "x");
            var service = new CaptureHandoffService(root);

            // The descriptor names a manifest path, and the service removes the session folder
            // that holds it, even though the manifest file itself was never written.
            service.TryDeleteHandoffFiles(new MotionCaptureHandoffDescriptor(Path.Combine(session, "manifest.json")));
            // This path has the same shape, but its folder lies outside the handoff root, so it
            // must survive.
            service.TryDeleteHandoffFiles(new MotionCaptureHandoffDescriptor(Path.Combine(foreign, "manifest.json")));

            Assert.False(Directory.Exists(session));
            Assert.True(Directory.Exists(foreign));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
            Directory.Delete(outside, recursive: true);
        }
    }

    [Fact]
    public void Motion_launch_arguments_round_trip_and_other_editor_arguments_are_not_taken()
    {
        var service = new CaptureHandoffService();
        var manifestPath = Path.Combine(Path.GetTempPath(), "motion-1", "manifest.json");

        var args = service.CreateLaunchArguments(new MotionCaptureHandoffDescriptor(manifestPath));

        // The first argument is a flag; the round trip recovers the exact manifest path from the
        // returned array.
        Assert.StartsWith("--", args[0]);
        Assert.True(service.TryParseMotionLaunchArguments(args, out var descriptor));
        Assert.Equal(manifestPath, descriptor!.ManifestPath);
        // Four forms are rejected: a bare path, a flag other than the one CreateLaunchArguments
        // emits, a different editor message, and the right flag followed by a blank path.
        Assert.False(service.TryParseMotionLaunchArguments([manifestPath], out _));
        Assert.False(service.TryParseMotionLaunchArguments(["--motion", manifestPath], out _));
        Assert.False(service.TryParseMotionLaunchArguments(["--capture-failed", "Region capture", "boom"], out _));
        Assert.False(service.TryParseMotionLaunchArguments([args[0], " "], out _));
    }
}
