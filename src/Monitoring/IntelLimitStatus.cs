namespace ThrottleScope.Monitoring;

/// <summary>
/// Intel-only. Raw power/thermal-limit status values. All value fields
/// are null when they could not be read.
/// </summary>
public sealed record IntelLimitStatus(
    ulong? PerfLimitReasons,
    ulong? PackageThermStatus);
