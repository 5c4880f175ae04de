/*
 * Chooses which draft step the guide builder keeps selected. CoerceSelection keeps the current
 * step if that same object is still listed, and otherwise falls back to the first step.
 * SelectAfterRemoval takes the step now at the removed position.
 */
using System;
using System.Collections.Generic;
using Dallario.Models;

namespace Dallario.Services;

public sealed class GuideBuilderSelectionService
{
    public GuideDraftStep? CoerceSelection(IReadOnlyList<GuideDraftStep> steps, GuideDraftStep? selectedStep)
    {
        ArgumentNullException.ThrowIfNull(steps);

        if (steps.Count == 0)
        {
            return null;
        }

        if (selectedStep is not null)
        {
            foreach (var candidate in steps)
            {
                if (ReferenceEquals(candidate, selectedStep))
                {
                    return candidate;
                }
            }
        }

        return steps[0];
    }

    public GuideDraftStep? SelectAfterRemoval(IReadOnlyList<GuideDraftStep> remainingSteps, int removedIndex)
    {
        ArgumentNullException.ThrowIfNull(remainingSteps);

        if (remainingSteps.Count == 0)
        {
            return null;
        }

        // Removing the last of 4 steps passes index 3 with 3 steps left, so the index clamps to 2
        // and the new last step is selected.
        var clampedIndex = Math.Clamp(removedIndex, 0, remainingSteps.Count - 1);
        return remainingSteps[clampedIndex];
    }
}
