/*
 * Runs a settings dialog for the capture-review, control-window, region-preset and still-image
 * association preferences. The constructor loads each preference from its service into the
 * controls, and nothing is written back until CommitSettings runs. Commit is triggered either by
 * the Save button or by the Default Apps button. Region presets are edited as a working copy in an
 * ObservableCollection bound to the list box. Adding and editing go through a replaceable editor
 * delegate, and every list change ends by re-deriving which preset buttons are enabled.
 * Still-image checkboxes are built at runtime and kept paired with their definitions, so commit
 * can read the selection back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dallario;

public partial class DesktopSettingsWindow : Window
{
    /// <summary>
    /// Working copy of the presets. Add, edit, remove and move change only this collection, and it
    /// is not persisted until CommitSettings passes it to Save. Because the list box is bound to
    /// it, Move and RemoveAt are reflected in the UI directly.
    /// </summary>
    private readonly ObservableCollection<RegionSizePresetDefinition> _regionPresets = [];
    private readonly CaptureReviewCheckpointPreferenceService _captureReviewCheckpointPreferenceService;
    private readonly ControlWindowPreferencesService _controlWindowPreferencesService;
    private readonly RegionSizePresetConfigurationService _regionSizePresetConfigurationService;
    private readonly StillImageFileAssociationPreferenceService _stillImageFileAssociationPreferenceService;
    private readonly StillImageFileAssociationRegistrationService _stillImageFileAssociationRegistrationService;
    /// <summary>
    /// Each runtime checkbox paired with its definition, in catalog order.
    /// CreateStillImageAssociationPreferences reads type IDs from the definitions here, not from
    /// the checkbox Tag.
    /// </summary>
    private readonly List<(StillImageFileTypeDefinition Definition, CheckBox CheckBox)> _stillImageAssociationCheckBoxes = [];
    /// <summary>
    /// Receives the owner window and the preset to edit (null means create) and returns the
    /// resulting preset, or null when nothing should change.
    /// </summary>
    private readonly Func<Window, RegionSizePresetDefinition?, RegionSizePresetDefinition?> _showRegionPresetEditor;
    private readonly string _editorExecutablePath;

    public DesktopSettingsWindow(
        CaptureReviewCheckpointPreferenceService captureReviewCheckpointPreferenceService,
        ControlWindowPreferencesService controlWindowPreferencesService,
        RegionSizePresetConfigurationService regionSizePresetConfigurationService,
        Func<Window, RegionSizePresetDefinition?, RegionSizePresetDefinition?>? showRegionPresetEditor = null,
        StillImageFileAssociationPreferenceService? stillImageFileAssociationPreferenceService = null,
        StillImageFileAssociationRegistrationService? stillImageFileAssociationRegistrationService = null,
        string? editorExecutablePath = null)
    {
        _captureReviewCheckpointPreferenceService = captureReviewCheckpointPreferenceService
            ?? throw new ArgumentNullException(nameof(captureReviewCheckpointPreferenceService));
        _controlWindowPreferencesService = controlWindowPreferencesService
            ?? throw new ArgumentNullException(nameof(controlWindowPreferencesService));
        _regionSizePresetConfigurationService = regionSizePresetConfigurationService
            ?? throw new ArgumentNullException(nameof(regionSizePresetConfigurationService));
        // A caller may supply its own editor; otherwise the RegionSizePresetWindow dialog below is
        // used.
        _showRegionPresetEditor = showRegionPresetEditor ?? ShowRegionPresetEditorCore;
        _stillImageFileAssociationPreferenceService = stillImageFileAssociationPreferenceService
            ?? new StillImageFileAssociationPreferenceService();
        _stillImageFileAssociationRegistrationService = stillImageFileAssociationRegistrationService
            ?? new StillImageFileAssociationRegistrationService();
        // Resolved once and reused for every ApplyRegistration call made by CommitSettings.
        _editorExecutablePath = ResolveEditorExecutablePath(editorExecutablePath);

        // Must run before the loads below, because they assign to controls that the XAML creates.
        InitializeComponent();

        var reviewPreferences = _captureReviewCheckpointPreferenceService.Load();
        var controlPreferences = _controlWindowPreferencesService.Load();
        var stillImagePreferences = _stillImageFileAssociationPreferenceService.Load();
        PreviewBeforeEditingCheckBox.IsChecked = reviewPreferences.PreviewBeforeEditingEnabled;
        StayOnTopCheckBox.IsChecked = controlPreferences.StayOnTop;

        foreach (var preset in _regionSizePresetConfigurationService.Load())
        {
            _regionPresets.Add(preset);
        }

        RegionPresetListBox.ItemsSource = _regionPresets;
        // Starting with the first preset selected lets Edit and Remove begin enabled; with no
        // presets the index stays -1.
        if (_regionPresets.Count > 0)
        {
            RegionPresetListBox.SelectedIndex = 0;
        }

        PopulateStillImageAssociationUi(stillImagePreferences);
        // Sets the initial button state, including the no-selection case where SelectionChanged
        // never fires.
        RefreshRegionPresetCommands();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // DialogResult is set only after every save succeeds, so a failure leaves the dialog
            // open with the error shown; steps that completed before the throw stay written.
            CommitSettings();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save Dallario settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves run in a fixed order, and the still-image preferences are saved before registration is
    /// applied with the same value. An exception stops all later steps.
    /// </summary>
    internal void CommitSettings()
    {
        // Comparing with true maps an unchecked or indeterminate (null) state to false.
        _captureReviewCheckpointPreferenceService.Save(new(PreviewBeforeEditingCheckBox.IsChecked == true));
        _controlWindowPreferencesService.Save(new(StayOnTopCheckBox.IsChecked == true));
        _regionSizePresetConfigurationService.Save(_regionPresets);
        var stillImagePreferences = CreateStillImageAssociationPreferences();
        _stillImageFileAssociationPreferenceService.Save(stillImagePreferences);
        _stillImageFileAssociationRegistrationService.ApplyRegistration(stillImagePreferences, _editorExecutablePath);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void RegionPresetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshRegionPresetCommands();
    }

    private void AddRegionPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing null asks the editor for a new preset.
        var created = _showRegionPresetEditor(this, null);
        if (created == null)
        {
            return;
        }

        _regionPresets.Add(created);
        // Selects the new item so it is ready for edit or move.
        RegionPresetListBox.SelectedItem = created;
        RefreshRegionPresetCommands();
    }

    private void EditRegionPresetButton_Click(object sender, RoutedEventArgs e)
    {
        if (RegionPresetListBox.SelectedItem is not RegionSizePresetDefinition selectedPreset)
        {
            return;
        }

        var edited = _showRegionPresetEditor(this, selectedPreset);
        if (edited == null)
        {
            return;
        }

        // The item is replaced by index so it keeps its position, and the index is reassigned so
        // the replacement stays selected.
        var selectedIndex = RegionPresetListBox.SelectedIndex;
        _regionPresets[selectedIndex] = edited;
        RegionPresetListBox.SelectedIndex = selectedIndex;
        RefreshRegionPresetCommands();
    }

    private void RemoveRegionPresetButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIndex = RegionPresetListBox.SelectedIndex;
        if (selectedIndex < 0)
        {
            return;
        }

        _regionPresets.RemoveAt(selectedIndex);
        if (_regionPresets.Count > 0)
        {
            // Keeps a nearby item selected. With 3 presets, removing index 2 leaves 2 and selects
            // Min(2, 1) = 1; removing index 0 selects 0, which is now the former second item.
            RegionPresetListBox.SelectedIndex = Math.Min(selectedIndex, _regionPresets.Count - 1);
        }

        RefreshRegionPresetCommands();
    }

    private void MoveRegionPresetUpButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIndex = RegionPresetListBox.SelectedIndex;
        // Covers both no selection (-1) and an item already at the top.
        if (selectedIndex <= 0)
        {
            return;
        }

        _regionPresets.Move(selectedIndex, selectedIndex - 1);
        RegionPresetListBox.SelectedIndex = selectedIndex - 1;
        RefreshRegionPresetCommands();
    }

    private void MoveRegionPresetDownButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIndex = RegionPresetListBox.SelectedIndex;
        // With 3 presets, index 2 is last and 2 >= 3 - 1, so nothing moves; -1 means no selection.
        if (selectedIndex < 0 || selectedIndex >= _regionPresets.Count - 1)
        {
            return;
        }

        _regionPresets.Move(selectedIndex, selectedIndex + 1);
        RegionPresetListBox.SelectedIndex = selectedIndex + 1;
        RefreshRegionPresetCommands();
    }

    /// <summary>
    /// Mirrors the guards in the move, edit and remove handlers, so a button is disabled exactly
    /// when its handler would return early. SelectedIndex &gt; 0 is also false for -1.
    /// </summary>
    private void RefreshRegionPresetCommands()
    {
        var hasSelection = RegionPresetListBox.SelectedIndex >= 0;
        EditRegionPresetButton.IsEnabled = hasSelection;
        RemoveRegionPresetButton.IsEnabled = hasSelection;
        MoveRegionPresetUpButton.IsEnabled = RegionPresetListBox.SelectedIndex > 0;
        MoveRegionPresetDownButton.IsEnabled = hasSelection && RegionPresetListBox.SelectedIndex < _regionPresets.Count - 1;
    }

    private void PopulateStillImageAssociationUi(StillImageFileAssociationPreferences preferences)
    {
        // The stored IDs are normalized first and matched case-insensitively, so an ID stored with
        // different casing still checks its box.
        var selectedTypeIds = StillImageFileAssociationPreferenceService.Normalize(preferences).SelectedTypeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in StillImageFileTypeCatalog.GetAssociationSelectableDefinitions())
        {
            // The first checkbox gets no top margin and each later one gets 8. IsChecked is set
            // here, before the handlers below are attached, so building the list raises no Checked
            // events.
            var checkBox = new CheckBox
            {
                IsChecked = selectedTypeIds.Contains(definition.Id),
                IsEnabled = definition.SupportsAssociationSelection,
                Margin = new Thickness(0, _stillImageAssociationCheckBoxes.Count == 0 ? 0 : 8, 0, 0),
                Tag = definition.Id,
                ToolTip = definition.DecisionNote,
                Content = CreateStillImageAssociationLabel(definition)
            };
            // Both transitions go to one handler, so any toggle re-evaluates the Default Apps
            // button.
            checkBox.Checked += StillImageAssociationCheckBox_Changed;
            checkBox.Unchecked += StillImageAssociationCheckBox_Changed;
            _stillImageAssociationCheckBoxes.Add((definition, checkBox));
            StillImageAssociationCheckBoxPanel.Children.Add(checkBox);
        }

        foreach (var definition in StillImageFileTypeCatalog.GetDeferredOrOutOfScopeDefinitions())
        {
            DeferredStillImageFormatPanel.Children.Add(CreateDeferredStillImageFormatLabel(definition));
        }

        // Needed explicitly because the initial IsChecked values raised no events.
        RefreshStillImageAssociationCommands();
    }

    private static FrameworkElement CreateStillImageAssociationLabel(StillImageFileTypeDefinition definition)
    {
        // Strips the leading dot and upper-cases each extension, so ".png" and ".jpeg" become
        // "PNG, JPEG".
        var extensions = string.Join(", ", definition.Extensions.Select(static extension => extension.TrimStart('.').ToUpperInvariant()));
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = $"{definition.DisplayName} ({extensions})"
        });
        panel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 11,
            Foreground = Brushes.DimGray,
            Text = definition.DecisionNote,
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    private static FrameworkElement CreateDeferredStillImageFormatLabel(StillImageFileTypeDefinition definition)
    {
        var extensions = string.Join(", ", definition.Extensions.Select(static extension => extension.TrimStart('.').ToUpperInvariant()));
        // Same layout as the association label, plus a bottom margin of 6 to separate entries in
        // the deferred list.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = $"{definition.DisplayName} ({extensions})"
        });
        panel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 11,
            Foreground = Brushes.DimGray,
            Text = definition.DecisionNote,
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    private void StillImageAssociationCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        RefreshStillImageAssociationCommands();
    }

    private void RefreshStillImageAssociationCommands()
    {
        // Enabled only while at least one checkbox is checked.
        OpenWindowsDefaultAppsButton.IsEnabled = _stillImageAssociationCheckBoxes.Any(entry => entry.CheckBox.IsChecked == true);
    }

    private StillImageFileAssociationPreferences CreateStillImageAssociationPreferences()
    {
        // IDs come out in catalog order; unchecked and indeterminate boxes are skipped.
        var selectedTypeIds = _stillImageAssociationCheckBoxes
            .Where(static entry => entry.CheckBox.IsChecked == true)
            .Select(static entry => entry.Definition.Id)
            .ToArray();
        return new StillImageFileAssociationPreferences(selectedTypeIds);
    }

    private void OpenWindowsDefaultAppsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // All settings, including registration, are committed before the Windows page opens.
            // If any commit step throws, the page is not opened and the error is shown instead.
            CommitSettings();
            _stillImageFileAssociationRegistrationService.OpenDefaultAppsSettings();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open Windows Default Apps", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string ResolveEditorExecutablePath(string? editorExecutablePath)
    {
        // A null, empty or whitespace argument falls back to Dallario.Editor.exe beside the
        // application base directory; the path is not checked for existence.
        if (!string.IsNullOrWhiteSpace(editorExecutablePath))
        {
            return editorExecutablePath;
        }

        var fallbackPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Dallario.Editor.exe");
        return fallbackPath;
    }

    private RegionSizePresetDefinition? ShowRegionPresetEditorCore(Window owner, RegionSizePresetDefinition? existingPreset)
    {
        var dialog = new RegionSizePresetWindow(_regionSizePresetConfigurationService, existingPreset)
        {
            Owner = owner
        };
        // Anything but true, such as cancel or close, returns null, which the add and edit
        // handlers treat as no change.
        return dialog.ShowDialog() == true ? dialog.ResultPreset : null;
    }
}
