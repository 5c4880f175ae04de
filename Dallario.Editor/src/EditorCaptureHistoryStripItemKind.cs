/*
 * Names the two kinds of item in the capture history strip.
 */
using System.Windows.Threading;
using Dallario.Models;
using Dallario.Editor.Controls;

namespace Dallario;

internal enum EditorCaptureHistoryStripItemKind
{
    Still,
    Motion
}
