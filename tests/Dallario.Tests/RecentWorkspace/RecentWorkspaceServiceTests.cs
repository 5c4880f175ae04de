/*
 * Checks that RecentWorkspaceService keeps a per-folder list of recent artifacts in
 * recent-workspace.json. The list is newest first with pinned items above the rest, holds one
 * entry per path, is capped at forty and recovers from bad files. Every check reads back through
 * Reload, which uses a fresh service, so it sees only what reached disk and not state held by the
 * service that did the tracking.
 */
using System.Text.Json;
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.RecentWorkspace;

public sealed class RecentWorkspaceServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty temporary
    /// folder, and Dispose deletes it with its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dallario-recent-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string PathOf(string name) => Path.Combine(_directory, name);

    private IReadOnlyList<RecentWorkspaceArtifact> Reload() => new RecentWorkspaceService().Load(_directory);

    [Fact]
    public void Track_pin_retrack_and_remove_list_survives_reload_from_its_folder()
    {
        var service = new RecentWorkspaceService();
        var still = PathOf("capture.png");
        var guide = PathOf("guide.html");
        var pack = PathOf("ticket.zip");

        // Tracked as the Editor's export workflows do (path, kind, metadata, folder).
        service.TrackArtifact(still, RecentWorkspaceArtifactKind.StillImage, new RecentWorkspaceArtifactMetadata(
            " Login page ", null, "Browser", null, null, null, null,
            RecentWorkspaceArtifactRole.RawEvidence, null, PathOf("capture-edited.png")), _directory);
        service.TrackArtifact(guide, RecentWorkspaceArtifactKind.GuideHtml, null, _directory);
        service.TrackArtifact(pack, RecentWorkspaceArtifactKind.TicketPack, null, _directory);
        // Tracked in the order still, guide, pack, so newest first gives pack, guide, still.
        Assert.Equal(new[] { pack, guide, still }, Reload().Select(item => item.Path));

        // Pinning the oldest item lifts it to the top.
        service.SetPinned(still, true, _directory);
        var loaded = Reload();
        Assert.Equal(new[] { still, pack, guide }, loaded.Select(item => item.Path));
        Assert.True(loaded[0].IsPinned);
        // The title was tracked with surrounding spaces and comes back trimmed.
        Assert.Equal("Login page", loaded[0].Metadata!.TitleText);
        Assert.Equal(RecentWorkspaceArtifactRole.RawEvidence, loaded[0].Metadata!.Role);
        Assert.Equal(PathOf("capture-edited.png"), loaded[0].Metadata!.RelatedEditedArtifactPath);

        // The recent-workspace window re-tracks an artifact it opens externally.
        service.TrackArtifact(loaded.Single(item => item.Path == guide), _directory);
        // The re-tracked guide moves to the top of the unpinned items but stays below the pinned
        // still.
        Assert.Equal(new[] { still, guide, pack }, Reload().Select(item => item.Path));

        // Removing drops only that entry and leaves the rest in their order.
        service.RemoveArtifact(pack, _directory);
        Assert.Equal(new[] { still, guide }, Reload().Select(item => item.Path));

        // Enums are stored by name.
        var json = File.ReadAllText(Path.Combine(_directory, "recent-workspace.json"));
        Assert.Contains("\"StillImage\"", json);
        Assert.Contains("\"RawEvidence\"", json);
    }

    [Fact]
    public void Retracking_a_path_keeps_pin_and_details_unless_new_details_are_given()
    {
        var service = new RecentWorkspaceService();
        var still = PathOf("capture.png");
        service.TrackArtifact(still, RecentWorkspaceArtifactKind.StillImage, new RecentWorkspaceArtifactMetadata(
            "Checkout", null, null, null, null, "billing", null), _directory);
        service.SetPinned(still, true, _directory);

        // Blank details with the Standard role count as none, so the stored ones stay; the path is
        // matched regardless of case and stays one entry.
        service.TrackArtifact(still.ToUpperInvariant(), RecentWorkspaceArtifactKind.StillImage, new RecentWorkspaceArtifactMetadata(
            " ", "", null, null, null, null, null), _directory);
        // Assert.Single also proves that the upper-case path did not add a second entry.
        var item = Assert.Single(Reload());
        Assert.True(item.IsPinned);
        Assert.Equal("Checkout", item.Metadata!.TitleText);
        Assert.Equal("billing", item.Metadata.TagText);

        // A role alone is a detail and replaces the stored ones.
        service.TrackArtifact(still, RecentWorkspaceArtifactKind.StillImage, new RecentWorkspaceArtifactMetadata(
            null, null, null, null, null, null, null, RecentWorkspaceArtifactRole.EditedDerivative), _directory);
        item = Assert.Single(Reload());
        Assert.Equal(RecentWorkspaceArtifactRole.EditedDerivative, item.Metadata!.Role);
        // The replacement is whole: the earlier title is gone instead of being merged with the new
        // role.
        Assert.Null(item.Metadata.TitleText);
    }

    [Fact]
    public void List_keeps_forty_items_pinned_ones_survive_the_limit()
    {
        var service = new RecentWorkspaceService();
        var oldestPinned = PathOf("first.png");
        service.TrackArtifact(oldestPinned, RecentWorkspaceArtifactKind.StillImage, _directory);
        service.SetPinned(oldestPinned, true, _directory);
        // One pinned item plus 45 tracked ones makes 46, six over the limit of forty.
        for (var index = 0; index < 45; index++)
        {
            service.TrackArtifact(PathOf($"shot-{index:00}.png"), RecentWorkspaceArtifactKind.StillImage, _directory);
        }

        var loaded = Reload();
        Assert.Equal(40, loaded.Count);
        // The pinned item stays first though it is the oldest. The other 39 slots hold the newest
        // shots, shot-44 down to shot-06, so shot-00 to shot-05 are dropped.
        Assert.Equal(oldestPinned, loaded[0].Path);
        Assert.Equal(PathOf("shot-44.png"), loaded[1].Path);
        Assert.Equal(PathOf("shot-06.png"), loaded[^1].Path);
    }

    [Fact]
    public void Unreadable_file_gives_an_empty_list_and_is_replaced_on_the_next_track()
    {
        File.WriteAllText(Path.Combine(_directory, "recent-workspace.json"), "{ not json");
        // A file that is not JSON reads as an empty list instead of throwing.
        Assert.Empty(Reload());

        var still = PathOf("capture.png");
        new RecentWorkspaceService().TrackArtifact(still, RecentWorkspaceArtifactKind.StillImage, _directory);
        // The next track overwrites the broken file with a valid list holding just the new item.
        Assert.Equal(new[] { still }, Reload().Select(item => item.Path));
    }

    [Fact]
    public void An_entry_that_fails_to_parse_is_skipped_and_the_others_are_kept_on_the_next_track()
    {
        var kept = PathOf("kept.png");
        // JsonSerializer.Serialize quotes and escapes the temp path so its separators stay valid
        // inside the JSON. The second entry names a kind the enum does not have.
        File.WriteAllText(Path.Combine(_directory, "recent-workspace.json"), $$"""
            [{ "Path": {{JsonSerializer.Serialize(kept)}}, "Kind": "StillImage" }, { "Path": "renamed.png", "Kind": "RenamedKind" }]
            """);

        var still = PathOf("capture.png");
        new RecentWorkspaceService().TrackArtifact(still, RecentWorkspaceArtifactKind.StillImage, _directory);
        // The entry with the unknown kind is skipped, while the readable one is kept behind the
        // newly tracked item.
        Assert.Equal(new[] { still, kept }, Reload().Select(item => item.Path));
    }
}
