namespace Dallario;

using Dallario.Models;
using Dallario.Services;

/// <summary>
/// Represents one still-profile menu item for the control window.
/// </summary>
internal sealed record ControlStillCaptureProfileMenuEntry(
	StillCaptureProfile Profile,
	string Header);

/// <summary>
/// Represents the current still-profile menu items exposed by the
/// main control window.
/// </summary>
internal sealed record ControlStillCaptureProfileMenuState(
	IReadOnlyList<ControlStillCaptureProfileMenuEntry> ApplyEntries,
	IReadOnlyList<StillCaptureProfile> DeleteEntries)
{
	/// <summary>
	/// Apply and delete lists always hold the same profiles, so checking one count covers both.
	/// </summary>
	public bool HasProfiles => this.ApplyEntries.Count > 0;
}

/// <summary>
/// Represents the result of saving or updating a still profile.
/// </summary>
internal sealed record ControlStillCaptureProfileSaveOutcome(
	StillCaptureProfile Profile,
	bool WasUpdated,
	string StatusText);

/// <summary>
/// Represents the result of deleting a still profile.
/// </summary>
internal sealed record ControlStillCaptureProfileDeleteOutcome(
	string StatusText);

/// <summary>
/// Represents still-profile workflow helpers for the main control
/// window.
/// </summary>
internal sealed class ControlStillCaptureProfileWorkflowService
{
	#region Class: Field

	private readonly StillCaptureProfileService _profileService;
	private readonly RepeatableStillCaptureStateService _repeatableStateService;

	#endregion

	#region Constructors

	/// <summary>
	/// Initializes one fresh control-window still-profile workflow helper.
	/// </summary>
	/// <param name="profileService">
	/// The still-profile persistence service.
	/// </param>
	/// <param name="repeatableStateService">
	/// The repeatable still-state persistence service.
	/// </param>
	public ControlStillCaptureProfileWorkflowService(
		StillCaptureProfileService? profileService = null,
		RepeatableStillCaptureStateService? repeatableStateService = null)
	{
		this._profileService = profileService ?? new StillCaptureProfileService();
		this._repeatableStateService = repeatableStateService ?? new RepeatableStillCaptureStateService();
	}

	/// <summary>
	/// Creates the seed data for the save-profile dialog from the current
	/// repeatable-state and delay defaults.
	/// </summary>
	/// <param name="selectedDelaySeconds">
	/// The currently selected delay in seconds.
	/// </param>
	/// <returns>
	/// The save-profile dialog seed data.
	/// </returns>
	public ControlStillCaptureProfileDialogSeed CreateDialogSeed(
		int selectedDelaySeconds)
	{
		// Zero is allowed as no delay; only negative values are rejected before anything is
		// loaded.
		if (selectedDelaySeconds < 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(selectedDelaySeconds),
				"Delay must not be negative.");
		}

		CaptureMode suggestedMode = ResolveSuggestedStillProfileMode(this._repeatableStateService.Load());
		// Active-window profiles are stored without a delay, so the seed and its name use none.
		int seedDelaySeconds = suggestedMode == CaptureMode.ActiveWindow ? 0 : selectedDelaySeconds;
		return new ControlStillCaptureProfileDialogSeed(
			suggestedMode,
			seedDelaySeconds,
			this._profileService.CreateSuggestedName(suggestedMode, seedDelaySeconds));
	}

	/// <summary>
	/// Creates the apply/delete menu state for the saved still profiles.
	/// </summary>
	/// <returns>
	/// The apply/delete menu state.
	/// </returns>
	public ControlStillCaptureProfileMenuState CreateMenuState()
	{
		// The array is materialised once so both menus list the same profiles in the same order,
		// with apply entries matching delete entries by position.
		StillCaptureProfile[] profiles = this._profileService.LoadProfiles().ToArray();
		return new ControlStillCaptureProfileMenuState(
			profiles.Select(profile => new ControlStillCaptureProfileMenuEntry(
				profile,
				profile.Name
				+ " ("
				+ this._profileService.FormatSummary(profile)
				+ ")")).ToArray(),
			profiles);
	}

	/// <summary>
	/// Saves or updates one still profile from the dialog result.
	/// </summary>
	/// <param name="dialogResult">
	/// The saved dialog result.
	/// </param>
	/// <returns>
	/// The resulting save outcome.
	/// </returns>
	public ControlStillCaptureProfileSaveOutcome SaveProfile(
		ControlStillCaptureProfileDialogResult dialogResult)
	{
		ArgumentNullException.ThrowIfNull(dialogResult);

		// Profiles are reloaded on every save instead of cached, so the write is based on what is
		// currently stored.
		List<StillCaptureProfile> profiles = this._profileService.LoadProfiles().ToList();
		StillCaptureProfile? existing = profiles.FirstOrDefault(
			profile => string.Equals(
				profile.Name,
				dialogResult.ProfileName,
				StringComparison.OrdinalIgnoreCase));

		// Passing the existing Id when the name matches ignoring case turns the save into an
		// update of that profile rather than a second entry. A new name passes null.
		StillCaptureProfile profile = this._profileService.CreateProfile(
			dialogResult.ProfileName,
			dialogResult.SelectedMode,
			dialogResult.SelectedDelaySeconds,
			existing?.Id);

		if (existing == null)
		{
			profiles.Add(profile);
		}
		else
		{
			// Locates the slot by Id rather than by name, so the updated profile keeps its place
			// in the saved order. The index is never -1 here because existing came from this same
			// list.
			int existingIndex = profiles.FindIndex(candidate => candidate.Id == existing.Id);
			profiles[existingIndex] = profile;
		}

		this._profileService.SaveProfiles(profiles);
		return new ControlStillCaptureProfileSaveOutcome(
			profile,
			existing != null,
			existing == null
				? "Saved profile '" + profile.Name + "'."
				: "Updated profile '" + profile.Name + "'.");
	}

	/// <summary>
	/// Deletes one still profile.
	/// </summary>
	/// <param name="profile">
	/// The profile to delete.
	/// </param>
	/// <returns>
	/// The resulting delete outcome.
	/// </returns>
	public ControlStillCaptureProfileDeleteOutcome DeleteProfile(
		StillCaptureProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);

		// Deletion matches by Id, not by name, against a freshly loaded list, so a renamed profile
		// is still removed. An Id that is no longer stored leaves the list unchanged, but the list
		// is still saved and the status still reports a deletion.
		StillCaptureProfile[] remainingProfiles = this._profileService.LoadProfiles()
			.Where(candidate => candidate.Id != profile.Id)
			.ToArray();
		this._profileService.SaveProfiles(remainingProfiles);
		return new ControlStillCaptureProfileDeleteOutcome(
			"Deleted profile '" + profile.Name + "'.");
	}

	#endregion
	#region Class: Method

	private static CaptureMode ResolveSuggestedStillProfileMode(
		RepeatableStillCaptureState state)
	{
		ArgumentNullException.ThrowIfNull(state);

		CaptureMode? lastMode = state.LastStillCapture?.Mode;
		// Only these three modes are offered as a suggestion; any other last mode, or no recorded
		// still capture, falls back to Region.
		return lastMode is CaptureMode.Region or CaptureMode.Fullscreen or CaptureMode.ActiveWindow
			? lastMode.Value
			: CaptureMode.Region;
	}
	#endregion
}
