/*
 * Pairs a kind label with a message; both are required, and either may be empty but not null.
 */
namespace Dallario.Models;

public sealed class WorkflowStatus
{
    public WorkflowStatus(string kindLabel, string message)
    {
        KindLabel = kindLabel ?? throw new ArgumentNullException(nameof(kindLabel));
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public string KindLabel { get; }
    public string Message { get; }
}
