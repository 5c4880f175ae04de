namespace Dallario.Services;

/// <summary>
/// Whether this launch is a warm start, taken from the launch arguments before the window exists.
/// </summary>
public readonly record struct WarmStartWindowRoutingDecision(bool IsWarmStartRequested);

/// <summary>
/// A launch whose first argument is "--prepare-launch" (sent by the Capture host to pre-start a
/// peer) prepares its window before it is shown and finalizes it after; any other launch is left
/// alone.
/// </summary>
public sealed class WarmStartWindowRoutingService
{
    private const string PrepareLaunchArgument = "--prepare-launch";

    public WarmStartWindowRoutingDecision CreateDecision(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return new WarmStartWindowRoutingDecision(args.Count > 0 && args[0] == PrepareLaunchArgument);
    }

    public void PrepareIfRequested(
        WarmStartWindowRoutingDecision decision,
        IWarmStartWindowHost window,
        Action<string> logInfo,
        string hostLabel)
    {
        if (!decision.IsWarmStartRequested)
        {
            return;
        }

        window.PrepareWarmStartLaunch();
        logInfo($"{hostLabel} warm-start launch prepared.");
    }

    public void FinalizeIfRequested(WarmStartWindowRoutingDecision decision, IWarmStartWindowHost window)
    {
        if (decision.IsWarmStartRequested)
        {
            window.FinalizeWarmStartLaunch();
        }
    }
}
