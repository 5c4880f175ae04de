/*
 * Code-behind for a window that edits the ordered guide steps held by the view model's workspace,
 * binding to itself so the XAML sees ViewModel, SelectedStep and HasSelectedStep. Export, reset,
 * move and remove actions are callbacks from the context object. The window only invokes them and
 * then re-derives its selection through GuideBuilderSelectionService. While open, it listens to
 * the steps collection so edits made elsewhere also re-sync the selection, and it drops that
 * listener when closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

public partial class GuideBuilderWindow : Window, INotifyPropertyChanged, IGuideBuilderWindowHost
{
    private readonly GuideBuilderSelectionService _selectionService;
    private readonly Action _exportGuide;
    private readonly Action _exportAppendix;
    private readonly Action _exportChecklist;
    private readonly Action _resetGuide;
    /// <summary>
    /// The move and remove callbacks return whether they acted; the selection is updated only in
    /// that case.
    /// </summary>
    private readonly Func<GuideDraftStep, bool> _moveUp;
    private readonly Func<GuideDraftStep, bool> _moveDown;
    private readonly Func<GuideDraftStep, bool> _remove;
    private GuideDraftStep? _selectedStep;

    /// <summary>
    /// Every context member is required; a missing one throws ArgumentNullException naming that
    /// member.
    /// </summary>
    internal GuideBuilderWindow(GuideBuilderWindowContext context)
    {
        InitializeComponent();

        ArgumentNullException.ThrowIfNull(context);
        ViewModel = context.ViewModel ?? throw new ArgumentNullException(nameof(context.ViewModel));
        _selectionService = context.SelectionService ?? throw new ArgumentNullException(nameof(context.SelectionService));
        _exportGuide = context.ExportGuide ?? throw new ArgumentNullException(nameof(context.ExportGuide));
        _exportAppendix = context.ExportAppendix ?? throw new ArgumentNullException(nameof(context.ExportAppendix));
        _exportChecklist = context.ExportChecklist ?? throw new ArgumentNullException(nameof(context.ExportChecklist));
        _resetGuide = context.ResetGuide ?? throw new ArgumentNullException(nameof(context.ResetGuide));
        _moveUp = context.MoveUp ?? throw new ArgumentNullException(nameof(context.MoveUp));
        _moveDown = context.MoveDown ?? throw new ArgumentNullException(nameof(context.MoveDown));
        _remove = context.Remove ?? throw new ArgumentNullException(nameof(context.Remove));

        DataContext = this;
        // Runs once up front so a selection is chosen for the initial list before any change.
        SyncSelection();

        // The subscription needs the collection to raise change notifications; without them, only
        // the button handlers keep the selection in step.
        if (ViewModel.Workspace.GuideSteps is INotifyCollectionChanged notifyCollection)
        {
            notifyCollection.CollectionChanged += OnGuideStepsCollectionChanged;
        }

        Closed += OnClosed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainViewModel ViewModel { get; }

    public Window DialogOwner => this;

    public GuideDraftStep? SelectedStep
    {
        get => _selectedStep;
        set
        {
            // Reference comparison skips notifications when the same step is reassigned. Each real
            // change also raises HasSelectedStep so bindings that depend on it re-evaluate.
            if (ReferenceEquals(_selectedStep, value))
            {
                return;
            }

            _selectedStep = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedStep));
        }
    }

    public bool HasSelectedStep => SelectedStep is not null;

    public void SyncSelection()
    {
        // Passes the current list and current selection to the selection service and adopts
        // whatever step it returns.
        SelectedStep = _selectionService.CoerceSelection(ViewModel.Workspace.GuideSteps, SelectedStep);
    }

    public void BringToFront()
    {
        // A minimized window is restored first so Show and Activate bring it up in its normal
        // state.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
        Focus();
    }

    private void ExportGuideButton_Click(object sender, RoutedEventArgs e)
    {
        _exportGuide();
    }

    private void ExportAppendixButton_Click(object sender, RoutedEventArgs e)
    {
        _exportAppendix();
    }

    private void ExportChecklistButton_Click(object sender, RoutedEventArgs e)
    {
        _exportChecklist();
    }

    private void ResetGuideButton_Click(object sender, RoutedEventArgs e)
    {
        _resetGuide();
        // Re-synced here as well, since the steps collection may not raise change notifications.
        SyncSelection();
    }

    private void CloseGuideBuilderButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MoveGuideStepUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStep is null)
        {
            return;
        }

        if (_moveUp(SelectedStep))
        {
            SyncSelection();
        }
    }

    private void MoveGuideStepDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStep is null)
        {
            return;
        }

        if (_moveDown(SelectedStep))
        {
            SyncSelection();
        }
    }

    private void RemoveGuideStepButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStep is null)
        {
            return;
        }

        // The index is read before removal, because IndexOf would return -1 once the step is gone.
        // SelectAfterRemoval uses it to choose the step that becomes selected.
        var index = ViewModel.Workspace.GuideSteps.IndexOf(SelectedStep);
        if (_remove(SelectedStep))
        {
            SelectedStep = _selectionService.SelectAfterRemoval(ViewModel.Workspace.GuideSteps, index);
        }
    }

    /// <summary>
    /// These explicit interface members forward to the window's own Closed event, Owner and Close,
    /// so a host can drive the window through the interface alone.
    /// </summary>
    event EventHandler? IGuideBuilderWindowHost.Closed
    {
        add => Closed += value;
        remove => Closed -= value;
    }

    Window? IGuideBuilderWindowHost.Owner
    {
        get => Owner;
        set => Owner = value;
    }

    void IGuideBuilderWindowHost.Close()
    {
        Close();
    }

    private void OnGuideStepsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SyncSelection();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The collection belongs to the view model, so without this the closed window would keep
        // receiving its change events; the handler then detaches itself from Closed.
        if (ViewModel.Workspace.GuideSteps is INotifyCollectionChanged notifyCollection)
        {
            notifyCollection.CollectionChanged -= OnGuideStepsCollectionChanged;
        }

        Closed -= OnClosed;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
