/*
 * Stores the session context strip's window title, title, detail text and badge list, raising
 * PropertyChanged only when an assigned value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dallario.Models;

namespace Dallario.ViewModels;

/// <summary>
/// Holds the current capture-editor session context strip state (title, detail, badges).
/// </summary>
public sealed class EditorSessionContextViewModel : INotifyPropertyChanged
{
    private IReadOnlyList<EditorSessionContextBadge> _badges = Array.Empty<EditorSessionContextBadge>();
    private string _detail = "Take a capture or open a supported still image to start reviewing.";
    private string _title = "No still session";
    private string _windowTitle = "Dallario Editor";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            if (_windowTitle == value)
                return;

            _windowTitle = value;
            OnPropertyChanged();
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
                return;

            _title = value;
            OnPropertyChanged();
        }
    }

    public string Detail
    {
        get => _detail;
        set
        {
            if (_detail == value)
                return;

            _detail = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<EditorSessionContextBadge> Badges
    {
        get => _badges;
        set
        {
            // Compares by reference, not by contents. Assigning a new list with the same badges
            // notifies, while assigning the same instance again after changing it in place raises
            // nothing.
            if (ReferenceEquals(_badges, value))
                return;

            _badges = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasBadges));
        }
    }

    /// <summary>
    /// Computed from the current list on read and announced by the Badges setter. An empty list
    /// gives false.
    /// </summary>
    public bool HasBadges => _badges.Count > 0;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
