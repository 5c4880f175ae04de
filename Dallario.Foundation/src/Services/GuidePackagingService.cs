/*
 * Builds three HTML layouts (guide, checklist and appendix) from a list of captured steps, with
 * each screenshot embedded inline as a base64 data URI so the output is one standalone file. Each
 * Export method checks its path and title, creates the target directory, calls the matching Create
 * document builder and hands the finished string to WriteHtmlDocument, which writes through a
 * temporary file. Every builder runs each step image through EncodeEmbeddedImageAsDataUri, which
 * calls PrepareEmbeddedImage to shrink large bitmaps and choose JPEG or PNG. The class holds no
 * instance state; only the three constants shape image output.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Exports guide captures as a self-contained HTML guide package.
/// </summary>
public sealed class GuidePackagingService
{
    /// <summary>
    /// Upper bound on an embedded image's pixel count; anything larger is scaled down uniformly
    /// until its area is close to this value (for example 2000 x 800).
    /// </summary>
    internal const int DefaultMaxEmbeddedImagePixels = 1_600_000;
    /// <summary>
    /// After any scaling, an image with more pixels than this is encoded as JPEG; one at or below
    /// it stays PNG.
    /// </summary>
    internal const int DefaultPngThresholdPixels = 400_000;
    /// <summary>
    /// Quality setting handed to the WPF JPEG encoder, used only when PrepareEmbeddedImage selects
    /// JPEG.
    /// </summary>
    internal const int DefaultJpegQualityLevel = 88;

    /// <summary>
    /// Uses the offset's own clock time rather than converting it, and invariant culture so the
    /// digits never change with the user's locale; the result has the form
    /// dallario-guide-yyyyMMdd-HHmmss.html.
    /// </summary>
    public string CreateDefaultFileName(DateTimeOffset exportedAt)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"dallario-guide-{exportedAt:yyyyMMdd-HHmmss}.html");

    /// <summary>
    /// Same timestamp pattern as the guide name, with the checklist prefix.
    /// </summary>
    public string CreateDefaultChecklistFileName(DateTimeOffset exportedAt)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"dallario-checklist-{exportedAt:yyyyMMdd-HHmmss}.html");

    /// <summary>
    /// Same timestamp pattern as the guide name, with the appendix prefix.
    /// </summary>
    public string CreateDefaultAppendixFileName(DateTimeOffset exportedAt)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"dallario-appendix-{exportedAt:yyyyMMdd-HHmmss}.html");

    /// <summary>
    /// Validation order matters: path and title are checked here, but the minimum of two steps is
    /// checked inside CreateHtmlGuideDocument, which runs after Directory.CreateDirectory, so a
    /// short step list can leave a newly created directory with no file in it.
    /// </summary>
    public void ExportHtmlGuide(
        IReadOnlyList<GuideExportStep> steps,
        string htmlPath,
        string guideTitle,
        string? guideSubtitle = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (string.IsNullOrWhiteSpace(htmlPath))
        {
            throw new ArgumentException("A target HTML path is required.", nameof(htmlPath));
        }

        if (string.IsNullOrWhiteSpace(guideTitle))
        {
            throw new ArgumentException("A guide title is required.", nameof(guideTitle));
        }

        // GetDirectoryName gives an empty result for a bare file name such as "guide.html" and
        // null for a root path, so both are rejected here instead of being written to the working
        // directory.
        var directory = Path.GetDirectoryName(htmlPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The guide HTML path must include a target directory.");
        }

        // Creates any missing parent folders and does nothing when the directory already exists.
        Directory.CreateDirectory(directory);
        WriteHtmlDocument(
            CreateHtmlGuideDocument(steps, guideTitle, guideSubtitle),
            htmlPath);
    }

    /// <summary>
    /// Same validation and write sequence as ExportHtmlGuide, but renders the checklist layout.
    /// </summary>
    public void ExportHtmlChecklist(
        IReadOnlyList<GuideExportStep> steps,
        string htmlPath,
        string guideTitle,
        string? guideSubtitle = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (string.IsNullOrWhiteSpace(htmlPath))
        {
            throw new ArgumentException("A target HTML path is required.", nameof(htmlPath));
        }

        if (string.IsNullOrWhiteSpace(guideTitle))
        {
            throw new ArgumentException("A guide title is required.", nameof(guideTitle));
        }

        var directory = Path.GetDirectoryName(htmlPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The guide HTML path must include a target directory.");
        }

        Directory.CreateDirectory(directory);
        WriteHtmlDocument(
            CreateHtmlChecklistDocument(steps, guideTitle, guideSubtitle),
            htmlPath);
    }

    /// <summary>
    /// Same validation and write sequence as ExportHtmlGuide, but renders the appendix layout.
    /// </summary>
    public void ExportHtmlAppendix(
        IReadOnlyList<GuideExportStep> steps,
        string htmlPath,
        string guideTitle,
        string? guideSubtitle = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (string.IsNullOrWhiteSpace(htmlPath))
        {
            throw new ArgumentException("A target HTML path is required.", nameof(htmlPath));
        }

        if (string.IsNullOrWhiteSpace(guideTitle))
        {
            throw new ArgumentException("A guide title is required.", nameof(guideTitle));
        }

        var directory = Path.GetDirectoryName(htmlPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The guide HTML path must include a target directory.");
        }

        Directory.CreateDirectory(directory);
        WriteHtmlDocument(
            CreateHtmlAppendixDocument(steps, guideTitle, guideSubtitle),
            htmlPath);
    }

    /// <summary>
    /// Returns the whole page as one string and writes nothing to disk. Fewer than two steps throws
    /// before any output is built. Steps are rendered in list order, and every piece of caller text
    /// passes through HtmlEncode so characters such as '&lt;' or '&amp;' cannot break the markup.
    /// </summary>
    public string CreateHtmlGuideDocument(
        IReadOnlyList<GuideExportStep> steps,
        string guideTitle,
        string? guideSubtitle = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count < 2)
        {
            throw new InvalidOperationException("At least two guide steps are required.");
        }

        var htmlBuilder = new StringBuilder();
        htmlBuilder.AppendLine("<!DOCTYPE html>");
        htmlBuilder.AppendLine("<html lang=\"en\">");
        htmlBuilder.AppendLine("<head>");
        htmlBuilder.AppendLine("  <meta charset=\"utf-8\" />");
        htmlBuilder.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        htmlBuilder.Append("  <title>").Append(WebUtility.HtmlEncode(guideTitle)).AppendLine("</title>");
        htmlBuilder.AppendLine("  <style>");
        htmlBuilder.AppendLine("    body { font-family: 'Segoe UI', sans-serif; background: #f3f6f8; color: #17212b; margin: 0; padding: 32px; }");
        htmlBuilder.AppendLine("    main { max-width: 1080px; margin: 0 auto; }");
        htmlBuilder.AppendLine("    h1 { font-size: 28px; margin: 0 0 8px; }");
        htmlBuilder.AppendLine("    .summary { color: #57636f; margin: 0 0 24px; font-size: 14px; }");
        htmlBuilder.AppendLine("    .step { background: white; border: 1px solid #d8e0e6; border-radius: 12px; padding: 18px; margin-bottom: 18px; box-shadow: 0 8px 24px rgba(16, 24, 40, 0.06); }");
        htmlBuilder.AppendLine("    .step-header { display: flex; align-items: baseline; justify-content: space-between; gap: 16px; margin-bottom: 10px; }");
        htmlBuilder.AppendLine("    .step-title { font-size: 18px; font-weight: 700; margin: 0; }");
        htmlBuilder.AppendLine("    .step-meta { color: #6c7a86; font-size: 12px; white-space: nowrap; }");
        htmlBuilder.AppendLine("    .step-details { font-size: 14px; color: #2f3b46; margin: 0 0 14px; white-space: pre-wrap; }");
        htmlBuilder.AppendLine("    .step-image { width: 100%; height: auto; border: 1px solid #dde5ea; border-radius: 8px; background: #fbfcfd; }");
        htmlBuilder.AppendLine("  </style>");
        htmlBuilder.AppendLine("</head>");
        htmlBuilder.AppendLine("<body>");
        htmlBuilder.AppendLine("  <main>");
        htmlBuilder.Append("    <h1>").Append(WebUtility.HtmlEncode(guideTitle)).AppendLine("</h1>");
        // The subtitle paragraph is written only when the subtitle is not blank, and it is trimmed
        // first.
        if (!string.IsNullOrWhiteSpace(guideSubtitle))
        {
            htmlBuilder.Append("    <p class=\"summary\">").Append(WebUtility.HtmlEncode(guideSubtitle.Trim())).AppendLine("</p>");
        }

        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            // Each step's image is encoded on its own with no caching, so the same bitmap used in
            // two steps is encoded twice and embedded twice.
            var imageDataUri = EncodeEmbeddedImageAsDataUri(step.Image);
            htmlBuilder.AppendLine("    <section class=\"step\">");
            htmlBuilder.AppendLine("      <div class=\"step-header\">");
            htmlBuilder.Append("        <h2 class=\"step-title\">").Append(WebUtility.HtmlEncode(step.Title)).AppendLine("</h2>");
            // The capture time is converted to the local time zone of the machine doing the export
            // and formatted with invariant culture.
            htmlBuilder.Append("        <span class=\"step-meta\">").Append(WebUtility.HtmlEncode(step.CapturedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))).AppendLine("</span>");
            htmlBuilder.AppendLine("      </div>");

            // Details are left out when blank; the pre-wrap CSS on .step-details keeps their line
            // breaks visible.
            if (!string.IsNullOrWhiteSpace(step.Details))
            {
                htmlBuilder.Append("      <p class=\"step-details\">").Append(WebUtility.HtmlEncode(step.Details)).AppendLine("</p>");
            }

            // The data URI contains no characters that HtmlEncode escapes, so it passes through
            // unchanged. The step title doubles as the image's alt text.
            htmlBuilder.Append("      <img class=\"step-image\" src=\"")
                .Append(WebUtility.HtmlEncode(imageDataUri))
                .Append("\" alt=\"")
                .Append(WebUtility.HtmlEncode(step.Title))
                .AppendLine("\" />");
            htmlBuilder.AppendLine("    </section>");
        }

        htmlBuilder.AppendLine("  </main>");
        htmlBuilder.AppendLine("</body>");
        htmlBuilder.AppendLine("</html>");
        return htmlBuilder.ToString();
    }

    /// <summary>
    /// Same input rules as CreateHtmlGuideDocument, but renders the steps as a list. Each item is a
    /// three-column grid holding an empty check box, the text block and a 180px image column.
    /// </summary>
    public string CreateHtmlChecklistDocument(
        IReadOnlyList<GuideExportStep> steps,
        string guideTitle,
        string? guideSubtitle = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count < 2)
        {
            throw new InvalidOperationException("At least two guide steps are required.");
        }

        var htmlBuilder = new StringBuilder();
        htmlBuilder.AppendLine("<!DOCTYPE html>");
        htmlBuilder.AppendLine("<html lang=\"en\">");
        htmlBuilder.AppendLine("<head>");
        htmlBuilder.AppendLine("  <meta charset=\"utf-8\" />");
        htmlBuilder.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        htmlBuilder.Append("  <title>").Append(WebUtility.HtmlEncode(guideTitle)).AppendLine("</title>");
        htmlBuilder.AppendLine("  <style>");
        htmlBuilder.AppendLine("    body { font-family: 'Segoe UI', sans-serif; background: #f5f7f9; color: #18212b; margin: 0; padding: 32px; }");
        htmlBuilder.AppendLine("    main { max-width: 1040px; margin: 0 auto; }");
        htmlBuilder.AppendLine("    h1 { font-size: 28px; margin: 0 0 8px; }");
        htmlBuilder.AppendLine("    .summary { color: #57636f; margin: 0 0 24px; font-size: 14px; }");
        htmlBuilder.AppendLine("    .step-list { list-style: none; padding: 0; margin: 0; display: grid; gap: 16px; }");
        htmlBuilder.AppendLine("    .step { background: white; border: 1px solid #d8e0e6; border-radius: 12px; padding: 16px; box-shadow: 0 8px 24px rgba(16, 24, 40, 0.05); }");
        htmlBuilder.AppendLine("    .step-row { display: grid; grid-template-columns: auto minmax(0, 1fr) 180px; gap: 16px; align-items: start; }");
        htmlBuilder.AppendLine("    .check { width: 22px; height: 22px; border: 2px solid #2f6fed; border-radius: 6px; margin-top: 2px; box-sizing: border-box; }");
        htmlBuilder.AppendLine("    .step-title { font-size: 17px; font-weight: 700; margin: 0; }");
        htmlBuilder.AppendLine("    .step-meta { color: #66727d; font-size: 12px; margin-top: 4px; }");
        htmlBuilder.AppendLine("    .step-details { color: #2f3b46; font-size: 14px; margin: 10px 0 0; white-space: pre-wrap; }");
        htmlBuilder.AppendLine("    .step-image { width: 100%; height: auto; border: 1px solid #dde5ea; border-radius: 8px; background: #fbfcfd; }");
        // Below 760px the grid keeps only two columns, so the image wraps onto its own row and
        // gets a top margin to separate it from the text.
        htmlBuilder.AppendLine("    @media (max-width: 760px) { .step-row { grid-template-columns: auto minmax(0, 1fr); } .step-image { margin-top: 12px; } }");
        htmlBuilder.AppendLine("  </style>");
        htmlBuilder.AppendLine("</head>");
        htmlBuilder.AppendLine("<body>");
        htmlBuilder.AppendLine("  <main>");
        htmlBuilder.Append("    <h1>").Append(WebUtility.HtmlEncode(guideTitle)).AppendLine("</h1>");
        if (!string.IsNullOrWhiteSpace(guideSubtitle))
        {
            htmlBuilder.Append("    <p class=\"summary\">").Append(WebUtility.HtmlEncode(guideSubtitle.Trim())).AppendLine("</p>");
        }

        htmlBuilder.AppendLine("    <ul class=\"step-list\">");
        foreach (var step in steps)
        {
            var imageDataUri = EncodeEmbeddedImageAsDataUri(step.Image);
            htmlBuilder.AppendLine("      <li class=\"step\">");
            htmlBuilder.AppendLine("        <div class=\"step-row\">");
            // An empty bordered box drawn by the .check style; aria-hidden keeps screen readers
            // from announcing it.
            htmlBuilder.AppendLine("          <div class=\"check\" aria-hidden=\"true\"></div>");
            htmlBuilder.AppendLine("          <div>");
            htmlBuilder.Append("            <h2 class=\"step-title\">").Append(WebUtility.HtmlEncode(step.Title)).AppendLine("</h2>");
            htmlBuilder.Append("            <div class=\"step-meta\">").Append(WebUtility.HtmlEncode(step.CapturedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))).AppendLine("</div>");
            if (!string.IsNullOrWhiteSpace(step.Details))
            {
                htmlBuilder.Append("            <p class=\"step-details\">").Append(WebUtility.HtmlEncode(step.Details)).AppendLine("</p>");
            }

            htmlBuilder.AppendLine("          </div>");
            htmlBuilder.Append("          <img class=\"step-image\" src=\"")
                .Append(WebUtility.HtmlEncode(imageDataUri))
                .Append("\" alt=\"")
                .Append(WebUtility.HtmlEncode(step.Title))
                .AppendLine("\" />");
            htmlBuilder.AppendLine("        </div>");
            htmlBuilder.AppendLine("      </li>");
        }

        htmlBuilder.AppendLine("    </ul>");
        htmlBuilder.AppendLine("  </main>");
        htmlBuilder.AppendLine("</body>");
        htmlBuilder.AppendLine("</html>");
        return htmlBuilder.ToString();
    }

    /// <summary>
    /// Same input rules as the other builders. Each step becomes a numbered item: a badge, title,
    /// summary pill, details and image in the main column, plus an aside that repeats the capture
    /// time, summary and details under labels.
    /// </summary>
    public string CreateHtmlAppendixDocument(
        IReadOnlyList<GuideExportStep> steps,
        string guideTitle,
        string? guideSubtitle = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count < 2)
        {
            throw new InvalidOperationException("At least two guide steps are required.");
        }

        var htmlBuilder = new StringBuilder();
        htmlBuilder.AppendLine("<!DOCTYPE html>");
        htmlBuilder.AppendLine("<html lang=\"en\">");
        htmlBuilder.AppendLine("<head>");
        htmlBuilder.AppendLine("  <meta charset=\"utf-8\" />");
        htmlBuilder.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        htmlBuilder.Append("  <title>").Append(WebUtility.HtmlEncode(guideTitle)).AppendLine("</title>");
        htmlBuilder.AppendLine("  <style>");
        htmlBuilder.AppendLine("    body { font-family: 'Segoe UI', sans-serif; background: #f3f5f7; color: #18212b; margin: 0; padding: 32px; }");
        htmlBuilder.AppendLine("    main { max-width: 1120px; margin: 0 auto; }");
        htmlBuilder.AppendLine("    h1 { font-size: 28px; margin: 0 0 8px; }");
        htmlBuilder.AppendLine("    .summary { color: #57636f; margin: 0 0 24px; font-size: 14px; }");
        htmlBuilder.AppendLine("    .appendix-item { background: white; border: 1px solid #d8e0e6; border-radius: 12px; padding: 18px; margin-bottom: 18px; box-shadow: 0 8px 24px rgba(16, 24, 40, 0.05); }");
        htmlBuilder.AppendLine("    .appendix-grid { display: grid; grid-template-columns: minmax(0, 1fr) 320px; gap: 18px; align-items: start; }");
        htmlBuilder.AppendLine("    .appendix-header { display: flex; align-items: center; gap: 10px; margin-bottom: 10px; flex-wrap: wrap; }");
        htmlBuilder.AppendLine("    .appendix-badge { display: inline-flex; align-items: center; justify-content: center; min-width: 88px; padding: 6px 10px; border-radius: 999px; background: #e8f0fb; border: 1px solid #c7d9ef; color: #22507c; font-size: 12px; font-weight: 700; }");
        htmlBuilder.AppendLine("    .appendix-title { font-size: 18px; font-weight: 700; margin: 0; }");
        htmlBuilder.AppendLine("    .appendix-summary { display: inline-block; margin: 0 0 12px; padding: 6px 10px; border-radius: 999px; background: #f2f6f9; border: 1px solid #dde5ea; color: #465663; font-size: 12px; font-weight: 600; }");
        htmlBuilder.AppendLine("    .appendix-details { font-size: 14px; color: #2f3b46; margin: 0; white-space: pre-wrap; }");
        htmlBuilder.AppendLine("    .appendix-meta { background: #f8fafb; border: 1px solid #dde5ea; border-radius: 10px; padding: 12px; }");
        htmlBuilder.AppendLine("    .meta-label { font-size: 11px; font-weight: 700; color: #5c6975; text-transform: uppercase; letter-spacing: 0.04em; margin: 0 0 6px; }");
        htmlBuilder.AppendLine("    .meta-value { font-size: 14px; color: #1f2933; margin: 0 0 12px; }");
        htmlBuilder.AppendLine("    .meta-value:last-child { margin-bottom: 0; }");
        htmlBuilder.AppendLine("    .appendix-image { width: 100%; height: auto; border: 1px solid #dde5ea; border-radius: 10px; background: #fbfcfd; margin-top: 14px; }");
        // Below 860px the grid collapses to one column, and order -1 moves the metadata aside
        // above the main content.
        htmlBuilder.AppendLine("    @media (max-width: 860px) { .appendix-grid { grid-template-columns: minmax(0, 1fr); } .appendix-meta { order: -1; } }");
        htmlBuilder.AppendLine("  </style>");
        htmlBuilder.AppendLine("</head>");
        htmlBuilder.AppendLine("<body>");
        htmlBuilder.AppendLine("  <main>");
        htmlBuilder.Append("    <h1>").Append(WebUtility.HtmlEncode(guideTitle)).AppendLine("</h1>");
        if (!string.IsNullOrWhiteSpace(guideSubtitle))
        {
            htmlBuilder.Append("    <p class=\"summary\">").Append(WebUtility.HtmlEncode(guideSubtitle.Trim())).AppendLine("</p>");
        }

        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            var imageDataUri = EncodeEmbeddedImageAsDataUri(step.Image);
            htmlBuilder.AppendLine("    <section class=\"appendix-item\">");
            htmlBuilder.AppendLine("      <div class=\"appendix-grid\">");
            htmlBuilder.AppendLine("        <div>");
            htmlBuilder.AppendLine("          <div class=\"appendix-header\">");
            // Numbering is index + 1, so the first step is labelled "Appendix Item 1".
            htmlBuilder.Append("            <span class=\"appendix-badge\">").Append(WebUtility.HtmlEncode($"Appendix Item {index + 1}")).AppendLine("</span>");
            htmlBuilder.Append("            <h2 class=\"appendix-title\">").Append(WebUtility.HtmlEncode(step.Title)).AppendLine("</h2>");
            htmlBuilder.AppendLine("          </div>");
            // Summary is written without a blank check, unlike Details, so an empty summary still
            // produces an empty pill.
            htmlBuilder.Append("          <div class=\"appendix-summary\">").Append(WebUtility.HtmlEncode(step.Summary)).AppendLine("</div>");
            if (!string.IsNullOrWhiteSpace(step.Details))
            {
                htmlBuilder.Append("          <p class=\"appendix-details\">").Append(WebUtility.HtmlEncode(step.Details)).AppendLine("</p>");
            }

            htmlBuilder.Append("          <img class=\"appendix-image\" src=\"")
                .Append(WebUtility.HtmlEncode(imageDataUri))
                .Append("\" alt=\"")
                .Append(WebUtility.HtmlEncode(step.Title))
                .AppendLine("\" />");
            htmlBuilder.AppendLine("        </div>");
            // The sidebar repeats values already shown in the main column so they appear together
            // as labelled fields.
            htmlBuilder.AppendLine("        <aside class=\"appendix-meta\">");
            htmlBuilder.AppendLine("          <p class=\"meta-label\">Captured</p>");
            htmlBuilder.Append("          <p class=\"meta-value\">").Append(WebUtility.HtmlEncode(step.CapturedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))).AppendLine("</p>");
            htmlBuilder.AppendLine("          <p class=\"meta-label\">Evidence Summary</p>");
            htmlBuilder.Append("          <p class=\"meta-value\">").Append(WebUtility.HtmlEncode(step.Summary)).AppendLine("</p>");
            // The Author Notes label is written only with its value, so a step without details has
            // no empty label.
            if (!string.IsNullOrWhiteSpace(step.Details))
            {
                htmlBuilder.AppendLine("          <p class=\"meta-label\">Author Notes</p>");
                htmlBuilder.Append("          <p class=\"meta-value\">").Append(WebUtility.HtmlEncode(step.Details)).AppendLine("</p>");
            }

            htmlBuilder.AppendLine("        </aside>");
            htmlBuilder.AppendLine("      </div>");
            htmlBuilder.AppendLine("    </section>");
        }

        htmlBuilder.AppendLine("  </main>");
        htmlBuilder.AppendLine("</body>");
        htmlBuilder.AppendLine("</html>");
        return htmlBuilder.ToString();
    }

    /// <summary>
    /// The page is written in full to htmlPath + ".tmp" and then moved over the target, so an
    /// existing file at htmlPath is replaced only after the write has completed. A stale .tmp file
    /// from earlier is overwritten.
    /// </summary>
    private static void WriteHtmlDocument(string html, string htmlPath)
    {
        var temporaryHtmlPath = htmlPath + ".tmp";
        try
        {
            // Encoding.UTF8 writes a byte-order mark, which is consistent with the page's utf-8
            // meta charset.
            File.WriteAllText(temporaryHtmlPath, html, Encoding.UTF8);
            File.Move(temporaryHtmlPath, htmlPath, overwrite: true);
        }
        finally
        {
            // After a successful Move the temporary file no longer exists, so this delete only
            // runs when the write or the move failed partway through.
            if (File.Exists(temporaryHtmlPath))
            {
                File.Delete(temporaryHtmlPath);
            }
        }
    }

    /// <summary>
    /// Turns one bitmap into a data:image/...;base64 string. The MIME subtype is derived from the
    /// same ShouldUseJpeg flag that picks the encoder, so the declared type always matches the
    /// encoded bytes.
    /// </summary>
    private static string EncodeEmbeddedImageAsDataUri(BitmapSource image)
    {
        var preparedImage = PrepareEmbeddedImage(image);
        BitmapEncoder encoder = preparedImage.ShouldUseJpeg
            ? new JpegBitmapEncoder
            {
                QualityLevel = DefaultJpegQualityLevel
            }
            : new PngBitmapEncoder();

        // WPF encoders work on frames, so the prepared source is wrapped as the single frame of
        // the output.
        encoder.Frames.Add(BitmapFrame.Create(preparedImage.Image));
        using var imageStream = new MemoryStream();
        encoder.Save(imageStream);
        var mimeSubtype = preparedImage.ShouldUseJpeg ? "jpeg" : "png";
        return $"data:image/{mimeSubtype};base64,{Convert.ToBase64String(imageStream.ToArray())}";
    }

    /// <summary>
    /// Returns the image to embed and whether to encode it as JPEG. A zero-sized image (negative
    /// sizes are clamped to zero) comes back unchanged and flagged for PNG. Images within the pixel
    /// cap are not resized.
    /// </summary>
    internal static PreparedEmbeddedGuideImage PrepareEmbeddedImage(BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var width = Math.Max(0, image.PixelWidth);
        var height = Math.Max(0, image.PixelHeight);
        if (width == 0 || height == 0)
        {
            return new PreparedEmbeddedGuideImage(image, false);
        }

        // Done in long arithmetic because width times height can overflow int; 50000 x 50000 is
        // 2.5 billion, which is more than int.MaxValue.
        var pixelCount = (long)width * height;
        var resizedImage = image;
        if (pixelCount > DefaultMaxEmbeddedImagePixels)
        {
            // Taking the square root applies the area ratio evenly to both axes. For example, 4000
            // x 3000 = 12,000,000 pixels gives scale = sqrt(1,600,000 / 12,000,000) ≈ 0.365, which
            // yields about 1461 x 1095, or roughly 1.6 million pixels.
            var scale = Math.Sqrt(DefaultMaxEmbeddedImagePixels / (double)pixelCount);
            var transform = new System.Windows.Media.ScaleTransform(scale, scale);
            var transformedBitmap = new TransformedBitmap(image, transform);
            // Freezing makes the transformed bitmap immutable, so the encoder and other threads
            // can read it.
            transformedBitmap.Freeze();
            resizedImage = transformedBitmap;
            // The count is re-read from the scaled bitmap because its width and height are whole
            // pixels rounded from the scaled values; this actual count is what the JPEG decision
            // below uses.
            pixelCount = (long)resizedImage.PixelWidth * resizedImage.PixelHeight;
        }

        // The comparison is strict. 800 x 500 = 400,000 pixels stays PNG, while 801 x 500 =
        // 400,500 pixels switches to JPEG.
        return new PreparedEmbeddedGuideImage(resizedImage, pixelCount > DefaultPngThresholdPixels);
    }

    /// <summary>
    /// Carries the image to encode together with the format choice, so both come from a single
    /// sizing pass.
    /// </summary>
    internal sealed record PreparedEmbeddedGuideImage(BitmapSource Image, bool ShouldUseJpeg);
}
