using System.Diagnostics;
using ThrottleScope.Monitoring;

namespace ThrottleScope.Sensors;

/// <summary>
/// The Windows performance counters behind <see cref="OsCounters"/>. A counter that doesn't exist
/// on this machine reads as null; Available is false when none of them could be opened.
/// </summary>
public sealed class WindowsCounters : IDisposable
{
    private readonly PerformanceCounter? _perfLimit, _processorPerf;
    private readonly PerformanceCounter[] _passive, _zoneReasons;

    public WindowsCounters()
    {
        _perfLimit = Open("Processor Information", "% Performance Limit", "_Total");
        _processorPerf = Open("Processor Information", "% Processor Performance", "_Total");
        // One instance per ACPI thermal zone.
        string[] zones;
        try { zones = new PerformanceCounterCategory("Thermal Zone Information").GetInstanceNames(); }
        catch { zones = []; }
        _passive = zones.Select(z => Open("Thermal Zone Information", "% Passive Limit", z)).OfType<PerformanceCounter>().ToArray();
        _zoneReasons = zones.Select(z => Open("Thermal Zone Information", "Throttle Reasons", z)).OfType<PerformanceCounter>().ToArray();
    }

    public bool Available => _perfLimit is not null || _processorPerf is not null || _passive.Length > 0 || _zoneReasons.Length > 0;

    /// <summary>The most limiting zone wins: the lowest passive limit, the highest throttle code.</summary>
    public OsCounters Read() => new(
        Next(_perfLimit), Next(_processorPerf),
        _passive.Select(Next).Min(), _zoneReasons.Select(Next).Max());

    private static PerformanceCounter? Open(string category, string counter, string instance)
    {
        try
        {
            var c = new PerformanceCounter(category, counter, instance, readOnly: true);
            // The first value primes the counter and throws when the counter doesn't exist.
            c.NextValue();
            return c;
        }
        catch { return null; }
    }

    private static double? Next(PerformanceCounter? counter)
    {
        try { return counter?.NextValue(); }
        catch { return null; }
    }

    public void Dispose()
    {
        foreach (var c in new[] { _perfLimit, _processorPerf }.Concat(_passive).Concat(_zoneReasons))
            c?.Dispose();
    }
}
