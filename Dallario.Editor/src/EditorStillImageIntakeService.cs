/*
 * Validates and loads still image files the editor can open, either from a path or from files
 * dropped on it. A path is accepted only when it is not blank, the file exists with a supported
 * extension, and the capture file service reports exactly one frame; rejections come back as an
 * error message. LoadSnapshot validates again, loads the bitmap and wraps it as a Region-mode
 * snapshot covering the whole image, with metadata built from the file name.
 */
using System.IO;
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class EditorStillImageIntakeService
{
    private readonly CaptureFileService _captureFileService;
    private readonly StillImageStructureMetadataService _stillImageStructureMetadataService;

    public EditorStillImageIntakeService(
        CaptureFileService captureFileService,
        StillImageStructureMetadataService? stillImageStructureMetadataService = null)
    {
        _captureFileService = captureFileService ?? throw new ArgumentNullException(nameof(captureFileService));
        // Uses a default metadata service when none is supplied.
        _stillImageStructureMetadataService = stillImageStructureMetadataService ?? new StillImageStructureMetadataService();
    }

    public string SupportedOpenFileDialogFilter => StillImageFileTypeCatalog.CreateOpenFileDialogFilter();

    public bool IsSupportedStillImagePath(string? path)
    {
        return TryValidateStillImagePath(path, out _);
    }

    public bool TryValidateStillImagePath(string? path, out string? errorMessage)
    {
        errorMessage = null;

        // A blank path fails with a null message, so callers cannot rely on receiving an error
        // text.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (!File.Exists(path) || !StillImageFileTypeCatalog.IsSupportedImportExtension(path))
        {
            errorMessage = "Only PNG, JPEG, BMP, and single-page TIFF still images can be opened here.";
            return false;
        }

        try
        {
            var frameCount = _captureFileService.GetBitmapFrameCount(path);
            // Zero frames and several frames are both rejected; only exactly one frame passes.
            if (frameCount != 1)
            {
                errorMessage = "Dallario currently supports static single-frame still images only. Animated or multi-page files are not supported here.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure while reading the frame count becomes a validation failure carrying the
            // exception's message, not a thrown exception.
            errorMessage = ex.Message;
            return false;
        }
    }

    public bool TryResolveDroppedStillImagePath(System.Windows.IDataObject? dataObject, out string? path)
    {
        path = null;

        if (dataObject is null || !dataObject.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return false;
        }

        if (dataObject.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths)
        {
            return false;
        }

        // Only the first dropped file that passes full validation is used; any others are ignored,
        // and non-path drop data returns false.
        path = paths.FirstOrDefault(IsSupportedStillImagePath);
        return path is not null;
    }

    public CaptureSnapshot LoadSnapshot(string path, DateTimeOffset importedAt)
    {
        // Validation runs again on load because the file may have changed since it was checked;
        // the fixed message covers the blank-path case, which gives none.
        if (!TryValidateStillImagePath(path, out var validationError))
        {
            throw new InvalidOperationException(
                validationError ?? "Only PNG, JPEG, BMP, and single-page TIFF still images can be opened here.");
        }

        var bitmap = _captureFileService.LoadBitmap(path);
        // The bounds start at the origin and match the bitmap's pixel size, since an imported file
        // has no screen position.
        var bounds = new System.Windows.Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
        var contextMetadata = _stillImageStructureMetadataService.CreateImportedStillBaseContext(
            Path.GetFileName(path),
            bitmap);

        return new CaptureSnapshot(
            bitmap,
            CaptureMode.Region,
            bounds,
            importedAt,
            contextMetadata);
    }
}
