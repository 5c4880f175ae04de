/*
 * Progress report pairing a status text with a completion fraction and an indeterminate flag.
 */
using System.Runtime.CompilerServices;

namespace Dallario.Models;

public sealed record MotionExportProgress(string Status, double Fraction, bool IsIndeterminate = false);
