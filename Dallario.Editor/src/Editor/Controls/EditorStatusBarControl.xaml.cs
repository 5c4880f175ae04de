/*
 * A WPF status bar control that exposes its named text blocks and button as read-only properties
 * for outside code to fill, and turns copy-button clicks into a data-less event.
 */
using System;
using System.Windows.Controls;

namespace Dallario.Editor.Controls;

public partial class EditorStatusBarControl : UserControl
{
    public event EventHandler? CopyPrecisionSummaryRequested;

    public EditorStatusBarControl()
    {
        InitializeComponent();
    }

    public TextBlock StatusMessageElement => StatusMessageText;
    public TextBlock StatusKindLabelElement => StatusKindLabelText;
    public TextBlock StatusContextElement => StatusContextText;
    public Button CopyPrecisionSummaryButtonElement => CopyPrecisionSummaryButton;

    private void CopyPrecisionSummaryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The sender is this control rather than the button, and nothing is raised when no handler
        // is attached.
        CopyPrecisionSummaryRequested?.Invoke(this, EventArgs.Empty);
    }
}
