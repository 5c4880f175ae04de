/*
 * Stores the OCR review panel's text, summary, progress flag and visibility flag, raising
 * PropertyChanged only when an assigned value differs. ReviewDetail and ButtonLabel are computed
 * on read from the stored fields, so the setters they depend on also raise those names.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dallario.ViewModels;

/// <summary>
/// Holds OCR review panel state (extraction text, summary, show/hide toggle) for the capture editor.
/// </summary>
public sealed class EditorOcrReviewViewModel : INotifyPropertyChanged
{
    private string _extractedText = string.Empty;
    private string _summary = "OCR: no text extracted yet.";
    private bool _canCopyExtractedText;
    private bool _hasResult;
    private bool _isInProgress;
    private bool _isReviewVisible;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ExtractedText
    {
        get => _extractedText;
        set
        {
            if (_extractedText == value)
                return;

            _extractedText = value;
            OnPropertyChanged();
        }
    }

    public string Summary
    {
        get => _summary;
        set
        {
            if (_summary == value)
                return;

            _summary = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ReviewDetail));
        }
    }

    /// <summary>
    /// Strips a leading ordinal "OCR: " prefix of five characters, so the default summary becomes
    /// "no text extracted yet.". A summary without the prefix is returned unchanged.
    /// </summary>
    public string ReviewDetail => _summary.StartsWith("OCR: ", StringComparison.Ordinal)
        ? _summary[5..]
        : _summary;

    /// <summary>
    /// Stored as given and not derived from ExtractedText, so it is set independently of the text.
    /// </summary>
    public bool CanCopyExtractedText
    {
        get => _canCopyExtractedText;
        set
        {
            if (_canCopyExtractedText == value)
                return;

            _canCopyExtractedText = value;
            OnPropertyChanged();
        }
    }

    public bool HasResult
    {
        get => _hasResult;
        set
        {
            if (_hasResult == value)
                return;

            _hasResult = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ButtonLabel));
        }
    }

    public bool IsInProgress
    {
        get => _isInProgress;
        set
        {
            if (_isInProgress == value)
                return;

            _isInProgress = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ButtonLabel));
        }
    }

    public bool IsReviewVisible
    {
        get => _isReviewVisible;
        set
        {
            if (_isReviewVisible == value)
                return;

            _isReviewVisible = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ButtonLabel));
        }
    }

    /// <summary>
    /// Checks in priority order: in progress wins over visible, and visible wins over having a
    /// result. With IsInProgress false, IsReviewVisible true and HasResult true, the label is "Hide
    /// Text".
    /// </summary>
    public string ButtonLabel => _isInProgress ? "Extracting..." :
        _isReviewVisible ? "Hide Text" :
        _hasResult ? "Show Text" : "Extract Text";

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
