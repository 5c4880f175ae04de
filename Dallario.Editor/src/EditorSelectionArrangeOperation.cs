/*
 * Lists the arrangement commands for a selection: six alignments, two distributions and three size
 * matchings.
 */
using System.Windows;
using Dallario.Models;

namespace Dallario;

internal enum EditorSelectionArrangeOperation
{
    AlignLeft,
    AlignCenter,
    AlignRight,
    AlignTop,
    AlignMiddle,
    AlignBottom,
    DistributeHorizontal,
    DistributeVertical,
    SameWidth,
    SameHeight,
    SameSize
}
