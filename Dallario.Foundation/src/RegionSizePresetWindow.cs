/*
 * Edits a region size preset in a dialog. The constructor fills the name, width and height boxes
 * from an optional existing preset. Save parses the two numbers and passes them, with the name and
 * the existing id, to the configuration service to build the result. On success ResultPreset holds
 * the preset and DialogResult becomes true. On failure the exception message is shown and the
 * dialog stays open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Dallario;

public partial class RegionSizePresetWindow : Window
{
    private readonly RegionSizePresetConfigurationService _service;
    /// <summary>
    /// Null when adding a preset; when editing, it is passed to CreatePreset along with the new
    /// values.
    /// </summary>
    private readonly string? _existingId;

    public RegionSizePresetWindow(RegionSizePresetConfigurationService service, RegionSizePresetDefinition? existingPreset = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _existingId = existingPreset?.Id;
        InitializeComponent();
        DialogTitleTextBlock.Text = existingPreset is null ? "Add region size preset" : "Edit region size preset";
        PresetNameTextBox.Text = existingPreset?.DisplayName ?? string.Empty;
        WidthTextBox.Text = existingPreset?.Width.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        HeightTextBox.Text = existingPreset?.Height.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Focus is set on Loaded because a control cannot take keyboard focus before the window is
        // shown. SelectAll lets typing replace the old name.
        Loaded += (_, _) =>
        {
            PresetNameTextBox.Focus();
            PresetNameTextBox.SelectAll();
        };
    }

    public RegionSizePresetDefinition? ResultPreset { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryCommitResultPreset(out var validationMessage))
        {
            ValidationTextBlock.Text = validationMessage;
            ValidationTextBlock.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Width and height are trimmed and parsed with the invariant culture, so " 12 " gives 12,
    /// while "1,200" and "12.5" fail. A sign is allowed, so nothing here rejects zero or negative
    /// sizes. Any exception, including one thrown by CreatePreset, becomes the returned message and
    /// clears ResultPreset.
    /// </summary>
    internal bool TryCommitResultPreset(out string validationMessage)
    {
        try
        {
            if (!int.TryParse(WidthTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var width))
            {
                throw new InvalidOperationException("Preset width must be a whole number.");
            }

            if (!int.TryParse(HeightTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
            {
                throw new InvalidOperationException("Preset height must be a whole number.");
            }

            // The name is passed as typed, without trimming.
            ResultPreset = _service.CreatePreset(PresetNameTextBox.Text, width, height, _existingId);
            ValidationTextBlock.Text = string.Empty;
            ValidationTextBlock.Visibility = Visibility.Collapsed;
            validationMessage = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            ResultPreset = null;
            validationMessage = ex.Message;
            return false;
        }
    }
}
