/*
 * Immutable snapshot of the image and the three texts a pinned reference window displays.
 */
using System.Windows.Media.Imaging;

namespace Dallario;

internal sealed record PinnedStillReferenceWindowState(
    BitmapSource ReferenceImage,
    string WindowTitle,
    string HeaderTitle,
    string Detail);
