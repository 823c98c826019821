/*
 * Turns one saved or running TestRun into display strings and brushes for a history grid. Summary
 * figures come from the run's stored Summary, else the live summary passed to Update, else
 * RunSummary.Empty. Update swaps in new data and raises one change notification with an empty
 * property name, so bindings re-read every property.
 */
using System.Globalization;
using System.Windows.Media;
using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>
/// Wraps a saved TestRun for the history list, computing the fields the grid binds (duration,
/// errors, peaks, throttled time).
/// </summary>
public sealed class RunRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Used only while the run has no stored Summary.
    /// </summary>
    private RunSummary? _live;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public TestRun Run { get; private set; }

    public RunRow(TestRun run) => Run = run;

    public void Update(TestRun run, RunSummary? live = null)
    {
        Run = run;
        _live = live;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }

    private RunSummary S => Run.Summary ?? _live ?? RunSummary.Empty;

    public string Label => Run.Label;
    public string Notes => Run.Notes;
    public string StartText => Run.Start.ToString("g", CultureInfo.CurrentCulture);

    public string ResultText => Run.Result switch
    {
        RunResult.Passed => "Passed",
        RunResult.Failed => "Failed",
        RunResult.Crashed => "Crashed",
        null => "Running",
        _ => "Unfinished",
    };

    /// <summary>
    /// Failed, Crashed and any other non-null result share the red brush.
    /// </summary>
    public Brush ResultBrush => Run.Result switch
    {
        RunResult.Passed => FrozenBrush(47, 179, 107),
        RunResult.Unfinished => Brushes.Gray,
        null => Brushes.DeepSkyBlue,
        _ => FrozenBrush(229, 72, 77),
    };

    public string DurationText => FormatSpan(S.Duration);

    public string ErrorsText => S.WheaErrors == 0
        ? "0"
        : S.ErrorCores.Count > 0 ? $"{S.WheaErrors} (core {string.Join(", ", S.ErrorCores)})" : $"{S.WheaErrors}";

    public string PeakTempText => S.PeakTempC is double t ? $"{t:0.0} °C" : "–";
    public string PeakPowerText => S.PeakPowerW is double p ? $"{p:0.0} W" : "–";
    /// <summary>
    /// Falls back to the peak VID when no Vcore peak was recorded.
    /// </summary>
    public string PeakVcoreText => (S.PeakVcore ?? S.PeakVid) is double v ? $"{v:0.000} V" : "–";
    public string ClockText => S.AvgLoadedEffectiveClockMhz is double c ? $"{c:0} MHz" : "–";
    public string ThrottledText => S.Throttled > TimeSpan.Zero ? FormatSpan(S.Throttled) : "–";
    public string StretchText => S.Stretched > TimeSpan.Zero ? FormatSpan(S.Stretched) : "–";

    /// <summary>
    /// Freezing makes the brush unmodifiable and usable from any thread; a new brush is built on
    /// each property read.
    /// </summary>
    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// For example, 1h 5m 7s gives "1h 05m", 90 s gives "1m 30s" and 42.4 s gives "42 s"; negative
    /// spans print "0 s".
    /// </summary>
    internal static string FormatSpan(TimeSpan d)
    {
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours}h {d.Minutes:00}m";
        if (d.TotalMinutes >= 1) return $"{d.Minutes}m {d.Seconds:00}s";
        return $"{Math.Max(0, d.TotalSeconds):0} s";
    }
}
