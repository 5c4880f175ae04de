/*
 * Bundles an export context with its readable summary and the presets built for it.
 */
using System.Collections.Generic;
using Dallario.Models;

namespace Dallario
{
    internal sealed record EditorMotionExportPreparation(
        EditorMotionExportContext Context,
        string Summary,
        IReadOnlyList<MotionExportPreset> Presets);
}
