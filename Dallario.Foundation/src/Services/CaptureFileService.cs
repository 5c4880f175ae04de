/*
 * Names, places, writes and reads PNG capture files. Name builders stamp a mode label and the
 * capture time using invariant culture. Path builders create the target folder and append -2, -3
 * and so on until no existing file matches. Every variant name passes the caller's suffix through
 * one normalizer, so all variant paths share its lowercase, hyphen-only form. Loaders first copy
 * their input into a private seekable memory buffer, then decode with on-load caching and freeze
 * the first frame, so the result outlives the buffer, which is disposed on return.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

public sealed class CaptureFileService
{
    /// <summary>
    /// Known-folder identifier that GetDownloadsDirectory hands to SHGetKnownFolderPath.
    /// </summary>
    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Returns zero on success and writes a pointer to a shell-allocated string into ppszPath,
    /// which the caller must release with FreeCoTaskMem.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    /// <summary>
    /// Unknown modes fall back to the label "capture", so Region gives
    /// "dallario-region-yyyyMMdd-HHmmss.png". The time is written in the offset's own clock with
    /// 24-hour hours, and invariant culture keeps the digits the same on every locale.
    /// </summary>
    public string CreateDefaultFileName(CaptureMode mode, DateTimeOffset capturedAt)
    {
        var label = mode switch
        {
            CaptureMode.ImportedStill => "imported",
            CaptureMode.Region => "region",
            CaptureMode.Fullscreen => "fullscreen",
            CaptureMode.ActiveWindow => "window",
            CaptureMode.Scrolling => "scrolling",
            CaptureMode.Motion => "motion",
            _ => "capture"
        };

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"dallario-{label}-{capturedAt:yyyyMMdd-HHmmss}.png");
    }

    /// <summary>
    /// Strips ".png" from the default name before appending the normalized suffix, so a Region
    /// capture with suffix "Blur Edge" becomes "dallario-region-&lt;stamp&gt;-blur-edge.png".
    /// </summary>
    public string CreateDefaultVariantFileName(CaptureMode mode, DateTimeOffset capturedAt, string variantSuffix)
    {
        var suffix = NormalizeVariantSuffix(variantSuffix);

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Path.GetFileNameWithoutExtension(CreateDefaultFileName(mode, capturedAt))}-{suffix}.png");
    }

    /// <summary>
    /// Download names carry no mode label, so captures taken in the same second share a name; the
    /// download path builders tell them apart by numbering.
    /// </summary>
    public string CreateDownloadFileName(DateTimeOffset capturedAt)
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"dallario-{capturedAt:yyyyMMdd-HHmmss}.png");
    }

    /// <summary>
    /// Tries the shell known-folder lookup first, then a Downloads folder under the user profile,
    /// then the application directory, returning the first non-blank candidate. The folder it
    /// returns is not created here.
    /// </summary>
    public string GetDownloadsDirectory()
    {
        if (SHGetKnownFolderPath(FolderIdDownloads, 0, 0, out var pathPtr) == 0 &&
            pathPtr != 0)
        {
            // The shell buffer is freed in finally on every path, including when the string is
            // blank and control falls through to the profile fallback.
            try
            {
                var path = Marshal.PtrToStringUni(pathPtr);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            return Path.Combine(userProfile, "Downloads");
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Creates the directory as a side effect, even when the caller only wants a name. The probe
    /// loop stops at the first unused number.
    /// </summary>
    public string CreateDownloadPath(DateTimeOffset capturedAt, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A target directory is required.", nameof(directory));
        }

        Directory.CreateDirectory(directory);
        var baseName = Path.GetFileNameWithoutExtension(CreateDownloadFileName(capturedAt));
        var candidate = Path.Combine(directory, baseName + ".png");
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        // Numbering starts at 2 so the unnumbered file counts as the first; with two taken names
        // the result is "dallario-20240101-120000-3.png".
        var counter = 2;
        while (true)
        {
            candidate = Path.Combine(directory, $"{baseName}-{counter}.png");
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            counter++;
        }
    }

    /// <summary>
    /// The normalized suffix goes in before numbering, so with suffix "crop" and the plain name
    /// taken, the result ends in "-crop-2.png".
    /// </summary>
    public string CreateDownloadPath(DateTimeOffset capturedAt, string directory, string variantSuffix)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A target directory is required.", nameof(directory));
        }

        var suffix = NormalizeVariantSuffix(variantSuffix);
        Directory.CreateDirectory(directory);
        var baseName = Path.GetFileNameWithoutExtension(CreateDownloadFileName(capturedAt)) + "-" + suffix;
        return CreateUniquePath(directory, baseName, ".png");
    }

    /// <summary>
    /// Keeps the base file's folder and extension and adds "-suffix" to its stem, so "shots/a.jpg"
    /// with "Crop" gives "shots/a-crop.jpg". A path with no folder lands in the application
    /// directory, and a missing extension becomes ".png". Without ensureUnique, the path of an
    /// existing file is returned unchanged, so saving there overwrites it.
    /// </summary>
    public string CreateSiblingVariantPath(string basePath, string variantSuffix, bool ensureUnique = false)
    {
        if (string.IsNullOrWhiteSpace(basePath))
        {
            throw new ArgumentException("A base path is required.", nameof(basePath));
        }

        var suffix = NormalizeVariantSuffix(variantSuffix);
        var directory = Path.GetDirectoryName(basePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = AppContext.BaseDirectory;
        }

        Directory.CreateDirectory(directory);
        var extension = Path.GetExtension(basePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".png";
        }

        var baseName = Path.GetFileNameWithoutExtension(basePath) + "-" + suffix;
        var candidate = Path.Combine(directory, baseName + extension);
        if (!ensureUnique || !File.Exists(candidate))
        {
            return candidate;
        }

        return CreateUniquePath(directory, baseName, extension);
    }

    /// <summary>
    /// Creates any missing parent folder, then creates or truncates the file and hands the open
    /// stream to the stream overload. The file handle closes when the method returns, including
    /// when encoding throws.
    /// </summary>
    public void SaveAsPng(BitmapSource image, string path)
    {
        ArgumentNullException.ThrowIfNull(image);

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A target path is required.", nameof(path));
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var stream = File.Create(path);
        SaveAsPng(image, stream);
    }

    /// <summary>
    /// Writes a single-frame PNG starting at the stream's current position. The stream stays open
    /// and remains the caller's to dispose.
    /// </summary>
    public void SaveAsPng(BitmapSource image, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(stream);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(stream);
    }

    /// <summary>
    /// The file is open only while it is copied into the stream overload's buffer, so it is closed
    /// before the returned image is used.
    /// </summary>
    public BitmapSource LoadFromPng(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A source path is required.", nameof(path));
        }

        using var stream = File.OpenRead(path);
        return LoadFromPng(stream);
    }

    /// <summary>
    /// Unlike LoadFromPng, this lets WPF choose the decoder from the file's contents, so any format
    /// with an installed codec loads. Only the first frame is kept.
    /// </summary>
    public BitmapSource LoadBitmap(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A source path is required.", nameof(path));
        }

        using var stream = File.OpenRead(path);
        return LoadBitmap(stream);
    }

    public int GetBitmapFrameCount(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A source path is required.", nameof(path));
        }

        using var stream = File.OpenRead(path);
        return GetBitmapFrameCount(stream);
    }

    /// <summary>
    /// OnLoad caching reads every pixel before the buffer is disposed at the end of this method.
    /// Freeze makes the frame usable from threads other than the one that created it.
    /// </summary>
    public BitmapSource LoadFromPng(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var buffered = CreateSeekableStream(stream);
        var decoder = new PngBitmapDecoder(
            buffered,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);

        if (decoder.Frames.Count == 0)
        {
            throw new InvalidOperationException("The PNG file did not contain any frames.");
        }

        var frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    public BitmapSource LoadBitmap(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var buffered = CreateSeekableStream(stream);
        var decoder = BitmapDecoder.Create(
            buffered,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);

        if (decoder.Frames.Count == 0)
        {
            throw new InvalidOperationException("The image file did not contain any frames.");
        }

        var frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Decodes the whole buffered image just to count its frames. A count above one marks an image
    /// from which LoadBitmap would keep only the first frame.
    /// </summary>
    public int GetBitmapFrameCount(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var buffered = CreateSeekableStream(stream);
        var decoder = BitmapDecoder.Create(
            buffered,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);

        return decoder.Frames.Count;
    }

    public BitmapSource LoadPreviewFromPng(string path, int maxDimension)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A source path is required.", nameof(path));
        }

        if (maxDimension <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDimension), maxDimension, "The preview dimension must be positive.");
        }

        using var stream = File.OpenRead(path);
        return LoadPreviewFromPng(stream, maxDimension);
    }

    /// <summary>
    /// Reads the header size first, then decodes scaled so the longer side equals maxDimension. A
    /// 4000x3000 image with maxDimension 400 decodes at 400x300, and a 3000x4000 one at 300x400.
    /// </summary>
    public BitmapSource LoadPreviewFromPng(Stream stream, int maxDimension)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if (maxDimension <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDimension), maxDimension, "The preview dimension must be positive.");
        }

        using var buffered = CreateSeekableStream(stream);
        var dimensions = ReadPngDimensions(buffered);
        var width = dimensions.Width;
        var height = dimensions.Height;
        // The size probe moves the buffer's position, so it is rewound before BitmapImage reads
        // from the start.
        buffered.Position = 0;

        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        source.StreamSource = buffered;
        // Setting only one decode dimension lets WPF derive the other from the aspect ratio.
        // Square images take the width branch.
        if (width >= height)
        {
            source.DecodePixelWidth = maxDimension;
        }
        else
        {
            source.DecodePixelHeight = maxDimension;
        }

        source.EndInit();
        source.Freeze();
        return source;
    }

    private static (int Width, int Height) ReadPngDimensions(string path)
    {
        using var stream = File.OpenRead(path);
        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidOperationException("The PNG file did not contain any frames.");
        }

        var frame = decoder.Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// DelayCreation and no caching let the decoder report the first frame's size without decoding
    /// its pixels up front.
    /// </summary>
    private static (int Width, int Height) ReadPngDimensions(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidOperationException("The PNG file did not contain any frames.");
        }

        var frame = decoder.Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// Returns a new stream that the caller owns and may dispose without touching the input. A
    /// MemoryStream is copied whole into a read-only buffer. Any other stream is copied from its
    /// current position to its end and then rewound.
    /// </summary>
    private static MemoryStream CreateSeekableStream(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if (stream is MemoryStream existingMemory && existingMemory.CanSeek)
        {
            existingMemory.Position = 0;
            return new MemoryStream(existingMemory.ToArray(), writable: false);
        }

        var buffered = new MemoryStream();
        stream.CopyTo(buffered);
        buffered.Position = 0;
        return buffered;
    }

    /// <summary>
    /// Trims, lowercases with invariant culture, turns every character that is not a letter or
    /// digit into a hyphen, and strips hyphens at both ends. Inner runs stay, so " Blur &amp; Edge!
    /// " becomes "blur---edge". It throws when nothing remains, as for "--!".
    /// </summary>
    private static string NormalizeVariantSuffix(string variantSuffix)
    {
        if (string.IsNullOrWhiteSpace(variantSuffix))
        {
            throw new ArgumentException("A variant suffix is required.", nameof(variantSuffix));
        }

        var clean = new string(variantSuffix
            .Trim()
            .ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray())
            .Trim('-');
        if (string.IsNullOrWhiteSpace(clean))
        {
            throw new ArgumentException("A variant suffix is required.", nameof(variantSuffix));
        }

        return clean;
    }

    /// <summary>
    /// Uses the same numbering rule as CreateDownloadPath: the bare name first, then -2, -3 and
    /// onward, each with the given extension.
    /// </summary>
    private static string CreateUniquePath(string directory, string baseName, string extension)
    {
        var candidate = Path.Combine(directory, baseName + extension);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        var counter = 2;
        while (true)
        {
            candidate = Path.Combine(directory, $"{baseName}-{counter}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            counter++;
        }
    }
}
