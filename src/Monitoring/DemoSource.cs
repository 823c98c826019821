/*
 * Produces simulated CPU and SMU readings on a repeating timeline measured from construction,
 * where each cycle starts idle and then turns busy. A temperature that drifts toward a per-phase
 * target decides whether busy clocks drop to a lower thermal level. Each Next call advances that
 * temperature, so readings depend on how often it is called. TakeError separately reports one
 * simulated error per cycle, and the fixed random seed makes a given call sequence repeat its
 * noise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Simulated machine for demo mode: a chip whose boost collapses when the busy
/// phase pushes the die past the thermal limit — demos the thermal detection end to end.
/// </summary>
public sealed class DemoSource
{
    public const string CpuName = "Demo CPU (simulated data)";
    private const int Cores = 8;
    private const double ThmLimit = 90;
    private const int StretchCore = 3;
    private const int ErrorCore = 5;
    private const double ErrorAtSecond = 55;

    private readonly DateTime _start = DateTime.Now;
    private readonly Random _random = new(7);
    private double _temp = 45;

    public (CpuSnapshot, SmuLimits) Next(DateTime now)
    {
        // The cycle length reuses ThmLimit, so one cycle is 90 seconds.
        var cycle = (now - _start).TotalSeconds % ThmLimit; // 30s idle, then ~60s busy
        bool busy = cycle >= 30;
        double load = busy ? 100 : 4 + _random.NextDouble() * 4;
        int demand = busy ? 95 : 44;
        // Each call closes 12% of the gap to the target, plus up to ±0.3 of noise; from 45 with
        // the busy target of 95, the next value is about 51.
        _temp += (demand - _temp) * 0.12 + (_random.NextDouble() - 0.5) * 0.6;
        double tctl = Math.Min(_temp, ThmLimit + 0.3);
        // Throttling starts once tctl reaches 89.5, and tctl itself is capped at 90.3 even though
        // the busy target is 95.
        bool thermal = busy && tctl >= ThmLimit - 0.5;
        int clock = busy ? (thermal ? 4150 : 4450) : 3600;

        // A stretch mid-burst makes one core show boosted-but-stalled.
        bool stretching = cycle >= 40 && cycle < 60;

        var cores = Enumerable.Range(1, Cores).Select(i =>
        {
            double c = clock + (_random.NextDouble() - 0.5) * 40 - i * 5;
            double e = busy ? c - 15 : 150 + _random.NextDouble() * 200;
            // The stalled core reports an effective clock at 88% of its clock, about 3650 MHz when
            // the clock is 4150.
            if (i == StretchCore && stretching) e = c * 0.88;
            double l = busy ? 99 + _random.NextDouble() : 2 + _random.NextDouble() * 10;
            return new CoreReading(i, c, e, busy ? 11 + _random.NextDouble() : 0.3, busy ? 1.24 : 1.05, l);
        }).ToList();

        var temps = new List<SensorReading>
        {
            new("Core (Tctl/Tdie)", Math.Round(tctl, 1)),
            new("CCD1 (Tdie)", Math.Round(tctl - 2.5 + _random.NextDouble(), 1))
        };
        temps.AddRange(Enumerable.Range(1, Cores).Select(i => new SensorReading($"Core #{i}",
            Math.Round(tctl - (busy ? (i % 4) * 1.5 : i * 0.3) - _random.NextDouble(), 1))));

        double power = busy ? 112 + _random.NextDouble() * 4 : 28 + _random.NextDouble() * 3;
        var snapshot = new CpuSnapshot(CpuName, temps[0].Value, temps, cores, load, busy ? 100 : 20,
            power, busy ? 1.24 : 1.05, cores.Average(c => c.ClockMhz), cores.Average(c => c.EffectiveClockMhz), null);

        var limits = new SmuLimits(power, 142, busy ? 78 : 20, 95, busy ? 115 : 35, 140, tctl, ThmLimit);
        return (snapshot, limits);
    }

    /// <summary>A simulated whea-logger row, once per cycle when it passes <see cref="ErrorAtSecond"/>.</summary>
    public WheaError? TakeError(DateTime now)
    {
        double phase = (now - _start).TotalSeconds % ThmLimit;
        // Fires only on the call where the phase crosses 55 seconds upward; the first call just
        // records a phase, and the wrap back to 0 never counts as a crossing.
        bool inject = _lastPhase is { } last && last < ErrorAtSecond && phase >= ErrorAtSecond;
        _lastPhase = phase;
        if (!inject) return null;
        const int apicId = 8;
        return new WheaError(now, 19, WheaParser.KindFor(19), apicId, ErrorCore,
            $"Component: Processor Core · Error Source: Corrected Machine Check · Error Type: Cache Hierarchy Error · Processor APIC ID: {apicId} (simulated)");
    }

    private double? _lastPhase;
}
