/*
 * Fills the name, mode and delay inputs from the caller's initial values and keeps the delay
 * locked at zero while active-window mode is chosen. On Save it passes the inputs to
 * StillCaptureProfileService.CreateProfile, then copies the result into the public properties or
 * shows the error.
 */
using System.Windows;
using System.Windows.Controls;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Dialog for saving one still-capture profile; the caller reads ProfileName, SelectedMode and
/// SelectedDelaySeconds only after ShowDialog returns true.
/// </summary>
public partial class StillCaptureProfileWindow : Window
{
    /// <summary>
    /// This order sets both the combo order and the index lookup used for the initial selection.
    /// </summary>
    private static readonly CaptureMode[] StillModes = [CaptureMode.Region, CaptureMode.Fullscreen, CaptureMode.ActiveWindow];
    private readonly StillCaptureProfileService _profileService;

    public StillCaptureProfileWindow(
        StillCaptureProfileService profileService,
        IReadOnlyList<CaptureDelayOption> supportedDelays,
        CaptureMode initialMode,
        int initialDelaySeconds,
        string initialName)
    {
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        ArgumentNullException.ThrowIfNull(supportedDelays);
        InitializeComponent();
        ProfileNameTextBox.Text = initialName ?? string.Empty;
        ModeComboBox.ItemsSource = StillModes
            .Select(mode => new ComboBoxItem { Content = _profileService.FormatModeLabel(mode), Tag = mode })
            .ToArray();
        // A mode not in the list gives IndexOf -1, which Max turns into 0, Region.
        ModeComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(StillModes, initialMode));
        DelayComboBox.ItemsSource = supportedDelays;
        // An initial delay with no matching option falls back to the first option, or to none when
        // the list is empty.
        DelayComboBox.SelectedItem = supportedDelays.FirstOrDefault(option => option.Seconds == initialDelaySeconds)
            ?? supportedDelays.FirstOrDefault();
        // Runs once before subscribing so that an initial active-window mode is locked from the
        // start.
        ApplyModeDelayRule();
        ModeComboBox.SelectionChanged += (_, _) => ApplyModeDelayRule();
        Loaded += (_, _) =>
        {
            ProfileNameTextBox.Focus();
            ProfileNameTextBox.SelectAll();
        };
    }

    public string ProfileName { get; private set; } = string.Empty;

    public CaptureMode SelectedMode { get; private set; }

    public int SelectedDelaySeconds { get; private set; }

    /// <summary>
    /// With no item selected, the mode reads as Region.
    /// </summary>
    private CaptureMode CurrentMode => (ModeComboBox.SelectedItem as ComboBoxItem)?.Tag is CaptureMode mode
        ? mode
        : CaptureMode.Region;

    /// <summary>
    /// Active-window profiles are stored with no delay, so the delay is set to zero and locked for
    /// that mode.
    /// </summary>
    private void ApplyModeDelayRule()
    {
        var isActiveWindow = CurrentMode == CaptureMode.ActiveWindow;
        if (isActiveWindow && DelayComboBox.ItemsSource is IEnumerable<CaptureDelayOption> delays)
        {
            // If no zero-second option exists, the current choice is kept, though the box is still
            // disabled.
            DelayComboBox.SelectedItem = delays.FirstOrDefault(option => option.Seconds == 0) ?? DelayComboBox.SelectedItem;
        }

        DelayComboBox.IsEnabled = !isActiveWindow;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // CreateProfile applies the same rules as the saved file, so its message is shown as is
        // and the dialog stays open.
        try
        {
            var profile = _profileService.CreateProfile(
                ProfileNameTextBox.Text,
                CurrentMode,
                (DelayComboBox.SelectedItem as CaptureDelayOption)?.Seconds ?? 0);
            // The properties take the values CreateProfile returned, not the raw inputs.
            ProfileName = profile.Name;
            SelectedMode = profile.Mode;
            SelectedDelaySeconds = profile.DelaySeconds;
        }
        catch (Exception ex)
        {
            ValidationTextBlock.Text = ex.Message;
            ValidationTextBlock.Visibility = Visibility.Visible;
            return;
        }

        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
