using System.ComponentModel;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Represents one caller-selectable motion-recording option, including the
/// synthetic custom-FPS entry.
/// </summary>
/// <param name="ProfileKey">Stable profile or custom-option key.</param>
/// <param name="DisplayLabel">Human-readable tile or chip label.</param>
/// <param name="Description">Short summary describing what the option does.</param>
/// <param name="IsCustom">True when selecting the option should reveal the custom FPS control.</param>
internal sealed record ControlMotionProfileOption(
    string ProfileKey,
    string DisplayLabel,
    string Description,
    bool IsCustom);

/// <summary>
/// Represents one FPS value offered beside the synthetic <c>Custom</c> option.
/// </summary>
/// <param name="FramesPerSecond">Frame rate in frames per second.</param>
internal sealed record ControlCustomFramesPerSecondOption(int FramesPerSecond)
{
    /// <summary>
    /// Gets the compact display label for the FPS value.
    /// </summary>
    public string Label => FramesPerSecond switch
    {
        1 => "1 FPS",
        _ => $"{FramesPerSecond} FPS"
    };
}

/// <summary>
/// Builds caller-facing motion-profile options and resolves the underlying
/// backend capture profile from the current control selection.
/// </summary>
internal sealed class ControlMotionProfilePickerService
{
    /// <summary>
    /// Reserved key for the synthetic entry; a backend profile using the same key would be
    /// indistinguishable in SelectDefaultOption.
    /// </summary>
    private const string CustomOptionKey = "custom";
    private const int MinimumCustomFramesPerSecond = 1;
    /// <summary>
    /// The 1 to 60 bounds drive both the picker list and the clamp in CoerceCustomFramesPerSecond,
    /// so the two cannot disagree.
    /// </summary>
    private const int MaximumCustomFramesPerSecond = 60;
    private readonly MotionCaptureProfileService _profileService;

    /// <summary>
    /// Initializes the picker service.
    /// </summary>
    /// <param name="profileService">Shared profile-resolution service.</param>
    public ControlMotionProfilePickerService(MotionCaptureProfileService? profileService = null)
    {
        _profileService = profileService ?? new MotionCaptureProfileService();
    }

    /// <summary>
    /// Creates the selectable option list for the control overlay.
    /// </summary>
    /// <returns>Selectable options in display order.</returns>
    public IReadOnlyList<ControlMotionProfileOption> CreateOptions()
    {
        var options = new List<ControlMotionProfileOption>();
        // Backend profiles keep their service order and are never marked custom.
        options.AddRange(_profileService.GetProfiles().Select(profile =>
            new ControlMotionProfileOption(profile.Key, profile.PickerLabel, profile.Description, false)));
        // The custom entry is always appended last, so options[0] is a backend profile whenever
        // the service returns any.
        options.Add(new ControlMotionProfileOption(
            CustomOptionKey,
            "Custom",
            "Use a specific 1-60 FPS target when the built-in presets do not fit the session.",
            true));
        return options;
    }

    /// <summary>
    /// Creates the bounded FPS values offered by the custom picker.
    /// </summary>
    /// <returns>One option per integer value from 1 through 60.</returns>
    public IReadOnlyList<ControlCustomFramesPerSecondOption> GetCustomFramesPerSecondOptions()
    {
        // Count is max minus min plus one, so 60 minus 1 plus 1 gives exactly 60 values, 1 through
        // 60 inclusive.
        return Enumerable.Range(MinimumCustomFramesPerSecond, MaximumCustomFramesPerSecond - MinimumCustomFramesPerSecond + 1)
            .Select(framesPerSecond => new ControlCustomFramesPerSecondOption(framesPerSecond))
            .ToArray();
    }

    /// <summary>
    /// Selects the default recording option for the current machine profile.
    /// </summary>
    /// <param name="options">Available picker options.</param>
    /// <returns>Default option preferred for this machine.</returns>
    public ControlMotionProfileOption SelectDefaultOption(IReadOnlyList<ControlMotionProfileOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Count == 0)
        {
            throw new ArgumentException("At least one motion-profile option is required.", nameof(options));
        }

        MotionCaptureProfile defaultProfile = _profileService.GetDefault();
        // Keys match case-insensitively; if the default profile key is absent the first option is
        // used instead.
        return options.FirstOrDefault(option =>
                   string.Equals(option.ProfileKey, defaultProfile.Key, StringComparison.OrdinalIgnoreCase))
               ?? options[0];
    }

    /// <summary>
    /// Selects the default custom FPS value for the current machine profile.
    /// The value is derived from the built-in default profile; when no option
    /// matches it, the first option is used.
    /// </summary>
    /// <param name="options">Available custom FPS options.</param>
    /// <returns>Default custom FPS option preferred for this machine.</returns>
    public ControlCustomFramesPerSecondOption SelectDefaultCustomFramesPerSecondOption(
        IReadOnlyList<ControlCustomFramesPerSecondOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Count == 0)
        {
            throw new ArgumentException("At least one custom FPS option is required.", nameof(options));
        }

        MotionCaptureProfile defaultProfile = _profileService.GetDefault();
        // Converts the default frame interval to a rate, for example 50 ms gives 1000 / 50 = 20
        // FPS and 33 ms gives 30.3, rounded to 30; a midpoint like 40.5 rounds up to 41.
        var defaultFramesPerSecond = (int)Math.Round(1000d / defaultProfile.FrameIntervalMs, MidpointRounding.AwayFromZero);
        // A rate outside the offered values, such as one above 60, falls back to the first option.
        return options.FirstOrDefault(option => option.FramesPerSecond == defaultFramesPerSecond) ?? options[0];
    }

    /// <summary>
    /// Returns true when the selected picker option is the synthetic custom FPS entry.
    /// </summary>
    /// <param name="option">Selected picker option.</param>
    /// <returns><see langword="true"/> when custom FPS is selected.</returns>
    public bool IsCustomSelection(ControlMotionProfileOption? option)
    {
        return option?.IsCustom == true;
    }

    /// <summary>
    /// Creates the collapsed-button or selected-state label for the current selection.
    /// </summary>
    /// <param name="option">Selected picker option.</param>
    /// <param name="customFramesPerSecond">Selected custom FPS value when <paramref name="option"/> is custom.</param>
    /// <returns>Human-readable display label.</returns>
    public string GetSelectedDisplayLabel(ControlMotionProfileOption? option, ControlCustomFramesPerSecondOption? customFramesPerSecond)
    {
        if (IsCustomSelection(option))
        {
            var framesPerSecond = CoerceCustomFramesPerSecond(customFramesPerSecond?.FramesPerSecond);
            return $"{framesPerSecond} FPS · Custom";
        }

        // With no selection the label shows the default profile, matching what Resolve is given
        // for a null key.
        return option?.DisplayLabel ?? _profileService.GetDefault().PickerLabel;
    }

    /// <summary>
    /// Resolves the backend capture profile for the current selection.
    /// </summary>
    /// <param name="option">Selected picker option.</param>
    /// <param name="customFramesPerSecond">Selected custom FPS value when <paramref name="option"/> is custom.</param>
    /// <returns>Resolved capture profile.</returns>
    public MotionCaptureProfile ResolveCaptureProfile(
        ControlMotionProfileOption? option,
        ControlCustomFramesPerSecondOption? customFramesPerSecond)
    {
        if (IsCustomSelection(option))
        {
            // The same coercion as the label path, so the displayed rate and the recorded rate
            // always agree.
            var framesPerSecond = CoerceCustomFramesPerSecond(customFramesPerSecond?.FramesPerSecond);
            return _profileService.CreateCustom(framesPerSecond);
        }

        return _profileService.Resolve(option?.ProfileKey);
    }

    private static int CoerceCustomFramesPerSecond(int? framesPerSecond)
    {
        // A missing custom value becomes 20 FPS and any value is forced into 1 to 60, for example
        // 0 becomes 1 and 120 becomes 60.
        return Math.Clamp(framesPerSecond ?? 20, MinimumCustomFramesPerSecond, MaximumCustomFramesPerSecond);
    }
}
