/*
 * Builds the recent-artifacts window in three layers. Each recorded artifact becomes a read-only
 * item whose labels are worked out once from its kind, its metadata and the file system. A list
 * view model holds the items, the selection, the search text and the summary strings. The window
 * sends every button press, double-click and search edit to callbacks carried in a context record.
 * Whoever owns that context refills the list through ReplaceArtifacts, which then restores the
 * selection and rewrites the messages. A factory creates the window and returns it as a host
 * interface.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Every value except IsPinned is fixed when the item is built, so a change to the artifact or to
/// the disk needs a new instance.
/// </summary>
internal sealed class RecentWorkspaceArtifactItemViewModel
{
    public RecentWorkspaceArtifactItemViewModel(RecentWorkspaceArtifact artifact)
    {
        // A null artifact throws before any label is computed.
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        // Whether the path exists is checked once, here, and AvailabilityLabel is derived from it.
        Exists = RecentWorkspaceService.Exists(artifact);
        // Case folders have trailing separators trimmed first, because GetFileName returns an
        // empty string for a path ending in a separator. For example, "C:\cases\alpha\" is trimmed
        // to "C:\cases\alpha", which gives "alpha".
        Title = artifact.Kind == RecentWorkspaceArtifactKind.CaseFolder
            ? Path.GetFileName(artifact.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : Path.GetFileName(artifact.Path);
        // When no file name can be taken, as with a drive root, the whole path becomes the title.
        if (string.IsNullOrWhiteSpace(Title))
        {
            Title = artifact.Path;
        }

        // A kind not listed in any of these switches falls back to the default arm.
        KindLabel = artifact.Kind switch
        {
            RecentWorkspaceArtifactKind.StillImage => "Still image",
            RecentWorkspaceArtifactKind.StillProject => "Still project",
            RecentWorkspaceArtifactKind.GuideHtml => "Guide HTML",
            RecentWorkspaceArtifactKind.ChecklistHtml => "Checklist HTML",
            RecentWorkspaceArtifactKind.AppendixHtml => "Appendix HTML",
            RecentWorkspaceArtifactKind.TicketPack => "Ticket pack",
            RecentWorkspaceArtifactKind.CaseFolder => "Case folder",
            _ => "Artifact"
        };
        // Groups the seven kinds into four categories: the three HTML kinds share "Guide", and
        // ticket packs share "Handoff" with case folders.
        CategoryLabel = artifact.Kind switch
        {
            RecentWorkspaceArtifactKind.StillImage => "Capture",
            RecentWorkspaceArtifactKind.StillProject => "Project",
            RecentWorkspaceArtifactKind.GuideHtml or RecentWorkspaceArtifactKind.ChecklistHtml or RecentWorkspaceArtifactKind.AppendixHtml => "Guide",
            RecentWorkspaceArtifactKind.TicketPack or RecentWorkspaceArtifactKind.CaseFolder => "Handoff",
            _ => "Artifact"
        };
        // These strings are icon characters. Several kinds share one, and an unlisted kind gets
        // the same one as the HTML kinds.
        Glyph = artifact.Kind switch
        {
            RecentWorkspaceArtifactKind.StillImage => "\uE91B",
            RecentWorkspaceArtifactKind.StillProject => "\uE7C3",
            RecentWorkspaceArtifactKind.GuideHtml => "\uE8A5",
            RecentWorkspaceArtifactKind.ChecklistHtml => "\uE8A5",
            RecentWorkspaceArtifactKind.AppendixHtml => "\uE8A5",
            RecentWorkspaceArtifactKind.TicketPack => "\uE8B7",
            RecentWorkspaceArtifactKind.CaseFolder => "\uE8B7",
            _ => "\uE8A5"
        };
        PathLabel = artifact.Path;
        // Converts the stored time to local time and prints it in a fixed format that does not
        // change with culture.
        UpdatedLabel = $"Updated {artifact.LastAccessedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
        AvailabilityLabel = Exists ? "Available locally" : "Path is missing";
        // Only three kinds get their own verb; every other kind shows "Open".
        OpenActionLabel = artifact.Kind switch
        {
            RecentWorkspaceArtifactKind.StillImage => "Open in Editor",
            RecentWorkspaceArtifactKind.StillProject => "Open Project",
            RecentWorkspaceArtifactKind.CaseFolder => "Open Folder",
            _ => "Open"
        };
        // Metadata may be null. A null metadata or an unlisted role leaves the label empty, so
        // HasVariantLabel is false.
        VariantLabel = artifact.Metadata?.Role switch
        {
            RecentWorkspaceArtifactRole.RawEvidence => "Raw",
            RecentWorkspaceArtifactRole.EditedDerivative => "Edited",
            _ => string.Empty
        };
        ContextSummaryLabel = artifact.Metadata?.SummaryText ?? string.Empty;
        // Optional labels stay empty when their source text is blank, which keeps the matching Has
        // flag false.
        WindowTitleLabel = string.IsNullOrWhiteSpace(artifact.Metadata?.WindowTitle)
            ? string.Empty
            : "Window title · " + artifact.Metadata.WindowTitle;
        TagLabel = string.IsNullOrWhiteSpace(artifact.Metadata?.TagText)
            ? string.Empty
            : "Tags · " + artifact.Metadata.TagText;
        CaseLabel = string.IsNullOrWhiteSpace(artifact.Metadata?.CaseText)
            ? string.Empty
            : "Case · " + artifact.Metadata.CaseText;
        // The related-file checks run once, when the item is built. A raw or edited file that is
        // deleted or created later is not reflected until the list is rebuilt. Only captures
        // (StillImage) can offer these variants.
        CanOpenRelatedRawArtifact = artifact.Kind == RecentWorkspaceArtifactKind.StillImage &&
            !string.IsNullOrWhiteSpace(artifact.Metadata?.RelatedRawArtifactPath) &&
            File.Exists(artifact.Metadata.RelatedRawArtifactPath);
        CanOpenRelatedEditedArtifact = artifact.Kind == RecentWorkspaceArtifactKind.StillImage &&
            !string.IsNullOrWhiteSpace(artifact.Metadata?.RelatedEditedArtifactPath) &&
            File.Exists(artifact.Metadata.RelatedEditedArtifactPath);
    }

    public RecentWorkspaceArtifact Artifact { get; }
    public bool Exists { get; }
    /// <summary>
    /// Read from the artifact on every access rather than copied. This class raises no change
    /// notification for it.
    /// </summary>
    public bool IsPinned => Artifact.IsPinned;
    public string Title { get; }
    public string KindLabel { get; }
    public string CategoryLabel { get; }
    public string Glyph { get; }
    public string PathLabel { get; }
    public string UpdatedLabel { get; }
    public string AvailabilityLabel { get; }
    public string OpenActionLabel { get; }
    public string VariantLabel { get; }
    public bool HasVariantLabel => !string.IsNullOrWhiteSpace(VariantLabel);
    public string ContextSummaryLabel { get; }
    public bool HasContextSummary => !string.IsNullOrWhiteSpace(ContextSummaryLabel);
    public string WindowTitleLabel { get; }
    public bool HasWindowTitle => !string.IsNullOrWhiteSpace(WindowTitleLabel);
    public string TagLabel { get; }
    public bool HasTagLabel => !string.IsNullOrWhiteSpace(TagLabel);
    public string CaseLabel { get; }
    public bool HasCaseLabel => !string.IsNullOrWhiteSpace(CaseLabel);
    public bool CanOpenRelatedRawArtifact { get; }
    public bool CanOpenRelatedEditedArtifact { get; }
}

/// <summary>
/// Holds the state the window binds to; each setter raises PropertyChanged only when the value
/// really changes.
/// </summary>
internal sealed class RecentWorkspaceViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private string _searchQuery = string.Empty;
    /// <summary>
    /// These defaults match the text ReplaceArtifacts writes when no artifacts exist, so the window
    /// reads the same before its first fill.
    /// </summary>
    private string _summary = "Recent local artifacts appear here after you open, save, or export them.";
    private string _emptyStateMessage = "No local artifacts have been opened, saved, or exported yet.";
    private RecentWorkspaceArtifactItemViewModel? _selectedArtifact;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<RecentWorkspaceArtifactItemViewModel> Artifacts { get; } = new();

    public RecentWorkspaceArtifactItemViewModel? SelectedArtifact
    {
        get => _selectedArtifact;
        set
        {
            // Compares references, so a rebuilt item for the same path counts as a new selection.
            if (ReferenceEquals(_selectedArtifact, value))
            {
                return;
            }

            _selectedArtifact = value;
            // The derived properties below read SelectedArtifact, so each one is notified here.
            // Without that, bound controls would keep the previous item's labels and enabled
            // state.
            OnPropertyChanged(nameof(SelectedArtifact));
            OnPropertyChanged(nameof(HasSelectedArtifact));
            OnPropertyChanged(nameof(OpenActionLabel));
            OnPropertyChanged(nameof(PinActionLabel));
            OnPropertyChanged(nameof(CanOpenRelatedRawArtifact));
            OnPropertyChanged(nameof(CanOpenRelatedEditedArtifact));
        }
    }

    public string Summary
    {
        get => _summary;
        set
        {
            if (string.Equals(_summary, value, StringComparison.Ordinal))
            {
                return;
            }

            _summary = value;
            OnPropertyChanged(nameof(Summary));
        }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // Null is turned into an empty string, so HasSearchQuery and the Trim calls in
            // ReplaceArtifacts never see null.
            var normalized = value ?? string.Empty;
            if (string.Equals(_searchQuery, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _searchQuery = normalized;
            OnPropertyChanged(nameof(SearchQuery));
            OnPropertyChanged(nameof(HasSearchQuery));
        }
    }

    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(SearchQuery);

    public string EmptyStateMessage
    {
        get => _emptyStateMessage;
        set
        {
            if (string.Equals(_emptyStateMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            _emptyStateMessage = value;
            OnPropertyChanged(nameof(EmptyStateMessage));
        }
    }

    /// <summary>
    /// Clearing or refilling the collection does not notify this property; ReplaceArtifacts raises
    /// it after each refill.
    /// </summary>
    public bool HasArtifacts => Artifacts.Count > 0;
    public bool HasSelectedArtifact => SelectedArtifact is not null;
    public string OpenActionLabel => SelectedArtifact?.OpenActionLabel ?? "Open";
    public string PinActionLabel => SelectedArtifact?.IsPinned == true ? "Unpin" : "Pin";
    public bool CanOpenRelatedRawArtifact => SelectedArtifact?.CanOpenRelatedRawArtifact == true;
    public bool CanOpenRelatedEditedArtifact => SelectedArtifact?.CanOpenRelatedEditedArtifact == true;

    /// <summary>
    /// Replaces the whole list, picks the selection again by path, and rewrites both messages.
    /// totalArtifactCount is the count before filtering and decides between "nothing recorded" and
    /// "nothing matches". The current SearchQuery is read, so it should be set before this call.
    /// </summary>
    public void ReplaceArtifacts(IReadOnlyList<RecentWorkspaceArtifactItemViewModel> items, int totalArtifactCount, string? selectedPath = null)
    {
        // Throws before the list is cleared, so null items leave the current list as it was.
        ArgumentNullException.ThrowIfNull(items);

        Artifacts.Clear();
        foreach (var item in items)
        {
            Artifacts.Add(item);
        }

        OnPropertyChanged(nameof(HasArtifacts));
        // The path match ignores case. With no path or no match, the first item is selected; an
        // empty list sets the selection to null.
        var preferredSelection = selectedPath is null
            ? null
            : Artifacts.FirstOrDefault(item => string.Equals(item.Artifact.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
        SelectedArtifact = preferredSelection ?? Artifacts.FirstOrDefault();

        // Counts pins among the visible items only. For example, 3 of 10 items matching "log" with
        // one pinned gives "3 of 10 local artifacts match "log" · 1 pinned in view.".
        var pinnedCount = Artifacts.Count(item => item.IsPinned);
        // The arm order matters: empty results are handled first, then any active search, so the
        // single-item wording appears only when no query is set.
        Summary = Artifacts.Count switch
        {
            0 when totalArtifactCount == 0 => "Recent local artifacts appear here after you open, save, or export them.",
            0 => $"No local artifacts match \"{SearchQuery.Trim()}\".",
            _ when HasSearchQuery => pinnedCount > 0
                ? $"{Artifacts.Count} of {totalArtifactCount} local artifacts match \"{SearchQuery.Trim()}\" · {pinnedCount} pinned in view."
                : $"{Artifacts.Count} of {totalArtifactCount} local artifacts match \"{SearchQuery.Trim()}\".",
            1 when pinnedCount == 1 => "1 recent local artifact · 1 pinned item.",
            1 => "1 recent local artifact.",
            _ when pinnedCount > 0 => $"{Artifacts.Count} recent local artifacts · {pinnedCount} pinned items.",
            _ => $"{Artifacts.Count} recent local artifacts."
        };
        // Chosen from the total alone. With nothing recorded it explains how artifacts appear;
        // otherwise it assumes the search hid every item.
        EmptyStateMessage = totalArtifactCount == 0
            ? "No local artifacts have been opened, saved, or exported yet."
            : $"No local artifacts match \"{SearchQuery.Trim()}\". Try file names, OCR text, annotation text, guide text, or tags.";
    }

    /// <summary>
    /// CallerMemberName fills in the name only when no argument is given; every call in this class
    /// passes nameof explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

public partial class RecentWorkspaceWindow : Window, IRecentWorkspaceWindowHost
{
    /// <summary>
    /// Holds the view model and all the action callbacks; the window keeps no list logic of its
    /// own.
    /// </summary>
    private readonly RecentWorkspaceWindowContext _context;

    internal RecentWorkspaceWindow(RecentWorkspaceWindowContext context)
    {
        // A null context throws before InitializeComponent, so no controls are created.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        InitializeComponent();
        // The DataContext is the whole record, so bindings reach the list through its ViewModel
        // member.
        DataContext = context;
    }

    /// <summary>
    /// The host's users get this window itself as the owner for the dialogs they show.
    /// </summary>
    Window IRecentWorkspaceWindowHost.DialogOwner => this;

    /// <summary>
    /// Passes subscriptions through to the Window's own Closed event, so handlers run when the real
    /// window closes.
    /// </summary>
    event EventHandler IRecentWorkspaceWindowHost.Closed
    {
        add
        {
            Closed += value;
        }
        remove
        {
            Closed -= value;
        }
    }

    Window IRecentWorkspaceWindowHost.Owner
    {
        get => Owner;
        set => Owner = value;
    }

    void IRecentWorkspaceWindowHost.Close()
    {
        Close();
    }

    /// <summary>
    /// Each step runs only when needed. On a window that is already visible and not minimized, this
    /// just activates and focuses it.
    /// </summary>
    void IRecentWorkspaceWindowHost.BringToFront()
    {
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Focus();
    }

    /// <summary>
    /// Each button handler only calls the matching context callback; none of them changes the view
    /// model directly.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _context.RefreshArtifacts();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        _context.OpenSelectedArtifact();
    }

    private void OpenRawButton_Click(object sender, RoutedEventArgs e)
    {
        _context.OpenSelectedRawArtifact();
    }

    private void OpenEditedButton_Click(object sender, RoutedEventArgs e)
    {
        _context.OpenSelectedEditedArtifact();
    }

    private void RevealButton_Click(object sender, RoutedEventArgs e)
    {
        _context.RevealSelectedArtifact();
    }

    private void TogglePinnedButton_Click(object sender, RoutedEventArgs e)
    {
        _context.TogglePinnedSelectedArtifact();
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        _context.RemoveSelectedArtifact();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the current selection rather than whichever element was under the pointer.
    /// </summary>
    private void ArtifactListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _context.OpenSelectedArtifact();
    }

    /// <summary>
    /// Runs on every text change, including each keystroke, and passes the full text each time. A
    /// sender that is not a TextBox is ignored.
    /// </summary>
    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox)
        {
            return;
        }

        _context.ApplySearchQuery(textBox.Text);
    }
}

/// <summary>
/// Bundles the view model with one callback per window action. Only the search callback takes an
/// argument, the raw text of the box.
/// </summary>
internal sealed record RecentWorkspaceWindowContext(
    RecentWorkspaceViewModel ViewModel,
    Action OpenSelectedArtifact,
    Action OpenSelectedRawArtifact,
    Action OpenSelectedEditedArtifact,
    Action RevealSelectedArtifact,
    Action TogglePinnedSelectedArtifact,
    Action RemoveSelectedArtifact,
    Action RefreshArtifacts,
    Action<string> ApplySearchQuery);

/// <summary>
/// Callers get back only the host interface, so they never depend on the concrete window type.
/// </summary>
internal sealed class RecentWorkspaceWindowFactory : IRecentWorkspaceWindowFactory
{
    public IRecentWorkspaceWindowHost Create(RecentWorkspaceWindowContext context)
    {
        return new RecentWorkspaceWindow(context);
    }
}
