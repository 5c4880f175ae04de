/*
 * Creates the WPF pinned reference window from its initial state.
 */
namespace Dallario;

internal sealed class PinnedStillReferenceWindowFactory : IPinnedStillReferenceWindowFactory
{
    public IPinnedStillReferenceWindowHost Create(PinnedStillReferenceWindowState state)
    {
        return new PinnedStillReferenceWindow(state);
    }
}
