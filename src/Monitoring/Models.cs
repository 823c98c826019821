/*
 * Immutable records carrying one timestamped reading across CPU, SMU, Intel, OS and throttle
 * sources, plus flags for which sources are available.
 */
using System;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Performance defaults to null, so a sample can be built without an estimate.
/// </summary>
public sealed record Sample(
    DateTime Time,
    CpuSnapshot Cpu,
    SmuLimits Smu,
    IntelLimitStatus Intel,
    OsCounters Os,
    double ThermalLimitC,
    ThrottleResult Throttle,
    PerfEstimate? Performance = null);

public sealed record MonitorStatus(
    string CpuName,
    bool IsAdmin,
    bool DriverInstalled,
    bool SensorsAvailable,
    bool SmuAvailable,
    bool IntelMsrAvailable,
    bool OsCountersAvailable,
    string? Error,
    CpuSpecs? Specs);
