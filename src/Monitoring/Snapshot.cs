namespace ThrottleScope.Monitoring;

/// <summary>
/// One point-in-time, normalized view of processor power/thermal state, independent of vendor.
/// Fields are nullable because sensor availability varies.
/// </summary>
public sealed record CpuSnapshot(
    string Name,                                  // e.g. "AMD Ryzen 9 7900X" / "Intel Core i9-13900K"
    double? PackageTemp,                          // CPU package temp (°C)
    IReadOnlyList<SensorReading> Temperatures,    // all temp sensors, for detail view
    IReadOnlyList<CoreReading> Cores,             // per-core rows; may be empty if hw doesn't publish
    double? TotalLoad,                            // 0-100
    double? MaxThreadLoad,                        // hottest single thread
    double? PackagePower,                         // W, "CPU Package" power
    double? CoreVoltage,                          // volts
    double? AverageClock,                         // aggregate MHz
    double? AverageEffectiveClock,                // aggregate MHz, if exposed
    double? IntelTjMax);
