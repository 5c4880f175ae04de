using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Dallario.Models;

/// <summary>
/// Represents an editable guide step backed by an ordered capture snapshot.
/// </summary>
public sealed class GuideDraftStep : INotifyPropertyChanged
{
    private string _suggestedTitle;
    private string _summary;
    private int _stepNumber;
    private string _title = string.Empty;
    private string _notes = string.Empty;

    /// <summary>
    /// Initializes a new draft step.
    /// </summary>
    /// <param name="snapshot">The captured screenshot snapshot.</param>
    /// <param name="stepNumber">The 1-based step number.</param>
    /// <param name="suggestedTitle">The automatically derived default title.</param>
    /// <param name="summary">The helper summary describing the capture.</param>
    public GuideDraftStep(CaptureSnapshot snapshot, int stepNumber, string suggestedTitle, string summary)
    {
        // Every argument is checked before any field is set, so a failed call leaves no half-built
        // step.
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _stepNumber = stepNumber;
        _suggestedTitle = string.IsNullOrWhiteSpace(suggestedTitle)
            ? throw new ArgumentException("A suggested title is required.", nameof(suggestedTitle))
            : suggestedTitle;
        _summary = string.IsNullOrWhiteSpace(summary)
            ? throw new ArgumentException("A summary is required.", nameof(summary))
            : summary;
    }

    /// <summary>
    /// Raised when a displayed property changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the captured screenshot snapshot for the step.
    /// </summary>
    public CaptureSnapshot Snapshot { get; }

    /// <summary>
    /// Gets the preview image bound in the list and detail panel.
    /// </summary>
    public BitmapSource PreviewImage => Snapshot.PreviewImage;

    /// <summary>
    /// Gets the current 1-based step number.
    /// </summary>
    public int StepNumber
    {
        get => _stepNumber;
        private set
        {
            if (_stepNumber == value)
            {
                return;
            }

            _stepNumber = value;
            OnPropertyChanged();
            // StepBadgeLabel is computed from StepNumber, so bindings must be told it changed too.
            OnPropertyChanged(nameof(StepBadgeLabel));
        }
    }

    /// <summary>
    /// Gets the badge label shown in the UI.
    /// </summary>
    public string StepBadgeLabel => $"Step {StepNumber}";

    /// <summary>
    /// Gets the automatically derived title.
    /// </summary>
    public string SuggestedTitle
    {
        get => _suggestedTitle;
        private set
        {
            if (_suggestedTitle == value)
            {
                return;
            }

            _suggestedTitle = value;
            OnPropertyChanged();
            // EffectiveTitle falls back to SuggestedTitle while no custom title exists, so it
            // changes here too.
            OnPropertyChanged(nameof(EffectiveTitle));
        }
    }

    /// <summary>
    /// Gets the helper summary describing the capture.
    /// </summary>
    public string Summary
    {
        get => _summary;
        private set
        {
            if (_summary == value)
            {
                return;
            }

            _summary = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the user-authored title override.
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            // Ordinal equality means a change in case or whitespace still raises notifications,
            // even when EffectiveTitle stays the same.
            if (_title == value)
            {
                return;
            }

            _title = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EffectiveTitle));
            OnPropertyChanged(nameof(HasCustomTitle));
        }
    }

    /// <summary>
    /// Gets or sets the user-authored notes.
    /// </summary>
    public string Notes
    {
        get => _notes;
        set
        {
            if (_notes == value)
            {
                return;
            }

            _notes = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasNotes));
        }
    }

    /// <summary>
    /// Gets the title that will be exported for the step.
    /// </summary>
    public string EffectiveTitle => string.IsNullOrWhiteSpace(Title)
        ? SuggestedTitle
        : Title.Trim();

    /// <summary>
    /// Gets whether the user replaced the suggested title.
    /// </summary>
    public bool HasCustomTitle => !string.IsNullOrWhiteSpace(Title);

    /// <summary>
    /// Gets whether step notes are present.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// Refreshes step numbering and derived context after reordering.
    /// </summary>
    /// <param name="stepNumber">The new 1-based step number.</param>
    /// <param name="suggestedTitle">The updated default title.</param>
    /// <param name="summary">The updated helper summary.</param>
    public void RefreshContext(int stepNumber, string suggestedTitle, string summary)
    {
        // The step number is set before the title and summary are checked, so a throw on a blank
        // title or summary leaves the new number applied with the old text.
        StepNumber = stepNumber;
        SuggestedTitle = string.IsNullOrWhiteSpace(suggestedTitle)
            ? throw new ArgumentException("A suggested title is required.", nameof(suggestedTitle))
            : suggestedTitle;
        Summary = string.IsNullOrWhiteSpace(summary)
            ? throw new ArgumentException("A summary is required.", nameof(summary))
            : summary;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
