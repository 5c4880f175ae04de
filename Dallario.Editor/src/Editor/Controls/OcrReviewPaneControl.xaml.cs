/*
 * Builds the OCR review pane from its XAML and exposes its border, summary text, review text box,
 * and copy and hide buttons as read-only properties.
 */
using System.Windows;
using System.Windows.Controls;
using Dallario.Models;

namespace Dallario.Editor.Controls;

public partial class OcrReviewPaneControl : UserControl
{
    public OcrReviewPaneControl() => InitializeComponent();
    public Border PaneBorder => OcrReviewPane;
    public TextBlock SummaryTextBlock => OcrReviewSummaryText;
    public TextBox ReviewTextBox => OcrReviewTextBox;
    public Button CopyButton => CopyExtractedTextButton;
    public Button HideButton => CloseOcrReviewButton;
}
