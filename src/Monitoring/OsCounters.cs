namespace ThrottleScope.Monitoring;

/// <summary>
/// OS performance-counter signals, applicable to both vendors.
/// </summary>
public sealed record OsCounters(
    double? PerformanceLimitPct,
    double? ProcessorPerformancePct,
    double? PassiveLimitPct,
    double? ThermalZoneThrottleReasons);
