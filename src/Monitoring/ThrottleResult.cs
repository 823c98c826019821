namespace ThrottleScope.Monitoring;

/// <summary>
/// The evaluator's verdict: which limits, if any, the processor is running against right now.
/// </summary>
public sealed record ThrottleResult(ThrottleReason Reasons, IReadOnlyList<string> Labels, string Detail)
{
    /// <summary>
    /// Shared no-throttle result with empty labels and detail.
    /// </summary>
    public static readonly ThrottleResult None = new(ThrottleReason.None, [], "");
}
