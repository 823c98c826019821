namespace ThrottleScope.Monitoring;

/// <summary>
/// How far the active cores are running below what they could. Derived, not measured.
/// </summary>
public sealed record PerfEstimate(double ActiveClockMhz, double ReferenceClockMhz, double LossPct, bool Approximate);

/// <summary>
/// Estimates how far the active cores run below the highest clock they reached
/// recently at a similar load while no throttling was seen.
/// </summary>
public sealed class PerformanceEstimator
{
    /// <summary>
    /// Samples below 5 % load never become reference points.
    /// </summary>
    private const double MinLoadPct = 5;
    private const int MinMatchingSamples = 3;

    public PerfEstimate? Observe(DateTime time, CpuSnapshot cpu, bool throttled)
    {
        var active = ActiveClock(cpu);
        if (active is null) return null;
        var load = cpu.TotalLoad ?? 0;

        if (!throttled)
        {
            // Only clean samples may set the reference, otherwise a throttled stretch
            // would drag the ceiling down and hide exactly what is being measured.
            if (load >= MinLoadPct)
            {
                _clean.Add((time, load, active.Value));
                // Entries older than 30 minutes are only pruned when a new clean sample is added.
                _clean.RemoveAll(p => time - p.Time > Memory);
            }
            return null;
        }

        // A clean sample matches if it had at least 80 % of the current load. For example, a
        // current load of 60 % needs 48 % or more.
        var matching = _clean.Where(p => p.Load >= load * 0.8).Select(p => p.Clock).ToList();
        var approximate = matching.Count < MinMatchingSamples;
        // With fewer than 3 matches, any clean sample at 25 % load or more is used instead, and
        // the result is flagged approximate.
        if (approximate) matching = _clean.Where(p => p.Load >= 25).Select(p => p.Clock).ToList();
        if (matching.Count < MinMatchingSamples) return null;

        // The 90th percentile is used so a single spike does not set the reference. With 10 values
        // that is index round(8.1) = 8.
        var reference = Percentile(matching, 0.9);
        if (reference <= 0) return null;

        // For example, 4000 MHz against 5000 MHz gives 20 %. A clock above the reference clamps to
        // 0.
        var loss = Math.Clamp(1 - active.Value / reference, 0, 1) * 100;
        return new PerfEstimate(active.Value, reference, loss, approximate);
    }

    /// <summary>
    /// The clock of the cores actually being driven, not a flat average across all cores —
    /// which reads as "well below boost" every time any workload at all is running.
    /// </summary>
    public static double? ActiveClock(CpuSnapshot cpu)
    {
        var clocks = cpu.Cores.Select(c => c.EffectiveClockMhz).Where(v => v is > 0).Select(v => v!.Value).ToList();
        if (clocks.Count == 0)
            clocks = cpu.Cores.Select(c => c.ClockMhz).Where(v => v is > 0).Select(v => v!.Value).ToList();
        if (clocks.Count == 0)
            return cpu.AverageEffectiveClock is > 0 ? cpu.AverageEffectiveClock
                 : cpu.AverageClock is > 0 ? cpu.AverageClock : null;

        // A missing load counts as 100 %, so all cores are averaged.
        var load = Math.Clamp(cpu.TotalLoad ?? 100, 0, 100);
        // The fastest ceil(cores × load) cores are averaged. For example, 16 cores at 30 % gives
        // ceil(4.8) = 5.
        var active = (int)Math.Ceiling(clocks.Count * load / 100);
        active = Math.Clamp(active, 1, clocks.Count);
        return clocks.OrderByDescending(c => c).Take(active).Average();
    }

    private static double Percentile(List<double> values, double p)
    {
        // This sorts the list passed in, in place.
        values.Sort();
        var i = (int)Math.Round(p * (values.Count - 1));
        return values[Math.Clamp(i, 0, values.Count - 1)];
    }

    private readonly List<(DateTime Time, double Load, double Clock)> _clean = new();
    private static readonly TimeSpan Memory = TimeSpan.FromMinutes(30);
}
