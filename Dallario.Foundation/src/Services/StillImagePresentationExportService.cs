/*
 * Builds a presentation copy of a still image: the picture sits centered on a rounded, bordered
 * card with a layered shadow, on a flat background canvas whose width or height is enlarged to
 * reach a preset aspect ratio. A preset value selects one record of sizes and colors through
 * ResolveDefinition, which the label and file-suffix getters also use. CreateDerivative converts
 * the source to Pbgra32, lays out the canvas, card and image rectangles, draws them back to front
 * into a DrawingVisual, and renders that visual to a frozen bitmap.
 */
using System.Globalization;
using Dallario.Models;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario.Services;

public sealed class StillImagePresentationExportService
{
    public BitmapSource CreateDerivative(
        BitmapSource source,
        StillImagePresentationPreset preset)
    {
        ArgumentNullException.ThrowIfNull(source);

        // An unsupported preset throws here, before any conversion or drawing starts.
        var definition = ResolveDefinition(preset);
        var workingImage = EnsurePbgra32(source);
        // The card adds Padding on each side of the image, and the canvas adds OuterMargin around
        // the card; all these values are pixels.
        var cardWidth = workingImage.PixelWidth + (definition.Padding * 2);
        var cardHeight = workingImage.PixelHeight + (definition.Padding * 2);
        var outputWidth = cardWidth + (definition.OuterMargin * 2);
        var outputHeight = cardHeight + (definition.OuterMargin * 2);

        // Only one side grows. A canvas that is too tall for the target ratio gets a wider width;
        // otherwise it gets a taller height, and Ceiling makes the ratio reach or slightly pass
        // the target. Example: a 400x300 image with DocumentationCard gives a 448x348 card and a
        // 504x404 canvas; 504/404 ≈ 1.25 < 4/3, so the width becomes ceil(404 × 4/3) = 539.
        if (((double)outputWidth / outputHeight) < definition.TargetAspectRatio)
        {
            outputWidth = (int)Math.Ceiling(outputHeight * definition.TargetAspectRatio);
        }
        else
        {
            outputHeight = (int)Math.Ceiling(outputWidth / definition.TargetAspectRatio);
        }

        // The extra space is split evenly, so the card can start on a half pixel; in the example,
        // cardX = (539 − 448) / 2 = 45.5 and cardY = 28.
        var cardX = (outputWidth - cardWidth) / 2d;
        var cardY = (outputHeight - cardHeight) / 2d;
        var cardRect = new Rect(cardX, cardY, cardWidth, cardHeight);
        var imageRect = new Rect(
            cardRect.X + definition.Padding,
            cardRect.Y + definition.Padding,
            workingImage.PixelWidth,
            workingImage.PixelHeight);

        Brush backgroundBrush = CreateFrozenBrush(definition.BackgroundColor);
        Brush cardBrush = CreateFrozenBrush(definition.CardColor);
        Pen borderPen = CreateFrozenPen(definition.BorderColor);
        // The image rectangle matches the source's pixel size exactly, so Fill maps it one to one
        // whatever the source DPI.
        ImageBrush imageBrush = new ImageBrush(workingImage)
        {
            Stretch = Stretch.Fill
        };
        imageBrush.Freeze();

        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext drawingContext = visual.RenderOpen())
        {
            // Each later shape covers the earlier ones: background, then shadow, then the card
            // over the shadow's inner part, then the image on top.
            drawingContext.DrawRectangle(
                backgroundBrush,
                null,
                new Rect(0, 0, outputWidth, outputHeight));

            DrawSoftShadow(drawingContext, definition, cardRect);
            drawingContext.DrawRoundedRectangle(
                cardBrush,
                borderPen,
                cardRect,
                definition.CornerRadius,
                definition.CornerRadius);

            // The image corners are rounded a little tighter than the card's, with a floor of 6: a
            // CornerRadius of 18 gives 12, and 20 gives 14.
            var mediaRadius = Math.Max(6d, definition.CornerRadius - 6d);
            drawingContext.DrawRoundedRectangle(
                imageBrush,
                null,
                imageRect,
                mediaRadius,
                mediaRadius);
        }

        // Rendering at 96 DPI keeps one drawing unit per pixel, so the pixel size of the output
        // stays equal to outputWidth by outputHeight.
        RenderTargetBitmap bitmap = new RenderTargetBitmap(
            outputWidth,
            outputHeight,
            96d,
            96d,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    public string GetPresetLabel(StillImagePresentationPreset preset)
    {
        return ResolveDefinition(preset).Label;
    }

    public string GetFileNameSuffix(StillImagePresentationPreset preset)
    {
        return ResolveDefinition(preset).FileNameSuffix;
    }

    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen CreateFrozenPen(Color color)
    {
        var pen = new Pen(CreateFrozenBrush(color), 1d);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Returns the source itself when it is already Pbgra32, the render target's format; otherwise
    /// it returns a frozen converted view.
    /// </summary>
    private static BitmapSource EnsurePbgra32(BitmapSource source)
    {
        if (source.Format == PixelFormats.Pbgra32)
        {
            return source;
        }

        FormatConvertedBitmap bitmap = new FormatConvertedBitmap();
        bitmap.BeginInit();
        bitmap.Source = source;
        bitmap.DestinationFormat = PixelFormats.Pbgra32;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Stacks ShadowLayers translucent rounded rectangles around frameRect, largest first, so the
    /// smaller layers overlap and their alpha builds up toward the card. Layer i of n grows by
    /// 1.75·i on every side, moves down by ShadowOffsetY·i/n, and gets the rounded alpha
    /// ShadowColor.A·(i/n)². With DocumentationCard (n = 12, A = 34), layer 12 grows 21 px with
    /// alpha 34, while layer 1 rounds to 0 and is skipped. A ShadowLayers of 0 or less draws
    /// nothing.
    /// </summary>
    private static void DrawSoftShadow(
        DrawingContext drawingContext,
        PresetDefinition definition,
        Rect frameRect)
    {
        for (var layerIndex = definition.ShadowLayers; layerIndex >= 1; layerIndex--)
        {
            var layerFactor = layerIndex / (double)definition.ShadowLayers;
            var layerExpansion = layerIndex * 1.75d;
            var alpha = (byte)Math.Round(definition.ShadowColor.A * layerFactor * layerFactor, MidpointRounding.AwayFromZero);
            if (alpha == 0)
            {
                continue;
            }

            var shadowRect = new Rect(
                frameRect.X - layerExpansion,
                frameRect.Y - layerExpansion + (definition.ShadowOffsetY * layerFactor),
                frameRect.Width + (layerExpansion * 2),
                frameRect.Height + (layerExpansion * 2));
            var shadowBrush = CreateFrozenBrush(
                Color.FromArgb(alpha, definition.ShadowColor.R, definition.ShadowColor.G, definition.ShadowColor.B));

            // The corner radius grows with the expansion, so each layer follows the card's rounded
            // outline.
            drawingContext.DrawRoundedRectangle(
                shadowBrush,
                null,
                shadowRect,
                definition.CornerRadius + layerExpansion,
                definition.CornerRadius + layerExpansion);
        }
    }

    /// <summary>
    /// Builds a new record and parses its colors on every call. Any enum value other than the two
    /// handled cases throws ArgumentOutOfRangeException, so GetPresetLabel and GetFileNameSuffix
    /// throw for those values too.
    /// </summary>
    private static PresetDefinition ResolveDefinition(StillImagePresentationPreset preset)
    {
        return preset switch
        {
            StillImagePresentationPreset.DocumentationCard => new PresetDefinition(
                "Documentation card",
                "presentation-doc-card",
                4d / 3d,
                28,
                24,
                18d,
                10d,
                12,
                ParseColor("#F3F6FA"),
                ParseColor("#FFFFFF"),
                ParseColor("#D5DEE8"),
                Color.FromArgb(34, 21, 30, 47)),
            StillImagePresentationPreset.WidescreenCard => new PresetDefinition(
                "Widescreen card",
                "presentation-widescreen-card",
                16d / 9d,
                32,
                28,
                20d,
                12d,
                14,
                ParseColor("#EEF5FF"),
                ParseColor("#FFFFFF"),
                ParseColor("#D4DFEE"),
                Color.FromArgb(38, 18, 27, 42)),
            _ => throw new ArgumentOutOfRangeException(
                nameof(preset),
                preset,
                string.Create(CultureInfo.InvariantCulture, $"Unsupported still-image presentation preset '{preset}'."))
        };
    }

    private static Color ParseColor(string value)
    {
        return (Color)ColorConverter.ConvertFromString(value);
    }

    /// <summary>
    /// Sizes are in pixels, and TargetAspectRatio is width divided by height.
    /// </summary>
    private sealed record PresetDefinition(
        string Label,
        string FileNameSuffix,
        double TargetAspectRatio,
        int OuterMargin,
        int Padding,
        double CornerRadius,
        double ShadowOffsetY,
        int ShadowLayers,
        Color BackgroundColor,
        Color CardColor,
        Color BorderColor,
        Color ShadowColor);
}
