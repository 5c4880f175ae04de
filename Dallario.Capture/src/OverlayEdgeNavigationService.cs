/*
 * Moves a keyboard cursor over a screen snapshot to the next place where brightness changes
 * sharply: arrow keys jump to the nearest strong edge in that direction, and Home and End jump to
 * a top-left or bottom-right corner. Both public methods shift the screen point into snapshot
 * pixels and reject points outside the bitmap. They then bring the snapshot to a 4-byte BGRA
 * layout, copy it to a byte array and scan that array. Contrast is the luminance difference
 * between neighbouring pixels, tested against StrongContrastThreshold. On failure the out point
 * equals the input and false is returned.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.CompilerServices; using System.Windows; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging;
namespace Dallario; internal sealed class OverlayEdgeNavigationService { private const int StrongContrastThreshold = 28; private const int SampleOffset = 4; private const int MaxCornerEvidenceThreshold = 6; public bool TryFindNextStrongEdge(BitmapSource backgroundSnapshot, Int32Rect virtualScreenBounds, Point currentScreenPoint, Key key, out Point edgeScreenPoint) { ArgumentNullException.ThrowIfNull(backgroundSnapshot); edgeScreenPoint = currentScreenPoint; if (key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return false; int currentX = (int)Math.Round(currentScreenPoint.X - virtualScreenBounds.X), currentY = (int)Math.Round(currentScreenPoint.Y - virtualScreenBounds.Y); if (currentX < 0 || currentY < 0 || currentX >= backgroundSnapshot.PixelWidth || currentY >= backgroundSnapshot.PixelHeight) return false; var normalized = NormalizeSnapshot(backgroundSnapshot); int stride = normalized.PixelWidth * 4; byte[] pixels = CopyPixels(normalized, stride); if (key is Key.Left or Key.Right) { var sampleRows = BuildSampleIndexes(currentY, normalized.PixelHeight); if (!TryFindNextVerticalEdge(currentX, sampleRows, key == Key.Right ? 1 : -1, pixels, stride, normalized.PixelWidth, out int targetX)) return false; edgeScreenPoint = new Point(virtualScreenBounds.X + targetX, currentScreenPoint.Y); return true; } var sampleColumns = BuildSampleIndexes(currentX, normalized.PixelWidth); if (!TryFindNextHorizontalEdge(currentY, sampleColumns, key == Key.Down ? 1 : -1, pixels, stride, normalized.PixelHeight, out int targetY)) return false; edgeScreenPoint = new Point(currentScreenPoint.X, virtualScreenBounds.Y + targetY); return true; }
/// <summary>
/// Unlike the arrow-key search, a corner replaces both coordinates and needs both edges found; keys
/// other than Home and End return false before any pixels are copied.
/// </summary>
public bool TryFindLogicalCorner(BitmapSource backgroundSnapshot, Int32Rect virtualScreenBounds, Point currentScreenPoint, Key key, out Point cornerScreenPoint) { ArgumentNullException.ThrowIfNull(backgroundSnapshot); cornerScreenPoint = currentScreenPoint; if (key is not (Key.Home or Key.End)) return false; int currentX = (int)Math.Round(currentScreenPoint.X - virtualScreenBounds.X), currentY = (int)Math.Round(currentScreenPoint.Y - virtualScreenBounds.Y); if (currentX < 0 || currentY < 0 || currentX >= backgroundSnapshot.PixelWidth || currentY >= backgroundSnapshot.PixelHeight) return false; var normalized = NormalizeSnapshot(backgroundSnapshot); int stride = normalized.PixelWidth * 4; byte[] pixels = CopyPixels(normalized, stride); int targetX = currentX, targetY = currentY; bool found = key == Key.Home
                    ? TryFindTopLeftCorner(currentX, currentY, pixels, stride, out targetX, out targetY)
                    : TryFindBottomRightCorner(currentX, currentY, pixels, stride, normalized.PixelWidth, normalized.PixelHeight, out targetX, out targetY); if (!found) return false; cornerScreenPoint = new Point(virtualScreenBounds.X + targetX, virtualScreenBounds.Y + targetY); return true; }
/// <summary>
/// Either way each pixel takes 4 bytes ordered blue, green, red, alpha, which the PixelWidth * 4
/// stride and the offsets in ComputePixelContrast rely on.
/// </summary>
private static BitmapSource NormalizeSnapshot(BitmapSource backgroundSnapshot) { if (backgroundSnapshot.Format is { } format && (format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32)) return backgroundSnapshot; var normalized = new FormatConvertedBitmap(backgroundSnapshot, PixelFormats.Bgra32, null, 0); normalized.Freeze(); return normalized; }
/// <summary>
/// The buffer has no row padding, so pixel (x, y) starts at y * stride + x * 4.
/// </summary>
private static byte[] CopyPixels(BitmapSource snapshot, int stride) { byte[] pixels = new byte[snapshot.PixelHeight * stride]; snapshot.CopyPixels(pixels, stride, 0); return pixels; }
/// <summary>
/// Returns the centre plus the indexes SampleOffset either side, clamped and deduplicated: centre
/// 50 of 100 gives [46, 50, 54] and centre 0 gives [0, 4], so at least one index always remains.
/// </summary>
private static IReadOnlyList<int> BuildSampleIndexes(int centerIndex, int maxExclusive) => new HashSet<int> { Math.Clamp(centerIndex, 0, maxExclusive - 1), Math.Clamp(centerIndex - SampleOffset, 0, maxExclusive - 1), Math.Clamp(centerIndex + SampleOffset, 0, maxExclusive - 1) }.OrderBy(static value => value).ToArray();
/// <summary>
/// Moving right from x = 10 first compares columns 10 and 11, averaged over the sample rows, and
/// lands on 11; moving left compares 9 and 10 and lands on 9, the pixel just across the edge. The
/// starting column is never returned.
/// </summary>
private static bool TryFindNextVerticalEdge(int currentX, IReadOnlyList<int> sampleRows, int direction, byte[] pixels, int stride, int width, out int targetX) { if (direction > 0) { for (int x = currentX + 1; x < width; x++) if (ComputeAverageColumnContrast(x - 1, x, sampleRows, pixels, stride) >= StrongContrastThreshold) { targetX = x; return true; } } else for (int x = currentX - 1; x >= 0; x--) if (ComputeAverageColumnContrast(x, x + 1, sampleRows, pixels, stride) >= StrongContrastThreshold) { targetX = x; return true; } targetX = currentX; return false; }
/// <summary>
/// Same scan on rows: Down from y = 10 tests rows 10 and 11 and lands on 11, while Up lands on 9.
/// </summary>
private static bool TryFindNextHorizontalEdge(int currentY, IReadOnlyList<int> sampleColumns, int direction, byte[] pixels, int stride, int height, out int targetY) { if (direction > 0) { for (int y = currentY + 1; y < height; y++) if (ComputeAverageRowContrast(y - 1, y, sampleColumns, pixels, stride) >= StrongContrastThreshold) { targetY = y; return true; } } else for (int y = currentY - 1; y >= 0; y--) if (ComputeAverageRowContrast(y, y + 1, sampleColumns, pixels, stride) >= StrongContrastThreshold) { targetY = y; return true; } targetY = currentY; return false; }
/// <summary>
/// A corner counts only where many pixels along the edge agree, not just a few samples. The
/// vertical edge is checked over rows 0..currentY and the horizontal one over columns 0..currentX,
/// so a short line elsewhere does not qualify. The results are x + 1 and y + 1, the first column
/// right of and the first row below each edge.
/// </summary>
private static bool TryFindTopLeftCorner(int currentX, int currentY, byte[] pixels, int stride, out int targetX, out int targetY) { targetX = currentX; targetY = currentY; if (currentX <= 0 || currentY <= 0) return false; int minimumVerticalEvidence = ResolveMinimumCornerEvidence(currentY), minimumHorizontalEvidence = ResolveMinimumCornerEvidence(currentX); bool foundX = false, foundY = false;
                // The nearest qualifying boundary wins. At currentY = 30 two strong rows are
                // enough; from currentY = 72 upward the requirement caps at 6.
                for (int x = currentX - 1; x >= 0; x--)
                    if (CountStrongVerticalEdgeEvidence(x, x + 1, 0, currentY, pixels, stride) >= minimumVerticalEvidence) { targetX = x + 1; foundX = true; break; }
                // Runs even when no column matched; its threshold comes from currentX.
                for (int y = currentY - 1; y >= 0; y--)
                    if (CountStrongHorizontalEdgeEvidence(y, y + 1, 0, currentX, pixels, stride) >= minimumHorizontalEvidence) { targetY = y + 1; foundY = true; break; } return foundX && foundY; }
/// <summary>
/// Mirrors the top-left search over rows currentY to the bottom and columns currentX to the right;
/// a cursor in the last column or row returns false.
/// </summary>
private static bool TryFindBottomRightCorner(int currentX, int currentY, byte[] pixels, int stride, int width, int height, out int targetX, out int targetY) { targetX = currentX; targetY = currentY; if (currentX >= width - 1 || currentY >= height - 1) return false; int minimumVerticalEvidence = ResolveMinimumCornerEvidence(height - currentY - 1), minimumHorizontalEvidence = ResolveMinimumCornerEvidence(width - currentX - 1); bool foundX = false, foundY = false;
                // An edge between columns 40 and 41 records targetX 42.
                for (int x = currentX + 1; x < width; x++)
                    if (CountStrongVerticalEdgeEvidence(x - 1, x, currentY, height - 1, pixels, stride) >= minimumVerticalEvidence) { targetX = x + 1; foundX = true; break; }
                // Likewise an edge between rows 40 and 41 records targetY 42.
                for (int y = currentY + 1; y < height; y++)
                    if (CountStrongHorizontalEdgeEvidence(y - 1, y, currentX, width - 1, pixels, stride) >= minimumHorizontalEvidence) { targetY = y + 1; foundY = true; break; } return foundX && foundY; }
/// <summary>
/// Each row is judged alone rather than averaged, so the count shows how far the edge runs within
/// the inclusive range.
/// </summary>
private static int CountStrongVerticalEdgeEvidence(int leftX, int rightX, int startRow, int endRowInclusive, byte[] pixels, int stride) { int evidenceCount = 0; for (int row = startRow; row <= endRowInclusive; row++) if (ComputePixelContrast(leftX, row, rightX, row, pixels, stride) >= StrongContrastThreshold) evidenceCount++; return evidenceCount; }
private static int CountStrongHorizontalEdgeEvidence(int topY, int bottomY, int startColumn, int endColumnInclusive, byte[] pixels, int stride) { int evidenceCount = 0; for (int column = startColumn; column <= endColumnInclusive; column++) if (ComputePixelContrast(column, topY, column, bottomY, pixels, stride) >= StrongContrastThreshold) evidenceCount++; return evidenceCount; }
/// <summary>
/// One twelfth of the span, kept within 2 to 6: span 10 gives 2, 50 gives 4 and 500 gives 6.
/// </summary>
private static int ResolveMinimumCornerEvidence(int span) => Math.Clamp(span / 12, 2, MaxCornerEvidenceThreshold);
/// <summary>
/// The sample list is never empty, so the division is defined.
/// </summary>
private static double ComputeAverageColumnContrast(int leftX, int rightX, IReadOnlyList<int> sampleRows, byte[] pixels, int stride) { double total = 0; foreach (int y in sampleRows) total += ComputePixelContrast(leftX, y, rightX, y, pixels, stride); return total / sampleRows.Count; }
private static double ComputeAverageRowContrast(int topY, int bottomY, IReadOnlyList<int> sampleColumns, byte[] pixels, int stride) { double total = 0; foreach (int x in sampleColumns) total += ComputePixelContrast(x, topY, x, bottomY, pixels, stride); return total / sampleColumns.Count; }
/// <summary>
/// In the BGRA buffer +2 is red, +1 green and +0 blue; the result lies between 0 and 255.
/// </summary>
private static double ComputePixelContrast(int firstX, int firstY, int secondX, int secondY, byte[] pixels, int stride) { int firstOffset = firstY * stride + firstX * 4, secondOffset = secondY * stride + secondX * 4; double firstLuminance = ComputeLuminance(pixels[firstOffset + 2], pixels[firstOffset + 1], pixels[firstOffset]), secondLuminance = ComputeLuminance(pixels[secondOffset + 2], pixels[secondOffset + 1], pixels[secondOffset]); return Math.Abs(firstLuminance - secondLuminance); }
/// <summary>
/// The weights sum to 1, so black gives 0 and white gives 255.
/// </summary>
private static double ComputeLuminance(byte red, byte green, byte blue) => (0.299 * red) + (0.587 * green) + (0.114 * blue); }
