namespace ThrottleScope.Monitoring;

/// <summary>
/// The evaluator's verdict: which limits, if any, the processor is running against right now.
/// </summary>
[Flags]
public enum ThrottleReason
{
    /// <summary>
    /// Zero means no limit; HasFlag(None) is always true, so compare Reasons to None.
    /// </summary>
    None = 0,
    Thermal = 1 << 0,
    PowerLimit = 1 << 1,
    CurrentLimit = 1 << 2,
    VrmLimit = 1 << 3,
    Os = 1 << 4,
}

public sealed record ThrottleResult(ThrottleReason Reasons, IReadOnlyList<string> Labels, string Detail)
{
    /// <summary>
    /// Shared no-throttle result with empty labels and detail.
    /// </summary>
    public static readonly ThrottleResult None = new(ThrottleReason.None, [], "");
}
