/*
 * Shows a pinned still capture in its own window and binds its title, header, detail text and
 * image to properties on the window itself. State arrives as a PinnedStillReferenceWindowState,
 * first at construction and later through UpdateState whenever the owning controller rebuilds it.
 * Each setter raises PropertyChanged only when the value actually changes. BringToFront restores,
 * shows and activates the window. The close button just closes it and leaves the controller to
 * react to the Closed event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dallario;

public partial class PinnedStillReferenceWindow : Window, INotifyPropertyChanged, IPinnedStillReferenceWindowHost
{
    private BitmapSource? _referenceImage;
    private string _detail = string.Empty;
    /// <summary>
    /// Placeholder titles; the constructor's UpdateState call replaces them before any caller can
    /// show the window.
    /// </summary>
    private string _headerTitle = "Pinned still reference";
    private string _windowTitle = "Pinned still reference";

    internal PinnedStillReferenceWindow(PinnedStillReferenceWindowState state)
    {
        InitializeComponent();
        // Bindings in the XAML resolve against this window's own properties.
        DataContext = this;
        ((IPinnedStillReferenceWindowHost)this).UpdateState(state);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Window DialogOwner => this;

    public string WindowTitle
    {
        get => _windowTitle;
        private set
        {
            if (_windowTitle == value)
            {
                return;
            }

            _windowTitle = value;
            OnPropertyChanged();
        }
    }

    public string HeaderTitle
    {
        get => _headerTitle;
        private set
        {
            if (_headerTitle == value)
            {
                return;
            }

            _headerTitle = value;
            OnPropertyChanged();
        }
    }

    public string Detail
    {
        get => _detail;
        private set
        {
            if (_detail == value)
            {
                return;
            }

            _detail = value;
            OnPropertyChanged();
        }
    }

    public BitmapSource? ReferenceImage
    {
        get => _referenceImage;
        private set
        {
            // The comparison is by reference, so a new bitmap instance always raises a change,
            // even when its pixels are identical.
            if (ReferenceEquals(_referenceImage, value))
            {
                return;
            }

            _referenceImage = value;
            OnPropertyChanged();
        }
    }

    void IPinnedStillReferenceWindowHost.UpdateState(PinnedStillReferenceWindowState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        WindowTitle = state.WindowTitle;
        HeaderTitle = state.HeaderTitle;
        Detail = state.Detail;
        ReferenceImage = state.ReferenceImage;
    }

    public void BringToFront()
    {
        // A minimized window is restored before it is shown and activated, so bringing it forward
        // also makes it visible again.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
        Focus();
    }

    private void ClosePinnedReferenceButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
