/*
 * Runs a single recent-workspace window. It loads the tracked artifacts from the recent workspace
 * service, wraps each one in an item view model, and filters them by search query into the shared
 * view model. The window receives a context of callbacks for open, reveal, pin, remove, refresh
 * and search. Each action reads the view model's current selection, calls the service or an open
 * delegate, reloads the list when the stored data changed, and reports the outcome through the
 * workflow status callback. The window reference is the only open/closed state, and both Close and
 * the window's own Closed event clear it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class RecentWorkspaceWindowController
{
    private readonly Window _owner;
    private readonly RecentWorkspaceService _recentWorkspaceService;
    /// <summary>
    /// Passed unchanged to every service call, so loads and writes all use the same location; null
    /// is allowed.
    /// </summary>
    private readonly string? _recentWorkspaceDirectoryOverride;
    private readonly Action<string> _openStillImage;
    private readonly Action<string> _openStillProject;
    private readonly Action<string> _openExternalArtifact;
    private readonly Action<string> _revealArtifact;
    private readonly Action<WorkflowStatus> _applyWorkflowStatus;
    private readonly IRecentWorkspaceWindowFactory _windowFactory;

    private readonly RecentWorkspaceViewModel _viewModel = new();
    /// <summary>
    /// The full, unfiltered result of the last load. The view model only receives the filtered
    /// subset, while ResolveRelatedArtifact searches this whole list.
    /// </summary>
    private IReadOnlyList<RecentWorkspaceArtifactItemViewModel> _allArtifacts = Array.Empty<RecentWorkspaceArtifactItemViewModel>();
    /// <summary>
    /// Non-null exactly while a window is open; IsOpen, Close and RefreshIfOpen all depend on this.
    /// </summary>
    private IRecentWorkspaceWindowHost? _window;

    public RecentWorkspaceWindowController(
        Window owner,
        RecentWorkspaceService recentWorkspaceService,
        string? recentWorkspaceDirectoryOverride,
        Action<string> openStillImage,
        Action<string> openStillProject,
        Action<string>? openExternalArtifact,
        Action<string>? revealArtifact,
        Action<WorkflowStatus> applyWorkflowStatus,
        IRecentWorkspaceWindowFactory? windowFactory = null)
    {
        _owner = owner;
        _recentWorkspaceService = recentWorkspaceService ?? throw new ArgumentNullException(nameof(recentWorkspaceService));
        _recentWorkspaceDirectoryOverride = recentWorkspaceDirectoryOverride;
        _openStillImage = openStillImage ?? throw new ArgumentNullException(nameof(openStillImage));
        _openStillProject = openStillProject ?? throw new ArgumentNullException(nameof(openStillProject));
        // When the caller passes null, the static helpers below are used instead: opening through
        // the shell and revealing in File Explorer.
        _openExternalArtifact = openExternalArtifact ?? OpenExternalArtifact;
        _revealArtifact = revealArtifact ?? RevealArtifact;
        _applyWorkflowStatus = applyWorkflowStatus ?? throw new ArgumentNullException(nameof(applyWorkflowStatus));
        _windowFactory = windowFactory ?? new RecentWorkspaceWindowFactory();
    }

    public bool IsOpen => _window is not null;

    public RecentWorkspaceViewModel ViewModel => _viewModel;

    /// <summary>
    /// The list is reloaded on every call, so an already open window also picks up changes. A new
    /// window is created only on the first call or after the previous window closed.
    /// </summary>
    public void OpenOrActivate()
    {
        RefreshArtifacts();

        if (_window is null)
        {
            var context = new RecentWorkspaceWindowContext(
                _viewModel,
                OpenSelectedArtifact,
                OpenSelectedRawArtifact,
                OpenSelectedEditedArtifact,
                RevealSelectedArtifact,
                TogglePinnedSelectedArtifact,
                RemoveSelectedArtifact,
                RefreshArtifacts,
                ApplySearchQuery);

            var window = _windowFactory.Create(context);
            window.Owner = _owner;
            // This handler clears _window when the user closes the window directly, so the next
            // call builds a fresh window.
            window.Closed += OnWindowClosed;
            _window = window;
        }

        _window.BringToFront();
        // The status text depends on HasArtifacts after the refresh above, so it reflects the list
        // that was just loaded.
        _applyWorkflowStatus(new WorkflowStatus(
            "Workspace",
            _viewModel.HasArtifacts
                ? "Local workspace window is open for recent artifacts."
                : "Local workspace window is open and ready for the first saved or exported artifact."));
    }

    /// <summary>
    /// The field is cleared and the Closed handler detached before closing, so OnWindowClosed
    /// cannot also post a "closed" status. suppressStatus lets callers close the window silently.
    /// </summary>
    public void Close(bool suppressStatus = false)
    {
        if (_window is null)
        {
            return;
        }

        var window = _window;
        _window = null;
        window.Closed -= OnWindowClosed;
        window.Close();

        if (!suppressStatus)
        {
            _applyWorkflowStatus(new WorkflowStatus("Ready", "Local workspace window was closed."));
        }
    }

    /// <summary>
    /// Lets other code push list changes into an open window without opening a closed one.
    /// </summary>
    public void RefreshIfOpen()
    {
        if (_window is null)
        {
            return;
        }

        RefreshArtifacts();
    }

    /// <summary>
    /// The selected path is captured before the reload because the item objects are rebuilt on each
    /// load. The selection can only be restored by matching the path in the new set.
    /// </summary>
    private void RefreshArtifacts()
    {
        var selectedPath = _viewModel.SelectedArtifact?.Artifact.Path;
        _allArtifacts = _recentWorkspaceService
            .Load(_recentWorkspaceDirectoryOverride)
            .Select(artifact => new RecentWorkspaceArtifactItemViewModel(artifact))
            .ToArray();
        ApplyFilter(selectedPath);
    }

    /// <summary>
    /// The query is stored on the view model first, because MatchesSearchQuery reads it from there
    /// rather than from the parameter.
    /// </summary>
    private void ApplySearchQuery(string? searchQuery)
    {
        _viewModel.SearchQuery = searchQuery;
        ApplyFilter(_viewModel.SelectedArtifact?.Artifact.Path);
    }

    private void ApplyFilter(string? selectedPath)
    {
        var filteredItems = _allArtifacts
            .Where(MatchesSearchQuery)
            .ToArray();
        // Passes the filtered items, the unfiltered total and the path to reselect, so the total
        // still counts items hidden by the search.
        _viewModel.ReplaceArtifacts(filteredItems, _allArtifacts.Count, selectedPath);
    }

    private void OpenSelectedArtifact()
    {
        var selected = _viewModel.SelectedArtifact;
        if (selected is null)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", "Choose a recent artifact first."));
            return;
        }

        if (!selected.Exists)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", $"'{selected.Title}' is no longer available at its stored path."));
            return;
        }

        // Still images and still projects go to the editor delegates. Every other kind is opened
        // externally, then tracked again with the service, reloaded and reported here.
        try
        {
            switch (selected.Artifact.Kind)
            {
                case RecentWorkspaceArtifactKind.StillImage:
                    _openStillImage(selected.Artifact.Path);
                    break;
                case RecentWorkspaceArtifactKind.StillProject:
                    _openStillProject(selected.Artifact.Path);
                    break;
                default:
                    _openExternalArtifact(selected.Artifact.Path);
                    _recentWorkspaceService.TrackArtifact(selected.Artifact, _recentWorkspaceDirectoryOverride);
                    RefreshIfOpen();
                    _applyWorkflowStatus(new WorkflowStatus("Workspace", $"Opened '{selected.Title}' from the local workspace."));
                    break;
            }
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(RecentWorkspaceWindowController), $"Opening workspace artifact '{selected.Artifact.Path}' failed.", ex);
            _applyWorkflowStatus(new WorkflowStatus("Workspace", $"Opening '{selected.Title}' failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Opens the raw evidence path recorded in the selected item's metadata as a still image. A
    /// missing path gets its own message.
    /// </summary>
    private void OpenSelectedRawArtifact()
    {
        OpenRelatedStillArtifact(
            selected => selected.Artifact.Metadata?.RelatedRawArtifactPath,
            RecentWorkspaceArtifactRole.RawEvidence,
            "No raw evidence path is available for the selected artifact.");
    }

    private void OpenSelectedEditedArtifact()
    {
        OpenRelatedStillArtifact(
            selected => selected.Artifact.Metadata?.RelatedEditedArtifactPath,
            RecentWorkspaceArtifactRole.EditedDerivative,
            "No edited still path is available for the selected artifact.");
    }

    /// <summary>
    /// Applies the same selection and existence checks as OpenSelectedArtifact before handing the
    /// path to the reveal delegate.
    /// </summary>
    private void RevealSelectedArtifact()
    {
        var selected = _viewModel.SelectedArtifact;
        if (selected is null)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", "Choose a recent artifact first."));
            return;
        }

        if (!selected.Exists)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", $"'{selected.Title}' is no longer available at its stored path."));
            return;
        }

        try
        {
            _revealArtifact(selected.Artifact.Path);
            _applyWorkflowStatus(new WorkflowStatus("Workspace", $"Revealed '{selected.Title}' in File Explorer."));
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(RecentWorkspaceWindowController), $"Revealing workspace artifact '{selected.Artifact.Path}' failed.", ex);
            _applyWorkflowStatus(new WorkflowStatus("Workspace", $"Revealing '{selected.Title}' failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// selected is captured before the refresh, so selected.IsPinned still holds the old state.
    /// That old state decides both the new value passed to SetPinned and the message: an item that
    /// was pinned is reported as removed from pinned items.
    /// </summary>
    private void TogglePinnedSelectedArtifact()
    {
        var selected = _viewModel.SelectedArtifact;
        if (selected is null)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", "Choose a recent artifact first."));
            return;
        }

        _recentWorkspaceService.SetPinned(selected.Artifact.Path, !selected.IsPinned, _recentWorkspaceDirectoryOverride);
        RefreshArtifacts();
        _applyWorkflowStatus(new WorkflowStatus(
            "Workspace",
            selected.IsPinned
                ? $"Removed '{selected.Title}' from pinned workspace items."
                : $"Pinned '{selected.Title}' in the local workspace."));
    }

    /// <summary>
    /// Removes only the entry from the service's list by path, then reloads. The status reports
    /// removal from the list.
    /// </summary>
    private void RemoveSelectedArtifact()
    {
        var selected = _viewModel.SelectedArtifact;
        if (selected is null)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", "Choose a recent artifact first."));
            return;
        }

        _recentWorkspaceService.RemoveArtifact(selected.Artifact.Path, _recentWorkspaceDirectoryOverride);
        RefreshArtifacts();
        _applyWorkflowStatus(new WorkflowStatus("Workspace", $"Removed '{selected.Title}' from the local workspace list."));
    }

    /// <summary>
    /// Runs when the window closes on its own. It detaches the handler and forgets the window so
    /// that OpenOrActivate creates a new one next time.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
            _window = null;
        }

        _applyWorkflowStatus(new WorkflowStatus("Ready", "Local workspace window was closed."));
    }

    /// <summary>
    /// Opens the path with its associated application through the shell. The returned Process,
    /// which may be null, is disposed at once without waiting for it.
    /// </summary>
    private static void OpenExternalArtifact(string path)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        };
        using var _ = Process.Start(startInfo);
    }

    private static void RevealArtifact(string path)
    {
        // For directories, trailing separators are trimmed before building the /select argument.
        // For example, C:\Work\ becomes /select,"C:\Work". Files are passed through as they are.
        var arguments = Directory.Exists(path)
            ? $"/select,\"{path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}\""
            : $"/select,\"{path}\"";
        var startInfo = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = arguments,
            UseShellExecute = true
        };
        using var _ = Process.Start(startInfo);
    }

    /// <summary>
    /// Shared by the raw and edited open actions. It checks for a selection, a non-blank related
    /// path and an existing file, and each failure posts its own status. fallbackRole matters only
    /// when the related file is not already in the loaded list.
    /// </summary>
    private void OpenRelatedStillArtifact(
        Func<RecentWorkspaceArtifactItemViewModel, string?> relatedPathSelector,
        RecentWorkspaceArtifactRole fallbackRole,
        string missingPathMessage)
    {
        ArgumentNullException.ThrowIfNull(relatedPathSelector);

        var selected = _viewModel.SelectedArtifact;
        if (selected is null)
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", "Choose a recent artifact first."));
            return;
        }

        var relatedPath = relatedPathSelector(selected);
        if (string.IsNullOrWhiteSpace(relatedPath))
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", missingPathMessage));
            return;
        }

        // File.Exists rejects directories as well as missing files.
        if (!File.Exists(relatedPath))
        {
            _applyWorkflowStatus(new WorkflowStatus("Workspace", $"'{Path.GetFileName(relatedPath)}' is no longer available at its stored path."));
            return;
        }

        var relatedArtifact = ResolveRelatedArtifact(selected, relatedPath, fallbackRole);
        // Only the resolved path is passed on; the metadata built for a new entry is not used by
        // this call.
        _openStillImage(relatedArtifact.Path);
    }

    /// <summary>
    /// Prefers an already loaded artifact whose path matches, ignoring case. Otherwise it builds a
    /// new still-image artifact for the full path, stamped with the current time and false as its
    /// flag. Its metadata copies the selected item's text fields and points back to the selected
    /// artifact. A raw entry gets null and then the selected path as its last two arguments, and an
    /// edited entry gets them the other way round. Any other role reuses the selected metadata as
    /// it is.
    /// </summary>
    private RecentWorkspaceArtifact ResolveRelatedArtifact(
        RecentWorkspaceArtifactItemViewModel selected,
        string relatedPath,
        RecentWorkspaceArtifactRole fallbackRole)
    {
        var existing = _allArtifacts
            .Select(item => item.Artifact)
            .FirstOrDefault(item => string.Equals(item.Path, relatedPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var metadata = fallbackRole switch
        {
            RecentWorkspaceArtifactRole.RawEvidence => new RecentWorkspaceArtifactMetadata(
                selected.Artifact.Metadata?.TitleText,
                selected.Artifact.Metadata?.SummaryText,
                selected.Artifact.Metadata?.WindowTitle,
                selected.Artifact.Metadata?.AnnotationText,
                selected.Artifact.Metadata?.OcrText,
                selected.Artifact.Metadata?.TagText,
                selected.Artifact.Metadata?.CaseText,
                RecentWorkspaceArtifactRole.RawEvidence,
                null,
                selected.Artifact.Path),
            RecentWorkspaceArtifactRole.EditedDerivative => new RecentWorkspaceArtifactMetadata(
                selected.Artifact.Metadata?.TitleText,
                selected.Artifact.Metadata?.SummaryText,
                selected.Artifact.Metadata?.WindowTitle,
                selected.Artifact.Metadata?.AnnotationText,
                selected.Artifact.Metadata?.OcrText,
                selected.Artifact.Metadata?.TagText,
                selected.Artifact.Metadata?.CaseText,
                RecentWorkspaceArtifactRole.EditedDerivative,
                selected.Artifact.Path,
                null),
            _ => selected.Artifact.Metadata
        };

        return new RecentWorkspaceArtifact(
            Path.GetFullPath(relatedPath),
            RecentWorkspaceArtifactKind.StillImage,
            DateTimeOffset.Now,
            false,
            metadata);
    }

    /// <summary>
    /// A blank query matches everything. Otherwise every whitespace-separated term must appear in
    /// the item's haystack, ignoring case. For example, "invoice  png" splits into "invoice" and
    /// "png", and an item matches only if both occur.
    /// </summary>
    private bool MatchesSearchQuery(RecentWorkspaceArtifactItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var query = _viewModel.SearchQuery;
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        var haystack = BuildSearchHaystack(item);
        var terms = query.Split(
            new[] { ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return terms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Joins the item's labels and non-blank metadata texts with newlines. Search terms never
    /// contain newlines, so a term cannot match across two fields.
    /// </summary>
    private static string BuildSearchHaystack(RecentWorkspaceArtifactItemViewModel item)
    {
        var metadata = item.Artifact.Metadata;
        return string.Join(
            '\n',
            new[]
            {
                item.Title,
                item.PathLabel,
                item.KindLabel,
                item.CategoryLabel,
                metadata?.TitleText,
                metadata?.SummaryText,
                metadata?.WindowTitle,
                metadata?.AnnotationText,
                metadata?.OcrText,
                metadata?.TagText,
                metadata?.CaseText
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }
}
