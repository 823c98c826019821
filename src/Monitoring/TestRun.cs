namespace ThrottleScope.Monitoring;

/// <summary>
/// A single validation or overclock run and its outcome.
/// A run stays open (End == null) until it is closed with a result.
/// </summary>
/// <param name="Result">What the operator says the run amounted to - see <see cref="RunResult"/>.</param>
/// <param name="Summary">Closed-run aggregate computed from everything observed while the run was open.</param>
public sealed record TestRun(
    Guid Id,
    string Label,
    string Notes,
    DateTime Start,
    DateTime? End = null,
    RunResult? Result = null,
    RunSummary? Summary = null,
    string? RecordingPath = null)
{
    /// <summary>Still open - no end time yet.</summary>
    public bool IsOpen => End is null;
}

/// <summary>How a run ended. Recordings and test-runs.csv store it by name.</summary>
public enum RunResult { Passed, Failed, Crashed, Unfinished }

/// <summary>Aggregate of everything observed while a run was open.</summary>
/// <param name="ErrorCores">Logical cores any error was attributed to - silicon quality is per core.</param>
public sealed record RunSummary(
    TimeSpan Duration,
    double? PeakTempC,
    double? PeakPowerW,
    double? PeakVcore,
    double? PeakVid,
    double? AvgLoadPct,
    double? AvgLoadedEffectiveClockMhz,
    TimeSpan Throttled,
    TimeSpan Stretched,
    int WheaErrors,
    IReadOnlyList<int> ErrorCores)
{
    /// <summary>
    /// Peaks stay null when there was no reading, rather than zero.
    /// </summary>
    public static readonly RunSummary Empty = new(TimeSpan.Zero, null, null, null, null, null, null,
                                                  TimeSpan.Zero, TimeSpan.Zero, 0, []);
}

/// <summary>
/// Folds samples and WHEA errors into the aggregate for one run. Serves both a live run and a
/// replayed historical one.
/// </summary>
public sealed class TestRunTracker
{
    private readonly ClockStretchDetector _stretch = new();

    private double? _peakTemp, _peakPower, _peakVcore, _peakVid;
    private double _loadSum, _effSum;
    private int _loadCount, _effCount;
    private readonly HashSet<int> _errorCores = [];
    private int _errors;
    private TimeSpan _throttled, _stretched;
    private DateTime? _last;

    public TestRun Run { get; private set; }
    public int Errors => _errors;

    public TestRunTracker(TestRun run) => Run = run;

    public void Observe(Sample s, TimeSpan interval)
    {
        if (s.Time < Run.Start) return; // a sample captured before the run opened isn't part of it
        _last = s.Time;

        CpuSnapshot c = s.Cpu;
        _peakTemp  = Max(_peakTemp,  c.PackageTemp);
        // Without a package power reading, fall back to SMU PPT.
        _peakPower = Max(_peakPower, c.PackagePower ?? s.Smu?.Ppt);
        _peakVcore = Max(_peakVcore, c.CoreVoltage);
        // Zero or missing VIDs are ignored. With no valid VID, DefaultIfEmpty yields null and the
        // peak is unchanged.
        _peakVid   = Max(_peakVid,   c.Cores.Select(cc => cc.Vid)
                                           .Where(v => v is > 0).DefaultIfEmpty().Max());

        if (c.TotalLoad is { } load)
        {
            _loadSum += load;
            ++_loadCount;
        }

        // Only cores at 90% load or more with a clock reading count. Each sample contributes its
        // own mean with equal weight. For example, a sample with busy cores at 4000 and 4200 gives
        // 4100, a sample with one busy core at 3000 gives 3000, and the result is 3550.
        var busy = c.Cores.Where(cc => cc is { LoadPct: >= 90, EffectiveClockMhz: > 0 }).ToList();
        if (busy.Count != 0)
        {
            _effSum += busy.Average(cc => cc.EffectiveClockMhz!.Value);
            ++_effCount;
        }

        // Time is added by the nominal interval, not the real gap. Ten throttled samples at 500 ms
        // count as 5 s.
        if (s.Throttle.Reasons != ThrottleReason.None) _throttled += interval;
        if (_stretch.Observe(c).Count != 0)           _stretched += interval;
    }

    public void AddError(WheaError e)
    {
        // Each call counts once, including repeats of the same error. An error without a core is
        // counted but not attributed to any core.
        if (e.Time < Run.Start) return;

        ++_errors;
        if (e.Core is { } core) _errorCores.Add(core);
    }

    /// <summary>
    /// Duration runs to the given time, not to the last sample.
    /// </summary>
    public RunSummary Summary(DateTime now) => new(
        now - Run.Start, _peakTemp, _peakPower, _peakVcore, _peakVid,
        _loadCount > 0 ? _loadSum / _loadCount : null,
        _effCount > 0 ? _effSum / _effCount : null,
        _throttled, _stretched, _errors, _errorCores.Order().ToList());

    /// <summary>
    /// A suggested outcome for closing the run: failed if any WHEA error was recorded, otherwise passed.
    /// </summary>
    public RunResult SuggestedResult => _errors > 0 ? RunResult.Failed : RunResult.Passed;

    /// <summary>Closes the run and stamps it with its computed summary.</summary>
    public TestRun Finish(DateTime end, RunResult result)
    {
        TestRun closed = Run with { End = end, Result = result, Summary = Summary(end) };
        Run = closed;
        return closed;
    }

    /// <summary>
    /// Rebuilds the aggregate for an already-finished run from recorded telemetry and WHEA errors.
    /// </summary>
    public static TestRun Replay(
        TestRun run,
        IReadOnlyList<Sample> samples,
        IEnumerable<WheaError> errors,
        TimeSpan interval,
        DateTime end,
        RunResult result)
    {
        var tracker = new TestRunTracker(run);
        // Samples are kept within [Start, end]. Errors are only capped at end here, because
        // AddError drops those before Start.
        foreach (Sample s in samples.Where(s => s.Time >= run.Start && s.Time <= end))
            tracker.Observe(s, interval);

        foreach (WheaError e in errors.Where(e => e.Time <= end))
            tracker.AddError(e);

        return tracker.Finish(end, result);
    }

    /// <summary>
    /// A null side means no reading, so it never lowers or zeroes a peak.
    /// </summary>
    private static double? Max(double? a, double? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
}
