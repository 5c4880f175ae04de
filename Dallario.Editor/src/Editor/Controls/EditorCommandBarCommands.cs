/*
 * Holds the editor's shared set of WPF routed commands, each built once through Create and kept in
 * a static readonly field. Markup and code refer to these field instances. CommandBindings match a
 * command by its instance, so a new RoutedUICommand with the same name would not reach the
 * handlers bound to these. No handlers live here: each command only carries a name and display
 * text, and whatever element binds it has to supply Executed and CanExecute handlers.
 */
using System.Windows.Input;

namespace Dallario.Editor.Controls;

internal static class EditorCommandBarCommands
{
    /// <summary>
    /// RoutedUICommand takes the display text first and the name second, so Create swaps its
    /// parameters into that order. Every command is owned by this class. Commands built through
    /// this constructor start with an empty InputGestures collection, so any keyboard shortcut has
    /// to come from a binding elsewhere.
    /// </summary>
    private static RoutedUICommand Create(string name, string text)
    {
        return new RoutedUICommand(text, name, typeof(EditorCommandBarCommands));
    }

    /// <summary>
    /// In every field the name passed to Create matches the field name, and none of these names
    /// repeat, so a command's Name shows which field it came from.
    /// </summary>
    public static readonly RoutedUICommand OpenControl = Create("OpenControl", "Open capture control");

    public static readonly RoutedUICommand QuickCapture = Create("QuickCapture", "Quick capture");

    public static readonly RoutedUICommand OpenImage = Create("OpenImage", "Open image");

    public static readonly RoutedUICommand SaveCaptureAs = Create("SaveCaptureAs", "Save capture as");

    public static readonly RoutedUICommand OpenProject = Create("OpenProject", "Open project");

    public static readonly RoutedUICommand SaveProject = Create("SaveProject", "Save project");

    public static readonly RoutedUICommand SaveProjectAs = Create("SaveProjectAs", "Save project as");

    /// <summary>
    /// A WPF routed command with no CommandBinding along its route reports CanExecute false, so
    /// controls bound to a tool command stay disabled until an ancestor binds it.
    /// </summary>
    public static readonly RoutedUICommand SelectTool = Create("SelectTool", "Select tool");

    public static readonly RoutedUICommand PenTool = Create("PenTool", "Pen tool");

    public static readonly RoutedUICommand RectangleTool = Create("RectangleTool", "Rectangle tool");

    public static readonly RoutedUICommand ArrowTool = Create("ArrowTool", "Arrow tool");

    public static readonly RoutedUICommand TextTool = Create("TextTool", "Text tool");

    public static readonly RoutedUICommand GlyphStampTool = Create("GlyphStampTool", "Glyph stamp tool");

    public static readonly RoutedUICommand CropTool = Create("CropTool", "Crop tool");

    public static readonly RoutedUICommand CopySelectionTool = Create("CopySelectionTool", "Copy selection tool");

    public static readonly RoutedUICommand RepairTool = Create("RepairTool", "Repair tool");

    public static readonly RoutedUICommand CalloutTool = Create("CalloutTool", "Callout tool");

    public static readonly RoutedUICommand MagnifyTool = Create("MagnifyTool", "Magnify tool");

    public static readonly RoutedUICommand NumberedStepTool = Create("NumberedStepTool", "Numbered step tool");

    public static readonly RoutedUICommand RedactionTool = Create("RedactionTool", "Redaction tool");

    public static readonly RoutedUICommand SpotlightTool = Create("SpotlightTool", "Spotlight tool");

    /// <summary>
    /// The display text here is "Fill tool", not a spelling of the name, so UI that shows command
    /// Text reads "Fill tool" while code and markup still use FloodFillTool.
    /// </summary>
    public static readonly RoutedUICommand FloodFillTool = Create("FloodFillTool", "Fill tool");

    public static readonly RoutedUICommand EraserTool = Create("EraserTool", "Eraser tool");

    /// <summary>
    /// Apply and cancel commands come in pairs as separate instances, so each one needs its own
    /// binding and CanExecute handler.
    /// </summary>
    public static readonly RoutedUICommand ApplyCrop = Create("ApplyCrop", "Apply crop");

    public static readonly RoutedUICommand CancelCrop = Create("CancelCrop", "Cancel crop");

    public static readonly RoutedUICommand CancelImageAreaSelection = Create("CancelImageAreaSelection", "Cancel image area selection");

    public static readonly RoutedUICommand ApplyRepair = Create("ApplyRepair", "Apply repair");

    public static readonly RoutedUICommand CancelRepair = Create("CancelRepair", "Cancel repair");

    /// <summary>
    /// Opening and closing the style editor use two separate commands rather than one toggle, so
    /// each can be enabled on its own.
    /// </summary>
    public static readonly RoutedUICommand OpenCustomAnnotationStyleEditor = Create("OpenCustomAnnotationStyleEditor", "Open custom annotation style editor");

    public static readonly RoutedUICommand CloseCustomAnnotationStyleEditor = Create("CloseCustomAnnotationStyleEditor", "Close custom annotation style editor");

    public static readonly RoutedUICommand SaveCustomAnnotationStyle = Create("SaveCustomAnnotationStyle", "Save custom annotation style");

    public static readonly RoutedUICommand SelectAllAnnotations = Create("SelectAllAnnotations", "Select all annotations");

    public static readonly RoutedUICommand CopyAll = Create("CopyAll", "Copy all");

    public static readonly RoutedUICommand CopySelection = Create("CopySelection", "Copy selection");

    public static readonly RoutedUICommand DuplicateSelectedAnnotation = Create("DuplicateSelectedAnnotation", "Duplicate selected annotation");

    public static readonly RoutedUICommand BringSelectedAnnotationsForward = Create("BringSelectedAnnotationsForward", "Bring selected annotations forward");

    public static readonly RoutedUICommand SendSelectedAnnotationsBackward = Create("SendSelectedAnnotationsBackward", "Send selected annotations backward");

    public static readonly RoutedUICommand CopySelectedAnnotationStyle = Create("CopySelectedAnnotationStyle", "Copy selected annotation style");

    public static readonly RoutedUICommand ApplyCopiedAnnotationStyle = Create("ApplyCopiedAnnotationStyle", "Apply copied annotation style");

    public static readonly RoutedUICommand ApplySelectedAnnotationStyle = Create("ApplySelectedAnnotationStyle", "Apply selected annotation style");

    public static readonly RoutedUICommand ArrangeSelectedAnnotations = Create("ArrangeSelectedAnnotations", "Arrange selected annotations");

    public static readonly RoutedUICommand ClearAnnotations = Create("ClearAnnotations", "Clear annotations");

    public static readonly RoutedUICommand ToggleCompareMode = Create("ToggleCompareMode", "Toggle compare mode");

    public static readonly RoutedUICommand ExtractText = Create("ExtractText", "Extract text");

    /// <summary>
    /// Display strings are plain English literals, and some differ from a simple split of the name,
    /// such as "GIF" in capitals here.
    /// </summary>
    public static readonly RoutedUICommand ExportGif = Create("ExportGif", "Export GIF");

    public static readonly RoutedUICommand DownloadRawPng = Create("DownloadRawPng", "Download raw PNG");

    public static readonly RoutedUICommand DownloadPng = Create("DownloadPng", "Download PNG");

    public static readonly RoutedUICommand SavePng = Create("SavePng", "Save PNG");

    public static readonly RoutedUICommand DownloadPresentationPng = Create("DownloadPresentationPng", "Download presentation PNG");

    public static readonly RoutedUICommand SaveEvidencePair = Create("SaveEvidencePair", "Save evidence pair");

    public static readonly RoutedUICommand ExportTicketPack = Create("ExportTicketPack", "Export ticket pack");

    public static readonly RoutedUICommand ExportCaseFolder = Create("ExportCaseFolder", "Export case folder");

    public static readonly RoutedUICommand ExportMotion = Create("ExportMotion", "Export motion");

    /// <summary>
    /// The name and the field stay MotionExportPreset while the text reads "Export motion preset",
    /// so a search by display text will not find the field name.
    /// </summary>
    public static readonly RoutedUICommand MotionExportPreset = Create("MotionExportPreset", "Export motion preset");

    public static readonly RoutedUICommand RetryHotkey = Create("RetryHotkey", "Retry hotkey");

    public static readonly RoutedUICommand AuthAction = Create("AuthAction", "Auth action");

    /// <summary>
    /// Since the commands are static, the same instance serves every window; routing finds the
    /// nearest binding from the command target upward.
    /// </summary>
    public static readonly RoutedUICommand OpenRecentWorkspace = Create("OpenRecentWorkspace", "Open recent workspace");

    public static readonly RoutedUICommand OpenGuideBuilder = Create("OpenGuideBuilder", "Open guide builder");

    public static readonly RoutedUICommand OpenPinnedStillReference = Create("OpenPinnedStillReference", "Open pinned still reference");

    public static readonly RoutedUICommand OpenSettings = Create("OpenSettings", "Open settings");

    public static readonly RoutedUICommand OpenHotkeyEditor = Create("OpenHotkeyEditor", "Open hotkey editor");

    /// <summary>
    /// The hotkey editor commands cover starting recording, resetting, applying and closing. Each
    /// one is routed on its own, so each needs its own CommandBinding.
    /// </summary>
    public static readonly RoutedUICommand StartHotkeyRecording = Create("StartHotkeyRecording", "Start hotkey recording");

    public static readonly RoutedUICommand ResetHotkey = Create("ResetHotkey", "Reset hotkey");

    public static readonly RoutedUICommand CloseHotkeyEditor = Create("CloseHotkeyEditor", "Close hotkey editor");

    public static readonly RoutedUICommand ApplyHotkey = Create("ApplyHotkey", "Apply hotkey");
}
