/*
 * Reads the CPU through LibreHardwareMonitor and condenses its sensors into one CpuSnapshot per
 * call to Read. The constructor opens a Computer with only CPU monitoring enabled and keeps the
 * first CPU device it finds. Read refreshes that device and its sub-hardware, then sorts every
 * sensor by type and name into package-level values and per-core CoreBuilder entries keyed by the
 * "Core #n" number. Load samples are held back and merged per core by AssignLoads once all sensors
 * have been seen. Dispose closes the Computer, so Read should not be called after it.
 */
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Wraps LibreHardwareMonitorLib: opens the CPU hardware, refreshes sensors and returns
/// a CpuSnapshot.
/// </summary>
public sealed partial class CpuSensorReader : IDisposable
{
    /// <summary>
    /// Opened in the constructor and closed only by Dispose.
    /// </summary>
    private readonly Computer _computer;
    /// <summary>
    /// Null when no CPU device is found; Read then returns an empty snapshot.
    /// </summary>
    private readonly IHardware? _cpu;

    public CpuSensorReader()
    {
        _computer = new Computer { IsCpuEnabled = true };
        _computer.Open();
        // Only the first CPU is used, so on a machine with several CPU devices the rest are
        // ignored.
        _cpu = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
    }

    public bool HasCpu => _cpu is not null;
    public string CpuName => _cpu?.Name ?? "Unknown CPU";

    /// <summary>CPUID vendor/family/model/stepping of the first processor (null if unavailable).</summary>
    public CpuIdentity? Identity
    {
        get
        {
            try
            {
                // The CPUID data is a jagged array indexed first by socket and then by thread;
                // without at least one entry for the first socket there is nothing to identify.
                if (_cpu is not GenericCpu g || g.CpuId is not { Length: > 0 } sockets || sockets[0].Length == 0)
                    return null;
                // Vendor, family, model and stepping are taken from the first thread of the first
                // socket.
                var id = sockets[0][0];
                var vendor = id.Vendor switch
                {
                    Vendor.Intel => "Intel",
                    Vendor.AMD => "AMD",
                    _ => "Unknown",
                };
                return new CpuIdentity(vendor, id.Family, id.Model, id.Stepping);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Maps LibreHardwareMonitor's per-core load index (ApicId) to a 1-based core number.</summary>
    public IReadOnlyDictionary<int, int>? ApicToCore
    {
        get
        {
            try
            {
                if (_cpu is not GenericCpu g || g.CpuId is not { Length: > 0 } sockets)
                    return null;
                var map = new Dictionary<int, int>();
                // The value stored is the outer array index plus one, and a repeated ApicId keeps
                // the value from the last socket that has it.
                for (var p = 0; p < sockets.Length; p++)
                    foreach (var c in sockets[p])
                        map[(int)c.ApicId] = p + 1;
                return map;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Logical threads per physical core, derived from the CPUID thread counts.</summary>
    public int ThreadsPerCore
    {
        get
        {
            if (_cpu is not GenericCpu g || g.CpuId is not { Length: > 0 } sockets)
                return 2;
            // Counts the entries in the first socket's array, never less than 1; returns 2 when no
            // CPUID data is available.
            return Math.Max(1, sockets[0].Length);
        }
    }

    public CpuSnapshot Read()
    {
        // Every optional field is null and both lists are empty, so callers get a snapshot even
        // without a CPU.
        if (_cpu is null)
            return new CpuSnapshot(CpuName, null, [], [], null, null, null, null, null, null, null);

        // Sub-hardware is updated separately so its sensors, read on the next line, hold fresh
        // values too.
        _cpu.Update();
        foreach (var sub in _cpu.SubHardware)
            sub.Update();

        var sensors = _cpu.Sensors.Concat(_cpu.SubHardware.SelectMany(s => s.Sensors)).ToList();
        var temps = new List<SensorReading>();
        var cores = new SortedDictionary<int, CoreBuilder>();
        double? packageTemp = null, totalLoad = null, coreMaxLoad = null, packagePower = null, coreVoltage = null;
        double? avgClock = null, avgEffective = null;
        // Keyed by the sensor name with the " Distance to TjMAX" suffix removed, so that it equals
        // the name of the matching temperature reading.
        var distance = new Dictionary<string, double>();
        var loadSamples = new List<(int index, bool thread, double load)>();

        foreach (var sensor in sensors)
        {
            // A NaN reading is stored as null, which lets the later ??= fallbacks and averages
            // treat it as missing.
            double? value = sensor.Value is { } v && !float.IsNaN(v) ? v : null;
            var name = sensor.Name;

            switch (sensor.SensorType)
            {
                case SensorType.Temperature:
                    {
                        // Distance sensors are kept out of the temperature list and serve only to
                        // work out TjMAX.
                        if (name.Contains("Distance", StringComparison.OrdinalIgnoreCase))
                        {
                            // e.g. "Core #6 Distance to TjMAX" - headroom below the throttle point.
                            if (value is { } dist)
                                distance[name.Replace(" Distance to TjMAX", "", StringComparison.OrdinalIgnoreCase)] = dist;
                            break;
                        }
                        temps.Add(new SensorReading(name, value));
                        // The first package-style temperature wins, even if its value is null; the
                        // fallback after the loop then fills it in.
                        if (IsPackageTemp(name) && packageTemp is null)
                            packageTemp = value;
                        break;
                    }
                case SensorType.Load:
                    {
                        if (name == "CPU Total")
                            totalLoad = value;
                        else if (name == "CPU Core Max")
                            coreMaxLoad = value;
                        else if (CoreIndex(name) is { } lc && value is { } lv)
                            // Per-core and per-thread load are aggregated per core below.
                            loadSamples.Add((lc, name.Contains("Thread", StringComparison.OrdinalIgnoreCase), lv));
                        break;
                    }
                case SensorType.Power:
                    {
                        // Only the first package power reading is kept; later package sensors are
                        // ignored.
                        if (name.Contains("Package", StringComparison.OrdinalIgnoreCase))
                            packagePower ??= value;
                        else if (CoreIndex(name) is { } pNum)
                            Core(cores, pNum).Power = value;
                        break;
                    }
                case SensorType.Voltage:
                    {
                        // A per-core VID goes to its core, while the first "Core (...)" or "CPU
                        // Core" voltage becomes the overall core voltage.
                        if (name.EndsWith("VID", StringComparison.OrdinalIgnoreCase) && CoreIndex(name) is { } vNum)
                            Core(cores, vNum).Vid = value;
                        else if (name.StartsWith("Core (", StringComparison.OrdinalIgnoreCase) || name == "CPU Core")
                            coreVoltage ??= value;
                        break;
                    }
                case SensorType.Clock:
                    {
                        if (name == "Cores (Average)")
                            avgClock = value;
                        else if (name == "Cores (Average Effective)")
                            avgEffective = value;
                        else if (CoreIndex(name) is { } num)
                        {
                            if (name.Contains("Effective", StringComparison.OrdinalIgnoreCase))
                                Core(cores, num).Effective = value;
                            else
                                Core(cores, num).Clock = value;
                        }
                        break;
                    }
            }
        }

        // Loads are merged only now, because grouping depends on the final number of cores, and
        // cores exist only once a clock, power or VID sensor has created them.
        AssignLoads(cores, loadSamples);

        // Reconstructed below from the TjMAX distance sensor.
        double? tjMax = null;

        // Without a package temperature sensor, fall back to the hottest temperature reading.
        packageTemp ??= temps.Where(s => s.Value is not null)
            .Select(s => s.Value).Max();

        var coreList = cores.Select(kv => new CoreReading(
            kv.Key, kv.Value.Clock, kv.Value.Effective, kv.Value.Power, kv.Value.Vid, kv.Value.Load)).ToList();

        // Used only when the library gives no average sensor; zero and missing clocks are left out
        // of the mean.
        avgClock ??= Average(coreList.Select(c => c.ClockMhz));
        avgEffective ??= Average(coreList.Select(c => c.EffectiveClockMhz));

        // TjMAX = reported temperature + its distance to TjMAX, from the first sensor that has both.
        foreach (var t in temps)
            if (t.Value is { } reported && distance.TryGetValue(t.Name, out var distanceVal))
            { tjMax = Math.Round(reported + distanceVal); break; }

        return new CpuSnapshot(
            CpuName,
            packageTemp,
            temps,
            coreList,
            totalLoad,
            coreMaxLoad,
            packagePower,
            coreVoltage,
            avgClock,
            avgEffective,
            tjMax);
    }

    /// <summary>
    /// Load samples keyed by their "Core #n" index. When no sample is per-thread and the
    /// sample count is a whole multiple of the core count, consecutive indices are grouped
    /// per core; each core keeps its highest load (hottest thread = limiting core).
    /// </summary>
    internal static void AssignLoads(
        SortedDictionary<int, CoreBuilder> cores,
        List<(int index, bool thread, double load)> loads)
    {
        if (loads.Count == 0 || cores.Count == 0) return;

        var perThread = loads.Any(l => l.thread);
        // For example, 8 cores and 16 non-thread samples give a group size of 2. With 8 samples,
        // 12 samples or any per-thread sample the group size stays 1, so indices are used as they
        // are.
        var groupSize = !perThread && loads.Count > cores.Count && loads.Count % cores.Count == 0
            ? loads.Count / cores.Count
            : 1;

        foreach (var sample in loads)
        {
            // With a group size of 2, index 3 maps to (3-1)/2+1 = 2 and index 4 maps to 3/2+1 = 2,
            // so both samples belong to core 2.
            var core = groupSize == 1 ? sample.index : (sample.index - 1) / groupSize + 1;
            // Samples for a core that no other sensor created are dropped, never added.
            if (!cores.TryGetValue(core, out var b)) continue;
            b.Load = b.Load is { } current ? Math.Max(current, sample.load) : sample.load;
        }
    }

    /// <summary>
    /// These exact names are matched case-sensitively; any other temperature only counts through
    /// the hottest-reading fallback.
    /// </summary>
    private static bool IsPackageTemp(string name) =>
        name is "Core (Tctl/Tdie)" or "Core (Tdie)" or "Core (Tctl)" or "CPU Package";

    private static double? Average(IEnumerable<double?> values)
    {
        // Values that are null, zero or negative are excluded, so an empty or all-zero input
        // returns null instead of 0.
        var all = values.Where(v => v is { } x && x > 0).Select(v => v!.Value).ToList();
        return all.Count == 0 ? null : all.Average();
    }

    /// <summary>
    /// Matches "Core #6" or "CPU Core #6 Thread #1" but not "Core #6x", since the digits must be
    /// followed by whitespace or the end of the name.
    /// </summary>
    [GeneratedRegex(@"^(?:CPU )?Core #(\d+)(?:\s|$)")]
    private static partial Regex CoreRegex();

    private static int? CoreIndex(string name)
    {
        var m = CoreRegex().Match(name);
        // The digits can be long enough to overflow int, in which case int.Parse throws.
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    private static CoreBuilder Core(SortedDictionary<int, CoreBuilder> cores, int index)
    {
        // Creates the entry on first use, so a core appears in the snapshot as soon as any of its
        // clock, power or VID sensors is seen.
        if (!cores.TryGetValue(index, out var value))
            cores[index] = value = new CoreBuilder();
        return value;
    }

    public void Dispose() => _computer.Close();

    internal sealed class CoreBuilder
    {
        /// <summary>
        /// Each field stays null until the matching sensor for that core supplies it.
        /// </summary>
        public double? Clock, Effective, Power, Vid, Load;
    }
}
