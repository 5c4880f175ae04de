/*
 * Tells whether a smart target is a top-level window or a subwindow.
 */
using System.Windows;
using System.Windows.Media;
using Dallario.Models;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Dallario.Services;

public enum SmartTargetKind
{
    Window,
    Subwindow
}
