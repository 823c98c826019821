/*
 * Writes samples to a CSV file in wide layout. A first pass over every sample collects the
 * temperature sensor names and core indexes that appear anywhere, and these fix the extra header
 * columns. Each sample then becomes one row whose cells follow that same column order, with
 * missing readings left as empty cells. Numbers use the invariant culture, so the decimal point is
 * always a dot and never clashes with the comma delimiter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ThrottleScope.Monitoring;

/// <summary>Exports the session as CSV, wide format: one row per tick, one column per value.</summary>
public static class CsvExporter
{
    public static void Write(string path, IReadOnlyList<Sample> samples)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Null and NaN both become an empty cell; with the default format 3.14159 becomes "3.142"
        // and 2.0 becomes "2".
        string? F(double? v, string format = "0.###") => v is not { } d || double.IsNaN(d) ? "" : d.ToString(format, invariant);

        // Column sets are discovered from the data — machines don't all expose the same rails or cores.
        var tempNames = samples.SelectMany(s => s.Cpu.Temperatures.Select(t => t.Name)).Distinct().ToList();
        // Core columns are sorted by index, while temperature columns keep the order in which
        // names first appear.
        var coreIndexes = samples.SelectMany(s => s.Cpu.Cores.Select(c => c.Index)).Distinct().Order().ToList();

        var header = new List<string>
        {
            "time", "cpu_temp_c", "thermal_limit_c", "package_power_w", "vcore_v",
            "avg_clock_mhz", "avg_effective_clock_mhz", "load_pct", "busiest_thread_load_pct",
            "ppt_w", "ppt_limit_w", "tdc_a", "tdc_limit_a", "edc_a", "edc_limit_a", "thm_c", "thm_limit_c",
            "windows_perf_limit_pct", "throttle_reasons", "throttle_detail", "est_perf_loss_pct", "loss_reference_clock_mhz"
        };
        // Sensor names are quoted because they may contain commas or quotes; the fixed and
        // per-core column names are not.
        header.AddRange(tempNames.Select(n => Csv("temp " + n)));
        foreach (var c in coreIndexes)
            header.AddRange(new[] { $"core{c}_clock_mhz", $"core{c}_effective_mhz", $"core{c}_power_w", $"core{c}_vid_v" });

        // Overwrites any existing file and writes a UTF-8 byte order mark first.
        using var w = new StreamWriter(path, false, new UTF8Encoding(true));
        w.WriteLine(string.Join(",", header));

        foreach (var s in samples)
        {
            var cpu = s.Cpu;
            var row = new List<string?>
            {
                s.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", invariant), F(cpu.PackageTemp), F(s.ThermalLimitC, "0.###"),
                F(cpu.PackagePower), F(cpu.CoreVoltage), F(cpu.AverageClock, "0"), F(cpu.AverageEffectiveClock, "0"),
                F(cpu.TotalLoad, "0.#"), F(cpu.MaxThreadLoad, "0.#"),
                F(s.Smu?.Ppt), F(s.Smu?.PptLimit), F(s.Smu?.Tdc), F(s.Smu?.TdcLimit),
                F(s.Smu?.Edc), F(s.Smu?.EdcLimit), F(s.Smu?.Thm), F(s.Smu?.ThmLimit),
                F(s.Os.PerformanceLimitPct, "0.#"),
                Csv(ThrottleReasons.Describe(s.Throttle.Reasons)), Csv(s.Throttle.Detail),
                F(s.Performance?.LossPct, "0.#"), F(s.Performance?.ReferenceClockMhz, "0")
            };

            // If a sample repeats a sensor name, only its first reading is exported; a name absent
            // from this sample maps to null and gives an empty cell.
            var temps = cpu.Temperatures.GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First().Value);
            row.AddRange(tempNames.Select(n => F(temps.GetValueOrDefault(n))));

            // A core index missing from this sample still yields its four cells, all empty, so
            // later columns stay aligned.
            var cores = cpu.Cores.ToDictionary(c => c.Index);
            foreach (var c in coreIndexes)
            {
                var core = cores.GetValueOrDefault(c);
                row.AddRange(new[] { F(core?.ClockMhz, "0"), F(core?.EffectiveClockMhz, "0"), F(core?.PowerW), F(core?.Vid, "0.0000") });
            }

            w.WriteLine(string.Join(",", row));
        }
    }

    /// <summary>
    /// Wraps a value in double quotes and doubles any quote inside, so a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}

/// <summary>One named temperature sensor reading.</summary>
public sealed record SensorReading(string Name, double? Value);

/// <summary>Per-core clocks, power, voltage and load.</summary>
public sealed record CoreReading(int Index, double? ClockMhz, double? EffectiveClockMhz, double? PowerW, double? Vid, double? LoadPct = null);
