/*
 * Groups consecutive throttled samples into ThrottleEvent objects. A sample with any reason opens
 * an event or extends the open one, and ClearSamplesToEnd clean samples in a row close it.
 * ThrottleEvent accumulates peaks, the minimum clock, loss averages and merged labels per sample,
 * and raises a blanket PropertyChanged so bound views refresh. Finish closes the event, adds its
 * duration to TotalThrottled and appends a CSV row. It must be called when monitoring stops, or
 * the open event is never written. At most one event is open at a time.
 */
using System.Globalization;
using System.IO;

namespace ThrottleScope.Monitoring;

/// <summary>One contiguous run of throttling — derived, never hardware-authoritative.</summary>
public sealed class ThrottleEvent : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Labels are kept in first-seen order without duplicates.
    /// </summary>
    private readonly List<string> _labels = new();

    public DateTime Start { get; init; }
    public DateTime End { get; private set; }
    public TimeSpan Duration => End - Start;
    public string StartText => Start.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
    public string DateText => Start.ToString("d", CultureInfo.CurrentCulture);
    public string DurationText => (Ongoing ? FormatDuration(Duration) + " (ongoing)" : FormatDuration(Duration));
    public bool Ongoing { get; private set; } = true;
    public ThrottleReason Reasons { get; private set; }
    public string ReasonText => ThrottleReasons.Describe(Reasons);
    public string HowText => string.Join(", ", _labels);
    public double? PeakTemp { get; private set; }
    public double? PeakPower { get; private set; }
    public double? MinEffectiveClock { get; private set; }
    public string PeakTempText => PeakTemp is { } t ? $"{t:0.0} °C" : "–";
    public string PeakPowerText => PeakPower is { } p ? $"{p:0.0} W" : "–";
    public string MinClockText => MinEffectiveClock is { } c ? $"{c:0} MHz" : "–";

    /// <summary>Average performance loss over the event.</summary>
    public string LossText => AvgLossPct is { } v
        ? $"≈{v:0}% (peak {PeakLossPct:0}%){(_lossApproximate ? " rough" : "")}"
        : "–";
    /// <summary>
    /// The mean covers only samples that carried a performance estimate, not every sample, and is
    /// null when there were none.
    /// </summary>
    public double? AvgLossPct => _lossCount == 0 ? null : _lossSum / _lossCount;
    public double? PeakLossPct { get; private set; }
    /// <summary>The reference clock of the loss estimate.</summary>
    public double? ReferenceClock { get; private set; }
    /// <summary>The throttle detail of the hottest sample.</summary>
    public string WorstDetail { get; private set; } = "";

    /// <summary>
    /// Running sums for AvgLossPct and the "rough" flag. _lossCount also decides the quality column
    /// in ToCsv.
    /// </summary>
    private double _lossSum;
    private int _lossCount;
    private bool _lossApproximate;

    /// <summary>One sample inside the event (ongoing).</summary>
    internal void Add(Sample s, TimeSpan interval)
    {
        Samples++;
        End = s.Time;
        // The tracker sets Start to the sample time minus one interval, so the first sample spans
        // exactly one interval. With a 1 s interval and a sample at 10:00:05, Start is 10:00:04,
        // End is 10:00:05 and Duration is 1 s. Later samples only move End to their own time.
        if (Samples == 1) End = Start + interval;     // first detection covers one sample
        Reasons |= s.Throttle.Reasons;
        foreach (var l in s.Throttle.Labels) if (!_labels.Contains(l)) _labels.Add(l);
        PeakTemp = Max(PeakTemp, s.Cpu.PackageTemp);
        // Falls back to the SMU PPT reading when package power is unavailable.
        PeakPower = Max(PeakPower, s.Cpu.PackagePower ?? s.Smu?.Ppt);
        // Non-positive clocks are ignored, so a missing reading cannot pull the minimum to zero.
        if (s.Cpu.AverageEffectiveClock is { } clk && clk > 0)
            MinEffectiveClock = MinEffectiveClock is { } m ? Math.Min(m, clk) : clk;
        if (s.Performance is { } perf)
        {
            _lossSum += perf.LossPct;
            _lossCount++;
            _lossApproximate |= perf.Approximate;
            PeakLossPct = Max(PeakLossPct, perf.LossPct);
            // Holds the most recent sample's reference clock, not a peak.
            ReferenceClock = perf.ReferenceClockMhz;
        }
        // PeakTemp already includes this sample, so the detail is taken on a new or tied peak,
        // where the later sample wins. A sample without a temperature always overwrites it.
        if (s.Cpu.PackageTemp == null || s.Cpu.PackageTemp >= PeakTemp) WorstDetail = s.Throttle.Detail;
        Changed();
    }

    private static double? Max(double? a, double? b) => a == null ? b : b == null ? a : Math.Max(a.Value, b.Value);

    public int Samples { get; private set; }

    /// <summary>
    /// Only marks the event finished; End stays at the last throttled sample.
    /// </summary>
    internal void Close()
    {
        Ongoing = false;
        Changed();
    }

    /// <summary>
    /// For example, 3725 s gives "1h 02m 05s", 75 s gives "1m 15s" and 4.5 s gives "4.5 s".
    /// Negative spans show as 0 s.
    /// </summary>
    private static string FormatDuration(TimeSpan d) => d.TotalHours >= 1
        ? $"{(int)d.TotalHours}h {d.Minutes:00}m {d.Seconds:00}s"
        : d.TotalMinutes >= 1 ? $"{d.Minutes}m {d.Seconds:00}s" : $"{Math.Max(d.TotalSeconds, 0):0.#} s";

    /// <summary>
    /// Column order must match ThrottleEventTracker.CsvHeader. The quality column is empty when no
    /// sample had a loss estimate.
    /// </summary>
    internal string ToCsv() =>
        string.Join(",", new[]
        {
            Start.ToString("s", CultureInfo.InvariantCulture),
            End.ToString("s", CultureInfo.InvariantCulture),
            Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture),
            Csv(ReasonText),
            Csv(HowText),
            PeakTemp?.ToString("0.0", CultureInfo.InvariantCulture) ?? "",
            PeakPower?.ToString("0.0", CultureInfo.InvariantCulture) ?? "",
            MinEffectiveClock?.ToString("0", CultureInfo.InvariantCulture) ?? "",
            AvgLossPct?.ToString("0.0", CultureInfo.InvariantCulture) ?? "",
            PeakLossPct?.ToString("0.0", CultureInfo.InvariantCulture) ?? "",
            ReferenceClock?.ToString("0", CultureInfo.InvariantCulture) ?? "",
            _lossCount == 0 ? "" : _lossApproximate ? "rough" : "matched-load",
            Csv(WorstDetail),
        });

    /// <summary>
    /// Wraps the value in quotes and doubles any embedded quotes.
    /// </summary>
    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The name is ignored. An empty property name tells bindings that every property may have
    /// changed.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
}

/// <summary>
/// The Throttling panel's event ENGINE: opens an event when reasons appear,
/// updates it while they persist, closes it after ClearSamplesToEnd clean
/// samples. Finished events are persisted as CSV in the data folder.
/// </summary>
public sealed class ThrottleEventTracker
{
    /// <summary>
    /// One clean sample followed by a throttled one resets the count, so the event continues.
    /// </summary>
    public const int ClearSamplesToEnd = 2;     // clean samples that end an event

    public const string CsvHeader =
        "start,end,duration_s,reasons,how,peak_temp_c,peak_power_w,min_effective_clock_mhz,avg_perf_loss_pct,peak_perf_loss_pct,reference_clock_mhz,loss_estimate_quality,detail";

    private readonly string _logPath;
    private readonly bool _writeLog;
    /// <summary>
    /// _clean counts consecutive clean samples while an event is open.
    /// </summary>
    private ThrottleEvent? _current;
    private int _clean;

    /// <summary>
    /// With writeLog false, events are tracked in memory only.
    /// </summary>
    public ThrottleEventTracker(string? logPath = null, bool writeLog = true)
    {
        _logPath = logPath ?? LogPath;
        _writeLog = writeLog;
    }

    public static string LogPath =>
        System.IO.Path.Combine(AppSettings.DataFolder, "throttle-events.csv");

    public int Count { get; private set; }
    public TimeSpan TotalThrottled { get; private set; }

    /// <summary>Feed one sample. Returns the event that STARTED this sample, if any.</summary>
    public ThrottleEvent? Process(Sample s, TimeSpan interval)
    {
        if (s.Throttle.Reasons != ThrottleReason.None)
        {
            _clean = 0;
            if (_current == null)
            {
                // Start is back-dated one interval because the sample describes the period before
                // it. Count counts opened events.
                _current = new ThrottleEvent { Start = s.Time - interval };
                Count++;
                _current.Add(s, interval);
                // Only the opening sample returns the event, so callers react once per event.
                return _current;
            }
            _current.Add(s, interval);
            return null;
        }

        // Clean samples count only while an event is open. End is not moved by them, so the
        // trailing clean samples add nothing to the duration.
        if (_current != null && ++_clean >= ClearSamplesToEnd)
            Finish();
        return null;
    }

    /// <summary>Close the open event (monitoring stopped) and persist it.</summary>
    public void Finish()
    {
        // Does nothing when no event is open.
        if (_current == null) return;
        _current.Close();
        // Only closed events are summed here; CurrentDuration covers the open one.
        TotalThrottled += _current.Duration;
        if (_writeLog) Append(_current);
        _current = null;
        _clean = 0;
    }

    /// <summary>Duration of the open event, or zero.</summary>
    public TimeSpan CurrentDuration => _current?.Duration ?? TimeSpan.Zero;

    private void Append(ThrottleEvent e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            // A file whose first line differs from the current header is renamed aside to
            // <name>.<yyyyMMdd-HHmmss>.old.csv, so rows with different column layouts never share
            // a file.
            if (File.Exists(_logPath) && File.ReadLines(_logPath).FirstOrDefault() != CsvHeader)
                File.Move(_logPath, Path.ChangeExtension(_logPath, $".{DateTime.Now:yyyyMMdd-HHmmss}.old.csv"));
            // The header is written only when the file is new, including after the rename above.
            bool write = !File.Exists(_logPath);
            using var w = new StreamWriter(_logPath, append: true);
            if (write) w.WriteLine(CsvHeader);
            w.WriteLine(e.ToCsv());
        }
        catch { /* telemetry logging must never throw */ }
    }
}
