/*
 * Round-trips three settings stores through one temporary folder per test and checks what Control
 * reads back. Each check builds fresh service instances on that folder, so every load goes through
 * a new object reading the files on disk. The second test damages each file in a different way and
 * expects the built-in defaults to come back.
 */
namespace Dallario.Tests.Control;

/// <summary>
/// The settings dialog saves stay-on-top, the review checkpoint and the region size presets;
/// Control then reloads its preferences and its fixed-size preset combo box.
/// </summary>
public sealed class ControlSettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own unique folder and
    /// the two tests never see each other's files.
    /// </summary>
    private readonly string _settingsDirectory = Directory.CreateTempSubdirectory("dallario-control-").FullName;

    /// <summary>
    /// The delete is recursive because the services write their settings files inside the folder,
    /// and a plain Directory.Delete throws on a folder that is not empty.
    /// </summary>
    public void Dispose() => Directory.Delete(_settingsDirectory, recursive: true);

    [Fact]
    public void Saved_settings_are_reloaded_by_control()
    {
        new ControlWindowPreferencesService(_settingsDirectory).Save(new ControlWindowPreferences(StayOnTop: true));
        new CaptureReviewCheckpointPreferenceService(_settingsDirectory).Save(new CaptureReviewCheckpointPreferences(PreviewBeforeEditingEnabled: true));
        var presets = new RegionSizePresetConfigurationService(_settingsDirectory);
        // The two presets clash on their ids, which differ only in case, and the first display
        // name carries padding. The assertions below expect a single "banner" option labelled
        // "Banner", so the first preset is kept with its name trimmed.
        presets.Save([presets.CreatePreset("  Banner ", 1200, 300, "banner"), presets.CreatePreset("banner copy", 10, 10, "BANNER")]);

        Assert.True(new ControlWindowPreferencesService(_settingsDirectory).Load().StayOnTop);
        Assert.True(new CaptureReviewCheckpointPreferenceService(_settingsDirectory).Load().PreviewBeforeEditingEnabled);
        // CreateOptions puts the "free" entry first, then one option per stored preset.
        var options = new ControlFixedSizeRegionPresetService(new RegionSizePresetConfigurationService(_settingsDirectory)).CreateOptions();
        Assert.Equal(["free", "banner"], options.Select(option => option.Key));
        Assert.Equal("Banner · 1200 x 300", options[1].DisplayLabel);
    }

    [Fact]
    public void Missing_or_corrupt_files_give_the_defaults()
    {
        var preferences = new ControlWindowPreferencesService(_settingsDirectory);
        var review = new CaptureReviewCheckpointPreferenceService(_settingsDirectory);
        var presets = new RegionSizePresetConfigurationService(_settingsDirectory);
        var defaultReview = review.Load();
        Assert.False(preferences.Load().StayOnTop);
        // With no files present, each Load returns its defaults, including three region presets in
        // this order.
        Assert.Equal(["doc-800x600", "wide-1280x720", "square-640x640"], presets.Load().Select(preset => preset.Id));

        // Each file is damaged differently: text that does not parse, a JSON null, and a preset
        // with an empty name and zero width.
        File.WriteAllText(preferences.GetSettingsFilePath(), "{ not json");
        File.WriteAllText(review.GetSettingsFilePath(), "null");
        File.WriteAllText(presets.GetSettingsFilePath(), "[{\"Id\":\"x\",\"DisplayName\":\"\",\"Width\":0,\"Height\":5}]");

        Assert.False(preferences.Load().StayOnTop);
        Assert.Equal(defaultReview, review.Load());
        // The invalid preset list falls back to the three defaults rather than to an empty list.
        Assert.Equal(3, presets.Load().Count);
        Assert.Equal("Free selection", new ControlFixedSizeRegionPresetService(presets).CreateOptions()[0].DisplayLabel);
    }
}
