/*
 * Finds rectangular UI regions in a BGR screenshot by running two ONNX object-detection models
 * over it and turning their boxes into visual frame candidates. Detect skips empty or nearly flat
 * images. For each model it then finds the model file, reuses a static cached session, and hands
 * the image to RunYoloDetector. That method cuts large images into overlapping tiles and
 * letterboxes each tile to 640x640. It maps the decoded boxes back to image coordinates and thins
 * them with non-maximum suppression, first per tile and then across tiles. Surviving boxes get
 * normalized kind and label strings, plus a sequential frame id taken from the caller's counter.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace Dallario.Services;

internal sealed class FrameOutlinePrototypeDetectorCandidateService
{
    /// <summary>
    /// TryResolveModelPath looks up the model files by these names; a missing file makes that model
    /// add nothing rather than making Detect fail.
    /// </summary>
    private const string YoloWorldModelFileName = "yoloworld-ui.onnx";
    private const string YoloIconModelFileName = "omniparser-icon-detect.onnx";
    /// <summary>
    /// Fixed model input size in pixels; both the letterbox canvas and the tensor shape use it.
    /// </summary>
    private const int InputWidth = 640;
    private const int InputHeight = 640;
    /// <summary>
    /// An IoU above this makes NMS drop the lower-scoring of two boxes, both within a tile and
    /// across tiles.
    /// </summary>
    private const float NmsThreshold = 0.45f;
    /// <summary>
    /// Minimum best-class score a box needs to be decoded at all; the two models use different
    /// floors.
    /// </summary>
    private const float WorldScoreThreshold = 0.01f;
    private const float IconScoreThreshold = 0.05f;
    /// <summary>
    /// Per-tile caps apply after the first NMS pass and overall caps after the second pass over all
    /// tiles, so one image yields at most 48 boxes from the first model and 64 from the second.
    /// </summary>
    private const int WorldPerTileMaxCandidates = 192;
    private const int IconPerTileMaxCandidates = 256;
    private const int WorldMaxCandidates = 48;
    private const int IconMaxCandidates = 64;
    /// <summary>
    /// Images no larger than this in both dimensions run as one tile; larger ones are cut into
    /// tiles of this size that overlap by 20 percent of the tile length.
    /// </summary>
    private const int TileWidth = 1280;
    private const int TileHeight = 1280;
    private const float TileOverlapRatio = 0.20f;
    /// <summary>
    /// Index i names class i of the first model's output; classes past the end of this array are
    /// labelled "class-i" in DecodeYoloCandidates.
    /// </summary>
    private static readonly string[] YoloWorldLabels =
    [
        "text block",
        "image",
        "button",
        "input field",
        "panel",
        "dialog",
        "table",
        "list",
        "icon",
        "navigation bar",
        "header",
        "form",
        "person",
        "card",
        "product"
    ];
    /// <summary>
    /// The sessions are static, so every instance shares them; the lock only guards their creation.
    /// </summary>
    private static readonly object SessionGate = new();
    private static InferenceSession? s_yoloWorldSession;
    private static InferenceSession? s_yoloIconSession;

    /// <summary>
    /// Returns an empty list for an empty or flat image. nextSyntheticId advances once per returned
    /// candidate and is shared by both models, so ids run on from the first model's boxes into the
    /// second's.
    /// </summary>
    public IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> Detect(Mat image, ref int nextSyntheticId)
    {
        ArgumentNullException.ThrowIfNull(image);

        if (image.Empty() || image.Width <= 0 || image.Height <= 0)
        {
            return [];
        }

        // Flat images, such as a solid fill, are rejected before any model is loaded or run.
        if (LooksStructureless(image))
        {
            return [];
        }

        var results = new List<FrameOutlinePrototypeVisualFrameCandidate>();
        // The first model's candidates come first in the result, then the second's; the second
        // model has a single class named "element".
        TryAddDetections(results, image, YoloWorldModelFileName, "yolo-world", YoloWorldLabels, WorldScoreThreshold, WorldPerTileMaxCandidates, WorldMaxCandidates, ref s_yoloWorldSession, ref nextSyntheticId);
        TryAddDetections(results, image, YoloIconModelFileName, "yolo-icon", ["element"], IconScoreThreshold, IconPerTileMaxCandidates, IconMaxCandidates, ref s_yoloIconSession, ref nextSyntheticId);
        return results;
    }

    /// <summary>
    /// Any exception from path lookup, session creation or inference is caught here, so one model
    /// failing does not stop the other from contributing.
    /// </summary>
    private void TryAddDetections(
        ICollection<FrameOutlinePrototypeVisualFrameCandidate> results,
        Mat image,
        string modelFileName,
        string detectorKey,
        string[] labels,
        float scoreThreshold,
        int perTileMaxCandidates,
        int maxCandidates,
        ref InferenceSession? cachedSession,
        ref int nextSyntheticId)
    {
        try
        {
            if (!TryResolveModelPath(modelFileName, out var modelPath))
            {
                return;
            }

            var session = GetOrCreateSession(modelPath, ref cachedSession);

            var detections = RunYoloDetector(image, session, labels, detectorKey, scoreThreshold, perTileMaxCandidates, maxCandidates);
            foreach (var detection in detections)
            {
                // Assigns each candidate its id. For example, key "yolo-world" with counter 7
                // yields "frame-detector-yolo-world-007" and leaves the counter at 8; D3 pads to
                // three digits but allows more.
                results.Add(detection with { FrameId = $"frame-detector-{detectorKey}-{nextSyntheticId++:D3}" });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// cachedSession refers to one of the static fields, so assigning it stores the session for
    /// later calls. The unlocked check serves the common case, and the check repeated inside the
    /// lock stops two threads from both creating a session.
    /// </summary>
    private InferenceSession GetOrCreateSession(string modelPath, ref InferenceSession? cachedSession)
    {
        if (cachedSession is not null)
        {
            return cachedSession;
        }

        lock (SessionGate)
        {
            cachedSession ??= new InferenceSession(modelPath);
            return cachedSession;
        }
    }

    /// <summary>
    /// Tries locations in a fixed order and takes the first file that exists: two under the
    /// application base directory, then three per directory, from the base directory up through at
    /// most eight levels of parents. Distinct drops repeats, ignoring case, and keeps the first
    /// occurrence, so the order holds. Returns false with an empty path when no candidate exists.
    /// </summary>
    private static bool TryResolveModelPath(string modelFileName, out string modelPath)
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "FrameModels", modelFileName),
            Path.Combine(AppContext.BaseDirectory, modelFileName)
        };

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        for (var depth = 0; depth < 8 && directory is not null; depth++, directory = directory.Parent)
        {
            candidates.Add(Path.Combine(directory.FullName, "FrameModels", modelFileName));
            candidates.Add(Path.Combine(directory.FullName, "src", "Dallario.Foundation", "Assets", "FrameModels", modelFileName));
            candidates.Add(Path.Combine(directory.FullName, "prototypes", "onnx-object-detection-prototype-v2", "models", modelFileName));
        }

        modelPath = candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(File.Exists) ?? string.Empty;
        return !string.IsNullOrWhiteSpace(modelPath);
    }

    /// <summary>
    /// Treats the image as blank when its grayscale standard deviation is under 3 on the 0-255
    /// scale. BGR2GRAY requires three channels, so the image is expected in BGR order.
    /// </summary>
    private static bool LooksStructureless(Mat image)
    {
        using var gray = new Mat();
        Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.MeanStdDev(gray, out _, out var stddev);
        return stddev.Val0 < 3d;
    }

    /// <summary>
    /// Runs each tile on its own, decodes its boxes into full-image coordinates and caps them with
    /// a per-tile NMS. The merged set is then suppressed again, so duplicates from overlapping
    /// tiles collapse, and is capped at maxCandidates. The model input is named "images", and the
    /// first declared output is the one read.
    /// </summary>
    private static IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> RunYoloDetector(
        Mat image,
        InferenceSession session,
        string[] labels,
        string detectorKey,
        float scoreThreshold,
        int perTileMaxCandidates,
        int maxCandidates)
    {
        var results = new List<DetectorCandidate>();
        var outputName = session.OutputMetadata.Keys.First();

        foreach (var tile in BuildTiles(image.Width, image.Height))
        {
            // This Mat is a view into the image, so no pixels are copied for the tile.
            using var tileMat = new Mat(image, tile);
            // The letterbox context records the scale and padding, so boxes can be mapped back to
            // tile pixels.
            using var prepared = RenderLetterboxed(tileMat, InputWidth, InputHeight, out var letterbox);
            var tensor = CreateYoloTensor(prepared);
            var inputs = new NamedOnnxValue[]
            {
                NamedOnnxValue.CreateFromTensor("images", new DenseTensor<float>(tensor, [1, 3, InputHeight, InputWidth]))
            };
            using var outputs = session.Run(inputs);
            var output = outputs.First(result => string.Equals(result.Name, outputName, StringComparison.OrdinalIgnoreCase)).AsTensor<float>();
            var tileCandidates = DecodeYoloCandidates(output, labels, detectorKey, tile, letterbox, scoreThreshold);
            results.AddRange(ApplyNms(tileCandidates, NmsThreshold, perTileMaxCandidates));
        }

        return ApplyNms(results, NmsThreshold, maxCandidates)
            .Select(candidate => ToVisualCandidate(candidate))
            .ToArray();
    }

    /// <summary>
    /// Scales the source to fit the input size with its aspect ratio kept, centers it on a gray
    /// (114) canvas and returns that canvas, which the caller disposes. Example: a 1280x720 tile
    /// gives ratio min(640/720, 640/1280) = 0.5, a 640x360 resize, padX 0 and padY (640-360)/2 =
    /// 140.
    /// </summary>
    private static Mat RenderLetterboxed(Mat source, int inputWidth, int inputHeight, out LetterboxContext context)
    {
        var ratio = Math.Min(inputHeight / (float)source.Height, inputWidth / (float)source.Width);
        // Math.Max keeps each resized side at least one pixel for very thin tiles.
        var resizedWidth = Math.Max(1, (int)Math.Round(source.Width * ratio));
        var resizedHeight = Math.Max(1, (int)Math.Round(source.Height * ratio));
        var padX = (inputWidth - resizedWidth) / 2;
        var padY = (inputHeight - resizedHeight) / 2;

        var resized = new Mat();
        Cv2.Resize(source, resized, new Size(resizedWidth, resizedHeight), 0, 0, InterpolationFlags.Linear);
        var padded = new Mat(new Size(inputWidth, inputHeight), MatType.CV_8UC3, new Scalar(114, 114, 114));
        // roi is a view into padded, so CopyTo writes the resized pixels into the canvas; the
        // source must be 8-bit three-channel to match.
        using var roi = new Mat(padded, new Rect(padX, padY, resizedWidth, resizedHeight));
        resized.CopyTo(roi);
        resized.Dispose();
        context = new LetterboxContext(ratio, padX, padY);
        return padded;
    }

    /// <summary>
    /// Builds a planar float buffer in channel, row, column order: the red plane, then green, then
    /// blue, each scaled from 0-255 to 0-1. This matches the [1, 3, 640, 640] shape the caller
    /// sets.
    /// </summary>
    private static float[] CreateYoloTensor(Mat padded)
    {
        using var rgb = new Mat();
        Cv2.CvtColor(padded, rgb, ColorConversionCodes.BGR2RGB);
        using var floatMat = new Mat();
        rgb.ConvertTo(floatMat, MatType.CV_32FC3, 1d / 255d);
        Cv2.Split(floatMat, out var channels);

        try
        {
            var channelSize = padded.Width * padded.Height;
            var tensor = new float[3 * channelSize];
            // Each plane holds width*height floats, so channel c starts at c*channelSize.
            for (var channel = 0; channel < channels.Length; channel++)
            {
                channels[channel].GetArray(out float[] values);
                Array.Copy(values, 0, tensor, channel * channelSize, channelSize);
            }

            return tensor;
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the output as [1, 4 + classes, N] stored row by row, so value r of detection i sits at
    /// r*N + i. Rows 0-3 hold the box center x, center y, width and height in letterboxed model
    /// pixels. The remaining rows are per-class scores, and the highest one sets the label and
    /// confidence.
    /// </summary>
    private static IReadOnlyList<DetectorCandidate> DecodeYoloCandidates(
        Tensor<float> output,
        string[] labels,
        string detectorKey,
        Rect tile,
        LetterboxContext context,
        float scoreThreshold)
    {
        var flat = output.ToArray();
        var dimensions = output.Dimensions;
        var detectionCount = dimensions[2];
        var classCount = dimensions[1] - 4;
        // The capacity is only an initial size guess.
        var candidates = new List<DetectorCandidate>(detectionCount / 4);

        for (var detectionIndex = 0; detectionIndex < detectionCount; detectionIndex++)
        {
            var bestScore = float.MinValue;
            var bestClassIndex = 0;
            for (var classIndex = 0; classIndex < classCount; classIndex++)
            {
                var confidence = flat[(4 + classIndex) * detectionCount + detectionIndex];
                if (confidence > bestScore)
                {
                    bestScore = confidence;
                    bestClassIndex = classIndex;
                }
            }

            if (bestScore < scoreThreshold)
            {
                continue;
            }

            var centerX = flat[detectionIndex];
            var centerY = flat[detectionCount + detectionIndex];
            var rectWidth = flat[2 * detectionCount + detectionIndex];
            var rectHeight = flat[3 * detectionCount + detectionIndex];
            // Maps the corners back to tile pixels through the letterbox. For example, with ratio
            // 0.5 and padY 140, model point (100, 240) becomes (200, 200); the tile offset is
            // added when the candidate is built.
            var (left, top) = context.Unmap(centerX - rectWidth / 2f, centerY - rectHeight / 2f);
            var (right, bottom) = context.Unmap(centerX + rectWidth / 2f, centerY + rectHeight / 2f);
            var width = Math.Max(0f, right - left);
            var height = Math.Max(0f, bottom - top);
            // Boxes at most one pixel wide or high after unmapping are dropped.
            if (width <= 1f || height <= 1f)
            {
                continue;
            }

            var label = bestClassIndex < labels.Length ? labels[bestClassIndex] : $"class-{bestClassIndex}";
            candidates.Add(new DetectorCandidate(detectorKey, label, bestScore, new FloatBounds(left + tile.X, top + tile.Y, width, height)));
        }

        return candidates;
    }

    /// <summary>
    /// Greedy suppression: candidates are visited by descending confidence, and each kept one
    /// removes every remaining box whose IoU with it exceeds the threshold, whatever its label. The
    /// loop stops once maxOutput boxes are kept. OrderByDescending is stable, so equal confidences
    /// keep their input order.
    /// </summary>
    private static IReadOnlyList<DetectorCandidate> ApplyNms(IReadOnlyList<DetectorCandidate> candidates, float iouThreshold, int maxOutput)
    {
        if (candidates.Count == 0)
        {
            return [];
        }

        var pending = candidates.OrderByDescending(candidate => candidate.Confidence).ToList();
        var kept = new List<DetectorCandidate>(Math.Min(maxOutput, pending.Count));
        while (pending.Count > 0 && kept.Count < maxOutput)
        {
            var best = pending[0];
            kept.Add(best);
            pending.RemoveAt(0);
            pending.RemoveAll(candidate => ComputeIoU(best.Bounds, candidate.Bounds) > iouThreshold);
        }

        return kept;
    }

    /// <summary>
    /// Intersection over union of two boxes, 0 when the union is empty. Example: two 10x10 boxes
    /// offset 5 pixels horizontally share 50 square pixels of a 150 union, an IoU of 0.33; that is
    /// under 0.45, so NMS keeps both.
    /// </summary>
    private static float ComputeIoU(FloatBounds left, FloatBounds right)
    {
        var x1 = Math.Max(left.X, right.X);
        var y1 = Math.Max(left.Y, right.Y);
        var x2 = Math.Min(left.Right, right.Right);
        var y2 = Math.Min(left.Bottom, right.Bottom);
        var intersectionWidth = Math.Max(0f, x2 - x1);
        var intersectionHeight = Math.Max(0f, y2 - y1);
        var intersection = intersectionWidth * intersectionHeight;
        var union = left.Area + right.Area - intersection;
        return union <= 0f ? 0f : intersection / union;
    }

    /// <summary>
    /// Returns the whole image as one tile when it fits. Otherwise it pairs every x start with
    /// every y start, clipping each tile to the image. Example: a 3000x1000 image gives x starts 0,
    /// 1024 and 1720 and y start 0, so three 1280x1000 tiles.
    /// </summary>
    private static IReadOnlyList<Rect> BuildTiles(int imageWidth, int imageHeight)
    {
        if (imageWidth <= TileWidth && imageHeight <= TileHeight)
        {
            return [new Rect(0, 0, imageWidth, imageHeight)];
        }

        var tileWidth = Math.Min(TileWidth, imageWidth);
        var tileHeight = Math.Min(TileHeight, imageHeight);
        var xStarts = BuildStarts(imageWidth, tileWidth, TileOverlapRatio);
        var yStarts = BuildStarts(imageHeight, tileHeight, TileOverlapRatio);
        var tiles = new List<Rect>(xStarts.Count * yStarts.Count);
        foreach (var y in yStarts)
        {
            foreach (var x in xStarts)
            {
                tiles.Add(new Rect(x, y, Math.Min(tileWidth, imageWidth - x), Math.Min(tileHeight, imageHeight - y)));
            }
        }

        return tiles;
    }

    /// <summary>
    /// Steps by round(tileLength * 0.8) and snaps the last start to fullLength - tileLength, so the
    /// final tile ends at the edge. Example for 3000 and 1280: the stride is 1024, giving 0 then
    /// 1024. The next start, 2048, would overrun, so it becomes 1720, and 1720 + 1280 reaches 3000
    /// and ends the loop.
    /// </summary>
    private static IReadOnlyList<int> BuildStarts(int fullLength, int tileLength, float overlapRatio)
    {
        if (fullLength <= tileLength)
        {
            return [0];
        }

        var stride = Math.Max(1, (int)Math.Round(tileLength * (1f - overlapRatio)));
        var starts = new List<int>();
        var start = 0;
        while (true)
        {
            starts.Add(start);
            if (start + tileLength >= fullLength)
            {
                break;
            }

            var next = start + stride;
            start = next + tileLength >= fullLength
                ? Math.Max(0, fullLength - tileLength)
                : next;
            // Stops when snapping makes no progress, which rules out an endless loop.
            if (starts[^1] == start)
            {
                break;
            }
        }

        return starts.Distinct().OrderBy(value => value).ToArray();
    }

    /// <summary>
    /// FrameId is left empty here and set later by TryAddDetections. Coordinates are rounded, with
    /// the origin clamped to zero and the size to at least one pixel; the model's raw label is kept
    /// in the attributes.
    /// </summary>
    private static FrameOutlinePrototypeVisualFrameCandidate ToVisualCandidate(DetectorCandidate candidate)
    {
        var normalized = NormalizeLabel(candidate.Label, candidate.Bounds);
        return new FrameOutlinePrototypeVisualFrameCandidate(
            FrameId: string.Empty,
            Bounds: new System.Windows.Int32Rect(
                Math.Max(0, (int)Math.Round(candidate.Bounds.X)),
                Math.Max(0, (int)Math.Round(candidate.Bounds.Y)),
                Math.Max(1, (int)Math.Round(candidate.Bounds.Width)),
                Math.Max(1, (int)Math.Round(candidate.Bounds.Height))),
            Kind: normalized.RawSemanticType,
            Label: normalized.DisplayLabel,
            Confidence: candidate.Confidence,
            Source: $"{candidate.DetectorKey}:model",
            ParentFrameId: null,
            Depth: 0,
            ScopeKind: "image",
            Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["detector"] = candidate.DetectorKey,
                ["rawLabel"] = candidate.Label
            });
    }

    /// <summary>
    /// Maps a model label, compared ignoring case, to a kind and a display label. Header and
    /// navigation bar also depend on shape: a header box with width/height under 2.2 (e.g. 300x200,
    /// ratio 1.5) becomes Element, while 600x100 (ratio 6) stays Header. A navigation bar at least
    /// as wide as tall is a toolbar, otherwise a sidebar. Form, table and list all become panel,
    /// while product, "element" and any unlisted label become element.
    /// </summary>
    private static (string RawSemanticType, string DisplayLabel) NormalizeLabel(string rawLabel, FloatBounds bounds)
    {
        if (rawLabel.Equals("text block", StringComparison.OrdinalIgnoreCase))
        {
            return ("text-block", "Text block");
        }

        if (rawLabel.Equals("header", StringComparison.OrdinalIgnoreCase))
        {
            // Math.Max keeps a zero or tiny height from blowing up the ratio.
            return bounds.Width / Math.Max(1f, bounds.Height) < 2.2f
                ? ("element", "Element")
                : ("header", "Header");
        }

        if (rawLabel.Equals("dialog", StringComparison.OrdinalIgnoreCase))
        {
            return ("dialog-body", "Dialog body");
        }

        if (rawLabel.Equals("panel", StringComparison.OrdinalIgnoreCase))
        {
            return ("panel", "Panel");
        }

        if (rawLabel.Equals("card", StringComparison.OrdinalIgnoreCase))
        {
            return ("card", "Card");
        }

        if (rawLabel.Equals("navigation bar", StringComparison.OrdinalIgnoreCase))
        {
            return bounds.Width >= bounds.Height
                ? ("toolbar", "Toolbar")
                : ("sidebar", "Sidebar");
        }

        if (rawLabel.Equals("image", StringComparison.OrdinalIgnoreCase))
        {
            return ("image-block", "Image block");
        }

        if (rawLabel.Equals("button", StringComparison.OrdinalIgnoreCase))
        {
            return ("button", "Button");
        }

        if (rawLabel.Equals("input field", StringComparison.OrdinalIgnoreCase))
        {
            return ("input-field", "Input field");
        }

        if (rawLabel.Equals("person", StringComparison.OrdinalIgnoreCase))
        {
            return ("person", "Person");
        }

        if (rawLabel.Equals("form", StringComparison.OrdinalIgnoreCase)
            || rawLabel.Equals("table", StringComparison.OrdinalIgnoreCase)
            || rawLabel.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            return ("panel", "Panel");
        }

        if (rawLabel.Equals("product", StringComparison.OrdinalIgnoreCase))
        {
            return ("element", "Element");
        }

        return ("element", "Element");
    }

    /// <summary>
    /// Inverse of RenderLetterboxed: subtracts the padding and divides by the scale to get tile
    /// pixel coordinates.
    /// </summary>
    private readonly record struct LetterboxContext(float Ratio, int PadX, int PadY)
    {
        public (float X, float Y) Unmap(float modelX, float modelY)
            => ((modelX - PadX) / Ratio, (modelY - PadY) / Ratio);
    }

    private sealed record DetectorCandidate(string DetectorKey, string Label, float Confidence, FloatBounds Bounds);

    /// <summary>
    /// Area clamps negative sizes to zero, so a malformed box never yields a negative area in
    /// ComputeIoU.
    /// </summary>
    private readonly record struct FloatBounds(float X, float Y, float Width, float Height)
    {
        public float Right => X + Width;

        public float Bottom => Y + Height;

        public float Area => Math.Max(0f, Width) * Math.Max(0f, Height);
    }
}
