/*
 * Drives the application's one window in two modes: live monitoring, where a MonitorService raises
 * status, sample and hardware-error events that are queued onto the UI thread, and a viewer, where
 * a loaded Recording is replayed through the same ingestion path. Each sample goes through Ingest,
 * which feeds the throttle-event tracker, per-key history series, throttle-reason lanes, stability
 * lanes and the loss curve. ShowSample then fills the readouts and tables, and RefreshPlots
 * redraws three graphs that share one x range. The per-metric selection decides which history
 * series become scatters, and _builtKeys records what was built so the scatters are rebuilt only
 * when that list changes. Live mode trims every rolling buffer to the last hour, while the viewer
 * keeps everything and adds a sample cursor. Test runs, WHEA errors and a crash report about the
 * previous session sit on top of this flow.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using System.Text.Json;
using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>Which per-core value the graph plots.</summary>
public enum GraphMetric { Temperature, Clock, EffectiveClock, Power, Voltage }

public partial class MainWindow : Window
{
    // Each GraphMetric keeps its own plotted-row list, so switching never
    // mixes units.
    private readonly Dictionary<GraphMetric, List<Row>> _selection =
        Enum.GetValues<GraphMetric>().ToDictionary(m => m, _ => new List<Row>());
    /// <summary>
    /// Metrics whose plotted list has already been given a default or changed by a click; once a
    /// metric is here, EnsureDefaultSelection leaves its list alone, even if the user has emptied
    /// it.
    /// </summary>
    private readonly HashSet<GraphMetric> _selectionInitialized = new();
    /// <summary>
    /// Scatter plottables now on TempPlot, one per plotted row that has a history key;
    /// RebuildScatters removes every one of them before adding new ones, so no line from an earlier
    /// selection lingers.
    /// </summary>
    private readonly List<ScottPlot.Plottables.Scatter> _scatters = new();
    /// <summary>
    /// RebuildIfSeriesChanged compares this list, in order, with the keys of the current selection,
    /// and rebuilds only when the two differ.
    /// </summary>
    private List<string> _builtKeys = new();  // series keys the scatters were built for
    /// <summary>
    /// History series keyed by sensor name for temperatures, or by CoreKey such as "Clock:3" for
    /// per-core values; every metric's series is appended on each sample, whether or not it is
    /// plotted, so switching metric shows past data at once.
    /// </summary>
    private readonly Dictionary<string, Series> _history = new();

    /// <summary>The metric whose rows are currently displayed and plotted.</summary>
    private GraphMetric _metric;

    /// <summary>The rows plotted for the current metric.</summary>
    private List<Row> Plotted => _selection[_metric];

    /// <summary>
    /// Parallel OA-date x and value y lists; AppendHistory adds to both together and trims both by
    /// the same count, so index i in one always pairs with index i in the other, which
    /// UpdateMainGraphAxes relies on when it zips them.
    /// </summary>
    private sealed record Series(List<double> Xs, List<double> Ys);

    /// <summary>
    /// Order matters: MetricBox's selected index is used directly as an index into this array, and
    /// the Unit string becomes the main graph's left axis label.
    /// </summary>
    private static readonly (GraphMetric Metric, string Label, string Unit)[] Metrics =
    {
        (GraphMetric.Temperature, "Temperature", "°C"),
        (GraphMetric.Clock, "Clock", "MHz"),
        (GraphMetric.EffectiveClock, "Effective clock", "MHz"),
        (GraphMetric.Power, "Core power", "W"),
        (GraphMetric.Voltage, "Core voltage (VID)", "V"),
    };

    /// <summary>
    /// Palette for sensor lines, chosen by the row's position in _tempRows modulo six, so a seventh
    /// sensor reuses the first sensor's colour.
    /// </summary>
    private static readonly ScottPlot.Color[] SensorColors =
    {
        ScottPlot.Color.FromHex("#F2F4F8"), ScottPlot.Color.FromHex("#3DD68C"), ScottPlot.Color.FromHex("#A3E635"),
        ScottPlot.Color.FromHex("#FB923C"), ScottPlot.Color.FromHex("#22D3EE"), ScottPlot.Color.FromHex("#FACC15"),
    };

    /// <summary>
    /// Palette for core lines, chosen by (core index - 1) modulo 16, so cores 1 and 17 share a
    /// colour; a core index of 0 is clamped and also takes the first entry.
    /// </summary>
    private static readonly ScottPlot.Color[] CoreColors =
    {
        ScottPlot.Color.FromHex("#4FA3FF"), ScottPlot.Color.FromHex("#F2B544"), ScottPlot.Color.FromHex("#FF7AC6"),
        ScottPlot.Color.FromHex("#FF6B81"), ScottPlot.Color.FromHex("#B98CFF"), ScottPlot.Color.FromHex("#5ED3F3"),
        ScottPlot.Color.FromHex("#FF9F43"), ScottPlot.Color.FromHex("#E879F9"), ScottPlot.Color.FromHex("#9BE15D"),
        ScottPlot.Color.FromHex("#F78FB3"), ScottPlot.Color.FromHex("#7F8CFF"), ScottPlot.Color.FromHex("#FFD166"),
        ScottPlot.Color.FromHex("#2EC4B6"), ScottPlot.Color.FromHex("#D4A373"), ScottPlot.Color.FromHex("#C77DFF"),
        ScottPlot.Color.FromHex("#8D99AE"),
    };

    #region Stability data

    /// <summary>
    /// Bound to TempGrid in InitializeCommon; UpdateTables adds a row the first time a sensor name
    /// appears and updates it in place afterwards.
    /// </summary>
    private readonly ObservableCollection<TempRow> _tempRows = new();
    /// <summary>
    /// Bound to CoreGrid; rows are keyed by core index and created on the first sample that has any
    /// reading for that core.
    /// </summary>
    private readonly ObservableCollection<CoreRow> _coreRows = new();

    /// <summary>
    /// The errors table mixes errors of this session or recording with errors logged before it;
    /// only the first kind is counted in _errors.
    /// </summary>
    private readonly ObservableCollection<ErrorRow> _errorRows = new();
    private readonly ObservableCollection<RunRow> _runRows = new();
    /// <summary>
    /// Errors of this session or recording; each is drawn as a diamond in the error lane and
    /// counted in the pill and the tab header.
    /// </summary>
    private readonly List<WheaError> _errors = new();
    /// <summary>
    /// Errors logged before this session; they appear in the table and the pill's tooltip but are
    /// never plotted or counted as this session's errors.
    /// </summary>
    private readonly List<WheaError> _earlierErrors = new();
    /// <summary>
    /// Observe returns the cores it judges stretched for a sample; that result feeds both the
    /// stretch lane and _stretchAt.
    /// </summary>
    private readonly ClockStretchDetector _stretchDetector = new();

    /// <summary>Clock-stretch episodes for the timeline, as OA-date ranges.</summary>
    private readonly List<(double Start, double End)> _stretchLane = new();
    /// <summary>Which cores were stretched at each sample time (for the tooltip).</summary>
    private readonly Dictionary<DateTime, int[]> _stretchAt = new();
    /// <summary>
    /// Set on the first OnStatus call, so later status changes do not add the earlier errors to the
    /// table a second time.
    /// </summary>
    private bool _earlierLoaded;
    /// <summary>
    /// Whether the previous sample had any stretched cores; lets IngestStability extend the last
    /// episode instead of opening a new block.
    /// </summary>
    private bool _stretchingBefore;
    /// <summary>
    /// Tracker of the run in progress; a non-null value is what blocks StartRun_Click from starting
    /// a second run. It is set together with _activeRunRow and cleared together with it in
    /// EndActiveRun.
    /// </summary>
    private TestRunTracker? _activeRun;
    /// <summary>
    /// The table row shown for the active run, refreshed on each sample by ShowStability.
    /// </summary>
    private RunRow? _activeRunRow;
    /// <summary>
    /// Set by CheckForCrashAsync once a previous-session crash has been reported.
    /// </summary>
    private CrashReport? _crash;
    /// <summary>
    /// The crashed session's recording, opened in a viewer by OpenCrashRecording_Click.
    /// </summary>
    private Recording? _crashRecording;
    /// <summary>
    /// Cores stretched at the sample being shown; ShowSample sets this before UpdateTables so each
    /// core row can mark itself.
    /// </summary>
    private IReadOnlyCollection<int> _stretchedNow = Array.Empty<int>();

    /// <summary>Minimum pixel spacing between elapsed-time ticks.</summary>
    private const double PixelsPerTick = 90d;
    /// <summary>
    /// Each plot's own bottom tick generator, saved the first time ApplyTimeAxis sees that plot, so
    /// switching back from elapsed time can restore it.
    /// </summary>
    private readonly Dictionary<ScottPlot.WPF.WpfPlot, ScottPlot.ITickGenerator> _clockTicks = new();
    /// <summary>
    /// True when the bottom axes are labelled with time since TimeOrigin rather than clock time;
    /// persisted as ElapsedTimeAxis.
    /// </summary>
    private bool _elapsedAxis;
    /// <summary>Sample times as OA-date doubles, for hit testing.</summary>
    private double[] _sampleXs = Array.Empty<double>();

    #endregion
    /// <summary>
    /// Loaded once at construction; handlers write to and Save this same instance, and the settings
    /// dialog edits it in place.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Y position of the clock-stretch lane; the three lane constants must match the order of
    /// StabilityLanes, whose index i becomes the tick at y = i.
    /// </summary>
    private const int StretchLane = 0;
    /// <summary>
    /// Y position of the error diamonds.
    /// </summary>
    private const int ErrorLane = 1;
    /// <summary>
    /// Y position of the test-run blocks.
    /// </summary>
    private const int RunLane = 2;
    /// <summary>
    /// A left-button press and release on a plot count as a click that moves the cursor only when
    /// the pointer moved at most this far; a longer move is treated as a drag and ignored.
    /// </summary>
    private const double ClickTolerancePx = 4d;
    /// <summary>
    /// Live retention: history points, lane blocks, loss values and stretch data older than this
    /// many minutes before the newest sample are dropped; the viewer keeps everything.
    /// </summary>
    private const int HistoryMinutes = 60;
    /// <summary>
    /// Fixed left padding shared by all three plots so their data areas line up horizontally;
    /// ApplyTimeAxis subtracts both paddings to estimate the data width.
    /// </summary>
    private const float GraphPadLeft = 118f;
    private const float GraphPadRight = 58f;
    /// <summary>
    /// Lane labels; the index of each label is the y value of its lane.
    /// </summary>
    private static readonly string[] StabilityLanes = ["Clock stretch", "WHEA errors", "Test runs"];
    /// <summary>
    /// Items of TimeAxisBox; index 1 selects elapsed time.
    /// </summary>
    private static readonly string[] TimeAxisModes = ["Clock time", "Elapsed"];
    /// <summary>
    /// Candidate tick spacings in seconds, ascending from one second to one day; ApplyTimeAxis
    /// takes the first one that fits.
    /// </summary>
    private static readonly double[] ElapsedSteps =
        [1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400];
    private static readonly ScottPlot.Color ErrorColor = ScottPlot.Color.FromHex("#FF4D57");
    private static readonly ScottPlot.Color StretchColor = ScottPlot.Color.FromHex("#E0A030");
    /// <summary>
    /// Throttle events, newest first; live mode keeps at most 500, the viewer keeps all.
    /// </summary>
    private readonly ObservableCollection<ThrottleEvent> _events = new();
    /// <summary>
    /// One list of (start, end) OA-date blocks per throttle reason; AppendThrottle opens or extends
    /// them and RefreshPlots draws them anew each time.
    /// </summary>
    private readonly Dictionary<ThrottleReason, List<(double Start, double End)>> _lanes =
        ThrottleReasons.All.ToDictionary(r => r, _ => new List<(double Start, double End)>());

    // Live time windows and viewer zoom levels, in minutes.
    private static readonly int[] Windows = { 2, 5, 10, 30, 60 };
    /// <summary>
    /// Viewer zoom choices, listed after a "Whole recording" entry, so WindowBox index i above 0
    /// maps to ZoomMinutes[i - 1].
    /// </summary>
    private static readonly int[] ZoomMinutes = { 2, 5, 10, 30, 60 };
    /// <summary>
    /// Non-null only in a viewer window; IsViewer is derived from it.
    /// </summary>
    private readonly Recording? _recording;
    /// <summary>
    /// Present only in live mode; viewer-only and live-only paths test it for null.
    /// </summary>
    private readonly MonitorService? _monitor;
    private readonly TrayIcon? _tray;
    /// <summary>
    /// Assigned in each constructor before InitializeCommon, since a readonly field can only be set
    /// during construction.
    /// </summary>
    private readonly ThrottleEventTracker _tracker;
    private bool IsViewer => _recording is not null;
    /// <summary>
    /// Empty in live mode, so viewer helpers such as SetCursor return early there.
    /// </summary>
    private IReadOnlyList<Sample> Samples => _recording?.Samples ?? Array.Empty<Sample>();
    /// <summary>
    /// Dashed line at the thermal limit; UpdateMainGraphAxes moves it and ApplyMetric shows it only
    /// for Temperature.
    /// </summary>
    private ScottPlot.Plottables.HorizontalLine? _limitLine;
    /// <summary>
    /// Viewer cursor's index into Samples; stays -1 until SetCursor first runs, and live mode never
    /// moves it.
    /// </summary>
    private int _cursor = -1;
    /// <summary>
    /// The viewer's cursor line on TempPlot; its presence is how RefreshPlots knows to draw cursor
    /// lines on the other two plots.
    /// </summary>
    private ScottPlot.Plottables.VerticalLine? _tempCursor;
    /// <summary>
    /// Reasons of the previous sample, which AppendThrottle uses to tell a continuing reason from
    /// one that has just started.
    /// </summary>
    private ThrottleReason _previousReasons;
    private MonitorStatus? _status;
    /// <summary>
    /// Latest sample shown: the newest live sample, or the viewer's cursor sample; most handlers
    /// redraw using its time and thermal limit.
    /// </summary>
    private Sample? _lastSample;
    /// <summary>
    /// Time of the last throttle balloon, for the once-a-minute limit in NotifyIfHidden.
    /// </summary>
    private DateTime _lastBalloon = DateTime.MinValue;
    /// <summary>
    /// Set before a deliberate close, so OnClosing runs the full shutdown instead of hiding to the
    /// tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Highest single-core clock seen; UpdateHighestClock only ever raises it.
    /// </summary>
    private double? _highestClock;
    /// <summary>
    /// Used both as the spec label and as the _specValues key, so the two must stay identical.
    /// </summary>
    private const string HighestClockField = "Highest clock seen";
    /// <summary>
    /// The value TextBlock of each spec label, rebuilt by BuildSpecs, letting UpdateHighestClock
    /// change one value without rebuilding the grid.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _specValues = new();
    /// <summary>
    /// Sample times of the estimated-loss curve, paired by index with _lossYs and trimmed with it.
    /// </summary>
    private readonly List<double> _lossXs = new();
    /// <summary>
    /// Estimated performance loss per sample in percent, 0 when there is no estimate, so the curve
    /// stays aligned with _lossXs.
    /// </summary>
    private readonly List<double> _lossYs = new();
    private static readonly ScottPlot.Color LossColor = ScottPlot.Color.FromHex("#F2F4F8");
    private static readonly ScottPlot.Color CursorColor = ScottPlot.Color.FromHex("#FFFFFF");

    // Colours of the throttle-reason lanes.
    private static readonly Dictionary<ThrottleReason, ScottPlot.Color> LaneColors = new()
    {
        [ThrottleReason.Thermal] = ScottPlot.Color.FromHex("#E5484D"),
        [ThrottleReason.Power] = ScottPlot.Color.FromHex("#E0A030"),
        [ThrottleReason.Current] = ScottPlot.Color.FromHex("#B57BFF"),
        [ThrottleReason.Prochot] = ScottPlot.Color.FromHex("#FF6EB4"),
        [ThrottleReason.Firmware] = ScottPlot.Color.FromHex("#4FA3FF"),
        [ThrottleReason.AcpiPassive] = ScottPlot.Color.FromHex("#2FB3A6"),
    };

    /// <summary>
    /// Live-mode constructor; InitializeCommon runs before the monitor starts, so every control and
    /// plot exists when the first status or sample handler runs.
    /// </summary>
    public MainWindow(bool demo = false)
    {
        _tracker = new ThrottleEventTracker(null, true);
        InitializeCommon();
        _tray = new TrayIcon();
        _tray.OpenRequested += ShowFromTray;
        _tray.ExitRequested += ExitApp;

        // The monitor gets the shared settings object, so values changed later in the settings
        // dialog are visible to it.
        _monitor = new MonitorService(_settings, demo);
        if (demo) Title = "ThrottleScope — demo (simulated data)";
        // Each monitor event is queued onto the window's dispatcher with BeginInvoke, so the
        // handlers run on the UI thread and in the order they were queued.
        _monitor.StatusChanged += s => Dispatcher.BeginInvoke(() => OnStatus(s));
        _monitor.SampleReady += s => Dispatcher.BeginInvoke(() => OnSample(s));
        _monitor.ErrorLogged += e => Dispatcher.BeginInvoke(() => OnHardwareError(e));
        // Started only after all three events are subscribed, so no early status or sample is
        // missed.
        _monitor.Start();

        // A clean shutdown ends any test run in progress, so a normal exit can
        // never leave a run stuck "in progress". A crash or power loss can - the
        // crash check handles that on the next launch.
        Application.Current.SessionEnding += (_, _) =>
        {
            // Marking the exit first keeps a later Close from being turned into hide-to-tray.
            _exiting = true;
            EndActiveRun(RunResult.Unfinished);
            _monitor.Dispose();
        };

        // Demo sessions skip the crash check; the async call is not awaited and finishes on its
        // own.
        if (!demo) CheckForCrashAsync(_monitor.SessionStart);

        // The retention setting is copied into a local before Task.Run, so the background pruning
        // reads a fixed value rather than the shared settings object.
        var logDays = _settings.LogRetentionDays;
        Task.Run(() => LogPruner.PruneLogs(logDays, DateTime.Now));

        // Deferred to Loaded so the hide or minimize applies to a window that has actually been
        // shown.
        if (_settings.StartMinimized) Loaded += (_, _) => StartMinimized();
    }

    /// <summary>
    /// Start-minimized hides the window only when there is somewhere it can
    /// reopen from: the tray, or restoring from the taskbar. Otherwise the app
    /// would start with no visible trace of itself.
    /// </summary>
    private void StartMinimized()
    {
        if (_settings.MinimizeToTray || _settings.CloseToTray)
            Hide();
        else
            WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Setting _exiting makes OnClosing run the full shutdown even when CloseToTray is on.
    /// </summary>
    private void ExitApp()
    {
        _exiting = true;
        Close();
    }

    // --- Session viewer -----------------------------------------------------

    public MainWindow(Recording recording, bool jumpToEnd = false)
    {
        // Assigned before InitializeCommon so IsViewer is already true there: SetUpStability skips
        // the run log and SetUpModeUi switches the UI to the viewer.
        _recording = recording;
        _tracker = new ThrottleEventTracker(null, false);
        InitializeCommon();
        LoadRecording(recording);
        if (jumpToEnd && recording.Samples.Count > 0)
        {
            // In the viewer list, index 0 is "Whole recording" and index 2 is the second
            // ZoomMinutes entry; the selection change zooms around the first sample, then
            // SetCursor moves to the last sample and KeepInView recentres on it.
            WindowBox.SelectedIndex = 2;  // zoom to 5 minutes
            SetCursor(recording.Samples.Count - 1);
        }
    }

    /// <summary>
    /// Order matters: InitializeComponent creates the named controls, the grids are bound, the
    /// plots are styled, and only then do the metric picker, time axis and mode UI read or replace
    /// what those steps set up.
    /// </summary>
    private void InitializeCommon()
    {
        InitializeComponent();
        TempGrid.ItemsSource = _tempRows;
        CoreGrid.ItemsSource = _coreRows;
        EventGrid.ItemsSource = _events;

        // Live window choices; SetUpModeUi replaces this list in the viewer.
        WindowBox.ItemsSource = Windows.Select(w => $"{w} min").ToList();
        // A saved value not in Windows gives IndexOf -1, which Math.Max turns into 0; for example
        // a saved 15 selects the 2-minute window.
        WindowBox.SelectedIndex = Math.Max(0, Array.IndexOf(Windows, _settings.WindowMinutes));
        Topmost = _settings.AlwaysOnTop;
        SpecsExpander.IsExpanded = _settings.SpecsExpanded;
        // Placeholder specs until the first status arrives with real ones.
        BuildSpecs(CpuSpecs.Unknown("Detecting…"));

        SetUpTempPlot();
        SetUpThrottlePlot();
        SetUpStability();
        InitMetricPicker();
        InitTimeAxis();

        // Linked both ways on x only, so any x change on one graph follows on the other while each
        // keeps its own y range.
        TempPlot.Plot.Axes.Link(ThrottlePlot, true, false);
        ThrottlePlot.Plot.Axes.Link(TempPlot, true, false);
        SetUpModeUi();
    }

    #region Live mode

    /// <summary>
    /// Stores the status and rebuilds the spec grid in both modes; the data-source list, the
    /// warning banner and its buttons are live-only.
    /// </summary>
    private void OnStatus(MonitorStatus s)
    {
        _status = s;
        CpuNameText.Text = s.CpuName;
        BuildSpecs(s.Specs);

        if (IsViewer) return;
        // Runs once thanks to _earlierLoaded, on the first status, when the monitor's earlier
        // errors are available.
        LoadEarlierErrors();
        UpdateErrorPill();

        var found = new List<string>();
        if (s.SensorsAvailable) found.Add("Sensors: LibreHardwareMonitor");
        if (s.SmuAvailable) found.Add("Limits: AMD SMU (PPT/TDC/EDC/THM)");
        if (s.IntelMsrAvailable) found.Add("Limits: Intel limit-reason MSRs");
        if (s.OsCountersAvailable) found.Add("Windows performance counters");
        SourcesText.Text = found.Count > 0 ? string.Join("  ·  ", found) : "No data sources available";

        string? warning = null;
        // The first matching condition wins, so at most one warning shows: not elevated, then
        // driver missing, then a reported error, then no readable limit registers.
        if (!s.IsAdmin)
            warning = "Not running as administrator, so CPU temperatures, clocks and power limits can't be read. Only the Windows performance counters are used for throttle detection.";
        else if (!s.DriverInstalled)
            warning = "The PawnIO driver is not installed. ThrottleScope reads CPU sensors through it (like LibreHardwareMonitor). Install it (winget install namazso.PawnIO), then restart ThrottleScope.";
        else if (s.Error is not null)
            warning = s.Error;
        else if (!s.SmuAvailable && !s.IntelMsrAvailable)
            warning = "This CPU's limit registers couldn't be read; thermal throttling is detected from temperature versus the thermal limit. If you think this is an error, relaunch the application.";

        Banner.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        BannerText.Text = warning ?? "";
        // The two buttons are decided on their own, independent of which warning text is shown.
        ElevateButton.Visibility = s.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
        InstallDriverButton.Visibility = s.DriverInstalled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Handles one live sample; Ingest must come first because ShowSample reads the stretch data
    /// and tracker totals that ingestion updates.
    /// </summary>
    private void OnSample(Sample s)
    {
        _lastSample = s;
        // Lane block widths use the configured interval, not the measured gap between samples.
        var interval = TimeSpan.FromMilliseconds(_settings.IntervalMs);
        var start = Ingest(s, interval);
        // A balloon is considered only when Ingest returned an event, and NotifyIfHidden applies
        // its own visibility and rate limits.
        if (start is not null) NotifyIfHidden(s);

        ShowSample(s);
        RefreshPlots(s.Time.ToOADate(), s.ThermalLimitC);
        var throttling = s.Throttle.Reasons != ThrottleReason.None;
        // The tray tooltip reuses TempValue's text, so this has to run after ShowSample has set
        // it.
        _tray?.Update(s.Cpu.PackageTemp, throttling,
            s.Cpu.Name + "\n" + TempValue.Text + (throttling ? "\nThrottling: " + ThrottleReasons.Describe(s.Throttle.Reasons) : ""));
    }

    /// <summary>
    /// Adds a sample's measurements to the event tracker and the in-memory
    /// history. Used both for live samples and for replaying a recording.
    /// </summary>
    private ThrottleEvent? Ingest(Sample s, TimeSpan interval)
    {
        // Shared by live samples and recording replay, so both build the same events, history,
        // lanes and loss curve.
        UpdateHighestClock(s.Cpu);
        // A non-null result is inserted at the top of the events list and counted in the tab
        // header.
        var evt = _tracker.Process(s, interval);
        if (evt is not null)
        {
            _events.Insert(0, evt);
            // The viewer keeps every event; live mode drops the oldest, which is the last item,
            // once there are more than 500.
            if (!IsViewer && _events.Count > 500) _events.RemoveAt(_events.Count - 1);
            UpdateTabHeaders();
        }

        // One x value is shared by the history, lanes, stability data and loss curve, so all of
        // them line up at the same sample time.
        var x = s.Time.ToOADate();
        AppendHistory(x, s.Cpu);
        AppendThrottle(x, s.Throttle.Reasons, interval);
        IngestStability(s, interval);

        _lossXs.Add(x);
        _lossYs.Add(s.Performance?.LossPct ?? 0);
        return evt;
    }

    private void ShowSample(Sample s)
    {
        var cpu = s.Cpu;
        var throttling = s.Throttle.Reasons != ThrottleReason.None;

        // Looked up by exact sample time; a sample with no stretched cores has no entry and gets
        // an empty array.
        _stretchedNow = _stretchAt.TryGetValue(s.Time, out var stretched) ? stretched : Array.Empty<int>();
        UpdateTables(cpu);

        TempValue.Text = cpu.PackageTemp is { } temp ? $"{temp:0.0} °C" : "–";
        var packageRow = _tempRows.FirstOrDefault(r => cpu.PackageTemp is not null && r.Now == cpu.PackageTemp);
        TempMinMax.Text = packageRow is not null ? $"{packageRow.Min:0.0} – {packageRow.MaxText}" : "";
        LimitValue.Text = $"{s.ThermalLimitC:0} °C";
        // Source label precedence: manual override, then the SMU limit, then the CPU-reported
        // TjMax, then a per-CPU default.
        LimitSource.Text = _settings.ThermalLimitOverrideC is not null ? "manual override"
            : s.Smu is not null ? "SMU THM limit"
            : cpu.IntelTjMax is not null ? "TjMax from CPU" : "default for CPU";
        // Package power falls back to the SMU's PPT reading when the sensor has no value.
        PowerValue.Text = cpu.PackagePower is { } power ? $"{power:0.0} W"
            : s.Smu is { } smu ? $"{smu.Ppt:0.0} W" : "–";
        VoltageValue.Text = cpu.CoreVoltage is { } vcore ? $"Vcore {vcore:0.000} V" : "";
        // Prefers the average effective clock and falls back to the average reported clock.
        ClockValue.Text = cpu.AverageEffectiveClock is { } eff ? $"{eff:0} MHz"
            : cpu.AverageClock is { } rated ? $"{rated:0} MHz" : "–";
        ClockSub.Text = s.Os.ProcessorPerformancePct is { } pct ? $"{pct:0}% of base" : "";
        LoadValue.Text = cpu.TotalLoad is { } load ? $"{load:0} %" : "–";
        LoadSub.Text = cpu.MaxThreadLoad is { } busiest ? $"busiest thread {busiest:0} %" : "";

        UpdateLimiters(s.Smu, s.Throttle.Reasons);

        ThrottlePill.Background = (Brush)FindResource(throttling ? "Bad" : "Ok");
        var loss = s.Performance is { } p ? $" · ≈{p.LossPct:0}% slower" : "";
        ThrottleText.Text = throttling
            ? "Throttling: " + ThrottleReasons.Describe(s.Throttle.Reasons) + loss
            : "Not throttling";
        // The tooltip exists only while throttling, and says when no unthrottled samples are
        // available to compare against.
        ThrottlePill.ToolTip = !throttling ? null :
            s.Performance is { } perf
                ? $"{s.Throttle.Detail}\nBusy cores at {perf.ActiveClockMhz:0} MHz vs {perf.ReferenceClockMhz:0} MHz unthrottled at similar load" +
                  (perf.Approximate ? "\n(rough: no unthrottled samples at this load yet)" : "")
                : $"{s.Throttle.Detail}\nPerformance loss: not enough unthrottled samples yet to compare";

        // The total includes the ongoing event's duration so far, so it grows while throttling
        // continues.
        var throttledTime = _tracker.TotalThrottled + _tracker.CurrentDuration;
        var where = IsViewer ? "in this recording" : "this session";
        // With one event and 125 s throttled this reads "1 event this session · 2m 05s throttled".
        SessionText.Text = _tracker.Count == 0
            ? $"No throttling {where}"
            : $"{_tracker.Count} event{(_tracker.Count == 1 ? "" : "s")} {where} · {FormatSpan(throttledTime)} throttled";
        ShowStability(s);
    }

    /// <summary>
    /// Rebuilds the whole spec grid on every status; a value that is null shows as an en dash, and
    /// the tooltip falls back to the value so trimmed text can still be read in full.
    /// </summary>
    private void BuildSpecs(CpuSpecs spec)
    {
        // Cores and threads read like "8 / 16", or just the thread count when cores are unknown;
        // the highest clock comes from _highestClock so it survives rebuilds; the cache entry is
        // null only when both levels are unknown, otherwise each side falls back to an en dash.
        var items = new (string Label, string? Value, string? Tip)[]
        {
            ("Model", spec.Name, null),
            ("Codename", spec.Codename, null),
            ("Process", spec.Process, null),
            ("Socket", spec.Socket, null),
            ("Cores / threads", spec.Cores is { } c ? $"{c} / {spec.Threads}" : spec.Threads?.ToString(), null),
            ("Base clock", Mhz(spec.BaseClockMhz), "As reported by Windows"),
            (HighestClockField, _highestClock is { } hc ? $"{hc:0} MHz" : null,
                "Highest single-core clock seen this session"),
            ("L2 / L3 cache", spec.L2CacheKb is null && spec.L3CacheKb is null ? null
                : (CacheKb(spec.L2CacheKb) ?? "–") + " / " + (CacheKb(spec.L3CacheKb) ?? "–"),
                "Total for the whole processor"),
            ("TDP", spec.TdpW is { } tdp ? $"{tdp:0} W" : null, spec.TdpSource),
            ("CPUID", spec.CpuIdText, null),
            ("Firmware", spec.Firmware, null),
            ("Instructions", spec.Instructions, spec.Instructions),
        };

        SpecsGrid.Children.Clear();
        // Cleared together with the grid's children, so no entry points at a TextBlock that has
        // been removed.
        _specValues.Clear();
        foreach (var (label, value, tip) in items)
        {
            var valueText = new TextBlock
            {
                Text = value ?? "–",
                FontWeight = FontWeights.SemiBold,
                ToolTip = tip ?? value,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0),
            };

            var cell = new StackPanel { Margin = new Thickness(4, 3, 12, 3) };
            cell.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), Style = (Style)FindResource("Muted") });
            cell.Children.Add(valueText);
            SpecsGrid.Children.Add(cell);
            _specValues[label] = valueText;
        }
    }

    internal static string? Mhz(int? v) => v is { } mhz ? $"{mhz:0} MHz" : null;

    /// <summary>
    /// For example 512 gives "512 KB", 1536 gives "1.5 MB" and 32768 gives "32 MB".
    /// </summary>
    internal static string? CacheKb(int? kb) =>
        kb is not { } size ? null : size < 1024 ? $"{size} KB" : $"{size / 1024d:0.#} MB";

    private void UpdateHighestClock(CpuSnapshot cpu)
    {
        // Uses each core's effective clock, falling back to its reported clock, and drops nulls
        // and non-positive values; Max over an empty nullable sequence yields null.
        var clock = cpu.Cores.Select(c => c.EffectiveClockMhz ?? c.ClockMhz)
            .Where(v => v is > 0).Max();
        // Only a strictly higher clock updates the value, so the spec cell never goes down.
        if (clock is not { } mhz || (_highestClock is { } current && mhz <= current)) return;
        _highestClock = mhz;
        if (_specValues.TryGetValue(HighestClockField, out var cell)) cell.Text = $"{mhz:0} MHz";
    }

    private void Specs_Toggled(object sender, RoutedEventArgs e)
    {
        // The expander state is saved as soon as it changes.
        _settings.SpecsExpanded = SpecsExpander.IsExpanded;
        _settings.Save();
    }

    private void UpdateLimiters(SmuLimits? smu, ThrottleReason reasons)
    {
        // The whole limiter panel is hidden without SMU data, and the bars are left untouched.
        LimiterPanel.Visibility = smu is null ? Visibility.Collapsed : Visibility.Visible;
        if (smu is null) return;

        SetBar(PptText, PptBar, smu.Ppt, smu.PptLimit, "W", "0.0");
        SetBar(TdcText, TdcBar, smu.Tdc, smu.TdcLimit, "A", "0.0");
        SetBar(EdcText, EdcBar, smu.Edc, smu.EdcLimit, "A", "0.0");
        SetBar(ThmText, ThmBar, smu.Thm, smu.ThmLimit, "°C", "0.0");
    }

    /// <summary>
    /// Percent of limit, or 0 when the limit is 0. For example, 88 of 120 W gives 73%, the text
    /// "88.0 / 120 W  (73%)" and the accent colour; 110 of 120 gives 92%, which is Warn, or Bad
    /// when LimitThresholdPercent is 92 or less. The bar is clamped to 0–100 while the text shows
    /// the unclamped value.
    /// </summary>
    private void SetBar(TextBlock text, ProgressBar bar, double value, double limit, string unit, string fmt)
    {
        var pct = limit > 0 ? value / limit * 100 : 0;
        text.Text = $"{value.ToString(fmt)} / {limit:0} {unit}  ({pct:0}%)";
        bar.Value = Math.Clamp(pct, 0, 100);
        bar.Foreground = (Brush)FindResource(pct >= _settings.LimitThresholdPercent ? "Bad"
            : pct >= 85 ? "Warn" : "Accent");
    }

    private void UpdateTables(CpuSnapshot cpu)
    {
        foreach (var t in cpu.Temperatures)
        {
            // When per-core data exists, sensors named like "Core #3" or "CPU Core #3" are left
            // out of the sensor table; the core rows take their temperatures through
            // CoreTemperatureMap instead.
            if (cpu.Cores.Count > 0 && IsPerCoreSensor(t.Name)) continue;
            var row = _tempRows.FirstOrDefault(r => r.Name == t.Name);
            if (row is null) _tempRows.Add(row = new TempRow(t.Name));
            row.Update(t.Value);
        }

        foreach (var c in cpu.Cores)
        {
            // A core with no clock, effective clock, power or VID gets no row.
            if (c is { ClockMhz: null, EffectiveClockMhz: null, PowerW: null, Vid: null })
                continue;
            var row = _coreRows.FirstOrDefault(r => r.Index == c.Index);
            if (row is null) _coreRows.Add(row = new CoreRow(c.Index));
            // When no sensor maps to this core the source is null and the row gets no temperature.
            var source = CoreTemperatureMap.For(c.Index, cpu.Cores.Count, cpu.Temperatures);
            var temp = source is null ? null : cpu.Temperatures.FirstOrDefault(t => t.Name == source.SensorName)?.Value;
            row.Update(c, source, temp, _stretchedNow.Contains(c.Index));
        }

        // Runs on every sample; once a metric is initialized both calls return quickly unless the
        // plotted keys changed.
        EnsureDefaultSelection();
        RebuildIfSeriesChanged();
    }

    /// <summary>
    /// Matches "Core #5" and "CPU Core #5" but not a name with a suffix such as "Core #5 (Tctl)".
    /// </summary>
    private static bool IsPerCoreSensor(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name, "^(CPU )?Core #\\d+$");

    /// <summary>Selects a default trend once per metric switch - not on every sample.</summary>
    private void EnsureDefaultSelection()
    {
        // A metric already initialized, or already changed by a click, keeps its list as it is.
        if (_selectionInitialized.Contains(_metric)) return;
        var plotted = Plotted;
        if (_metric == GraphMetric.Temperature)
        {
            // Returns without marking the metric, so the next sample tries again once rows exist.
            if (_tempRows.Count == 0) return;
            // The first sensor row, then either a second sensor or the first core.
            plotted.Add(_tempRows[0]);
            // A second sensor, or the first core when there is only one sensor.
            Row? second = _tempRows.Count > 1 ? _tempRows[1] : _coreRows.FirstOrDefault();
            if (second is not null) plotted.Add(second);
        }
        else
        {
            if (_coreRows.Count == 0) return;
            // Non-temperature metrics start with the first two cores.
            plotted.AddRange(_coreRows.Take(2));
        }
        _selectionInitialized.Add(_metric);
        ApplyMetric();
    }

    /// <summary>Shows a balloon for a new throttle event while the window is hidden, at most once a minute.</summary>
    private void NotifyIfHidden(Sample s)
    {
        // Only when notifications are on and the window is hidden or minimized.
        if (!_settings.NotifyThrottling || (IsVisible && WindowState != WindowState.Minimized)) return;
        // Rate limit: after a balloon at 12:00:10, a new event at 12:00:50 gets none, while one at
        // 12:01:15 does.
        if (DateTime.Now - _lastBalloon < TimeSpan.FromMinutes(1)) return;
        _lastBalloon = DateTime.Now;
        _tray?.ShowBalloon("CPU throttling: " + ThrottleReasons.Describe(s.Throttle.Reasons), s.Throttle.Detail);
    }

    #endregion

    #region Graphs

    /// <summary>
    /// Creates an empty series the first time a key is asked for, so callers always get a series
    /// back.
    /// </summary>
    private Series History(string key)
    {
        if (!_history.TryGetValue(key, out var series))
            _history[key] = series = new Series(new List<double>(), new List<double>());
        return series;
    }

    /// <summary>
    /// For example Clock and core 3 give "Clock:3".
    /// </summary>
    private static string CoreKey(GraphMetric metric, int core) => $"{metric}:{core}";

    private void AppendHistory(double x, CpuSnapshot cpu)
    {
        // Skips null and NaN values, and non-positive ones unless allowZero is set; only power
        // allows zero, so a core reporting 0 W is plotted while 0 MHz is not.
        void Add(string key, double? value, bool allowZero = false)
        {
            if (value is not { } v || double.IsNaN(v) || (!allowZero && v <= 0)) return;
            var series = History(key);
            series.Xs.Add(x);
            series.Ys.Add(v);
        }

        foreach (var t in cpu.Temperatures) Add(t.Name, t.Value);
        foreach (var c in cpu.Cores)
        {
            Add(CoreKey(GraphMetric.Clock, c.Index), c.ClockMhz);
            Add(CoreKey(GraphMetric.EffectiveClock, c.Index), c.EffectiveClockMhz);
            Add(CoreKey(GraphMetric.Power, c.Index), c.PowerW, allowZero: true);
            Add(CoreKey(GraphMetric.Voltage, c.Index), c.Vid);
        }

        if (IsViewer) return;
        // Cutoff in OA days. With x at 12:30 and points at 11:29:58, 11:29:59 and 11:30:00,
        // FindIndex returns 2 and the two older points go from both lists; an index of 0 means
        // there is nothing to trim.
        var cutoff = x - TimeSpan.FromMinutes(HistoryMinutes).TotalDays;
        foreach (var h in _history.Values)
        {
            var i = h.Xs.FindIndex(px => px >= cutoff);
            if (i > 0)
            {
                h.Xs.RemoveRange(0, i);
                h.Ys.RemoveRange(0, i);
            }
        }
    }

    /// <summary>The history key a row plots under a metric; null when the row has no such series.</summary>
    private static string? KeyFor(Row row, GraphMetric metric)
    {
        // Temperature rows of either kind plot under their sensor name; under any other metric
        // only core rows have a key, and sensor rows get null so they are skipped.
        if (metric == GraphMetric.Temperature) return row.SensorName;
        return row is CoreRow core ? CoreKey(metric, core.Index) : null;
    }

    /// <summary>
    /// Core rows take their colour from the core index and sensor rows from their position in
    /// _tempRows, so a row keeps its colour across metrics.
    /// </summary>
    private ScottPlot.Color ColorFor(Row row) => row is CoreRow core
        ? CoreColors[Math.Max(0, core.Index - 1) % CoreColors.Length]
        : SensorColors[Math.Max(0, _tempRows.IndexOf((TempRow)row)) % SensorColors.Length];

    /// <summary>
    /// Core labels shrink to "C3" once more than four rows are plotted, which keeps the legend
    /// compact.
    /// </summary>
    private string LabelFor(Row row)
    {
        if (row is not CoreRow core) return row.PlotLabel;
        if (Plotted.Count > 4) return $"C{core.Index}";
        return _metric == GraphMetric.Temperature ? core.PlotLabel : core.Name;
    }

    private void InitMetricPicker()
    {
        MetricBox.ItemsSource = Metrics.Select(m => m.Label).ToList();
        // A saved name that does not parse leaves _metric at its default, the first enum member,
        // Temperature.
        if (Enum.TryParse<GraphMetric>(_settings.GraphMetric, out var saved)) _metric = saved;
        MetricBox.SelectedIndex = Array.FindIndex(Metrics, m => m.Metric == _metric);
        // Sets the axis label, limit line and hint before any sample arrives.
        ApplyMetric();
    }

    private void Metric_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 while the list is being reset, and such a change is ignored.
        if (MetricBox.SelectedIndex < 0) return;
        _metric = Metrics[MetricBox.SelectedIndex].Metric;
        _settings.GraphMetric = _metric.ToString();
        _settings.Save();
        // A metric visited for the first time gets its default rows, then the scatters are rebuilt
        // and the axes refit to the new units using the last sample.
        EnsureDefaultSelection();
        ApplyMetric();
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    private void ApplyMetric()
    {
        TempPlot.Plot.Axes.Left.Label.Text = Metrics.First(m => m.Metric == _metric).Unit;
        // The limit line is shown only for Temperature.
        if (_limitLine is not null) _limitLine.IsVisible = _metric == GraphMetric.Temperature;
        GraphHint.Text = _metric == GraphMetric.Temperature
            ? "Click sensors or cores to add or remove them"
            : "Click cores to add or remove them";
        RebuildScatters();
    }

    private void AllCores_Click(object sender, RoutedEventArgs e)
    {
        // Adds only the cores that are missing, so rows already plotted keep their order and
        // colours.
        foreach (var core in _coreRows)
            if (!Plotted.Contains(core)) Plotted.Add(core);
        ApplyMetric();
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    private void NoCores_Click(object sender, RoutedEventArgs e)
    {
        // _selectionInitialized is not cleared, so no default reappears on the next sample.
        Plotted.Clear();
        ApplyMetric();
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    /// <summary>Clicking a sensor or core row toggles it in the graph.</summary>
    private void PlotRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled keeps it from going on to the grid's own row selection.
        if (sender is not DataGridRow { DataContext: Row row }) return;
        e.Handled = true;
        // Under a non-temperature metric a sensor row has no series, so clicking it does nothing.
        if (_metric != GraphMetric.Temperature && row is not CoreRow) return;
        // Remove returns false when the row was not plotted, and then the row is added, so each
        // click toggles it.
        if (!Plotted.Remove(row)) Plotted.Add(row);
        // Marks the metric initialized, so a user's choice, even an empty one, is never replaced
        // by the default.
        _selectionInitialized.Add(_metric);
        ApplyMetric();
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    private void RebuildIfSeriesChanged()
    {
        // SequenceEqual is order-sensitive, so a reordered selection also counts as a change; rows
        // without a series contribute null keys to the comparison.
        if (!Plotted.Select(r => KeyFor(r, _metric)).SequenceEqual(_builtKeys)) ApplyMetric();
    }

    private void RebuildScatters()
    {
        // The scatters are removed one by one, so other plottables such as the limit line and the
        // cursor stay on the plot.
        foreach (var scatter in _scatters) TempPlot.Plot.Remove(scatter);
        _scatters.Clear();

        // Every row, plotted or not, is updated, so rows taken out of the selection lose their
        // swatch.
        foreach (var row in _tempRows.Cast<Row>().Concat(_coreRows))
        {
            var plotted = Plotted.Contains(row);
            row.SetPlot(plotted ? 0 : null, plotted ? Frozen(ColorFor(row)) : null);
        }

        foreach (var row in Plotted)
        {
            var key = KeyFor(row, _metric);
            if (key is null) continue;
            var series = History(key);
            // One scatter per row with a key; a row whose series has no points yet gets an empty
            // series from History and draws nothing until data arrives.
            var scatter = TempPlot.Plot.Add.Scatter(series.Xs, series.Ys);
            scatter.MarkerSize = 0;
            // Thinner lines once more than four rows are plotted.
            scatter.LineWidth = Plotted.Count > 4 ? 1.5f : 2f;
            scatter.Color = ColorFor(row);
            _scatters.Add(scatter);
        }

        // The keys are recorded only after the build, for RebuildIfSeriesChanged's next
        // comparison.
        _builtKeys = Plotted.Select(r => KeyFor(r, _metric)).ToList()!;
        BuildLegend();
        TempPlot.Refresh();
    }

    /// <summary>
    /// One legend entry per plotted row in selection order, using the same colour and label as the
    /// line; the dashed thermal-limit entry is added only for Temperature.
    /// </summary>
    private void BuildLegend()
    {
        LegendPanel.Children.Clear();
        foreach (var row in Plotted)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 14, 2) };
            item.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 16,
                Height = 3,
                Fill = Frozen(ColorFor(row)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            item.Children.Add(new TextBlock { Text = LabelFor(row), FontSize = 12 });
            LegendPanel.Children.Add(item);
        }

        if (_metric == GraphMetric.Temperature)
        {
            var limit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 14, 2) };
            limit.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = 1.5, X2 = 16, Y2 = 1.5,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 2, 1.5 },
                Stroke = (Brush)FindResource("Bad"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            limit.Children.Add(new TextBlock { Text = "Thermal limit", FontSize = 12 });
            LegendPanel.Children.Add(limit);
        }
    }

    private static SolidColorBrush Frozen(ScottPlot.Color c)
    {
        // Only R, G and B are copied, so the brush is opaque whatever the colour's alpha; freezing
        // makes it unmodifiable so the same brush can be shared by several elements.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>Moves the thermal-limit line and fits the graph's axes to the visible data.</summary>
    private void UpdateMainGraphAxes(double now, double window, double thermalLimit, bool live)
    {
        // Live mode pins the x range to the last window ending at now; the viewer keeps whatever
        // range the zoom and cursor code set.
        if (_limitLine is not null) _limitLine.Y = thermalLimit;
        double left, right;
        if (live)
        {
            TempPlot.Plot.Axes.SetLimitsX(now - window, now);
            left = now - window;
            right = now;
        }
        else
        {
            var viewX = TempPlot.Plot.Axes.GetLimits();
            left = viewX.Left;
            right = viewX.Right;
        }

        // Autoscale Y to the data actually visible. Hide series are omitted.
        var ys = Plotted
            .Select(r => KeyFor(r, _metric))
            .Where(key => key is not null && _history.ContainsKey(key))
            .Select(key => _history[key!])
            .SelectMany(series => series.Xs.Select((px, i) => (X: px, Y: series.Ys[i])))
            .Where(p => p.X >= left && p.X <= right)
            .Select(p => p.Y)
            .ToList();
        // Only the points of plotted series inside [left, right] count; with none, lo and hi are
        // null and each metric falls back to its own defaults.
        var lo = ys.Count > 0 ? ys.Min() : (double?)null;
        var hi = ys.Count > 0 ? ys.Max() : (double?)null;

        // Temperature: lo 42, hi 78 and limit 95 give 35 to 100, since the top always clears the
        // limit line. Clock: 3400 to 5100 MHz gives 3000 to 5500. Power: hi 20 W gives 0 to 25,
        // never below 5. Voltage: 0.95 to 1.32 V gives 0.90 to 1.40, on 0.05 V steps.
        var (ymin, ymax) = _metric switch
        {
            GraphMetric.Temperature => ( // tight, headroom for the limit line
                Math.Floor(((lo ?? 30) - 5) / 5) * 5,
                Math.Ceiling((Math.Max(hi ?? 60, thermalLimit) + 3) / 5) * 5),
            GraphMetric.Clock or GraphMetric.EffectiveClock => (
                Math.Max(0, Math.Floor(((lo ?? 0) - 200) / 500) * 500),
                Math.Ceiling(((hi ?? 5000) + 200) / 500) * 500),
            GraphMetric.Power => (
                0,
                Math.Max(5, Math.Ceiling((hi ?? 10) * 1.15 / 5) * 5)),
            _ => ( // VID volts
                Math.Floor(((lo ?? 0.8) - 0.05) * 20) / 20,
                Math.Ceiling(((hi ?? 1.5) + 0.05) * 20) / 20),
        };
        // Keeps a usable range if rounding ever makes the two limits meet or cross.
        if (ymax <= ymin) ymax = ymin + 1;
        TempPlot.Plot.Axes.SetLimitsY(ymin, ymax);
    }

    /// <summary>
    /// Redraws the three graphs at x: the main graph's range (the live window, or the viewer's own
    /// range), the throttle lanes with the estimated loss, the stability lanes, and the viewer's
    /// cursor in each graph.
    /// </summary>
    private void RefreshPlots(double x, double thermalLimit)
    {
        // In the viewer the window is 0 and is not used, since the axes keep the viewer's own
        // range; a 10-minute live window is 10/1440, about 0.00694 days.
        var window = IsViewer ? 0 : TimeSpan.FromMinutes(Windows[Math.Max(0, WindowBox.SelectedIndex)]).TotalDays;
        UpdateMainGraphAxes(x, window, thermalLimit, live: !IsViewer);
        // Read back after the main graph is set, so the throttle and stability graphs use exactly
        // the same x range.
        var limits = TempPlot.Plot.Axes.GetLimits();
        double left = limits.Left, right = limits.Right;

        // The lanes are drawn anew each time; a lane's blocks sit around y = its index.
        void Block(ScottPlot.Plot plot, double start, double end, int lane, ScottPlot.Color color)
        {
            // Each block spans lane - 0.3 to lane + 0.3, leaving a 0.4 gap between neighbouring
            // lanes.
            var block = plot.Add.Rectangle(start, end, lane - 0.3, lane + 0.3);
            block.FillColor = color;
            block.LineWidth = 0;
        }

        var throttle = ThrottlePlot.Plot;
        // Clearing also removes the previous cursor line, which is why the cursor lines on this
        // plot and the stability plot are added again below.
        throttle.Clear();
        for (var i = 0; i < ThrottleReasons.All.Length; i++)
            foreach (var (start, end) in _lanes[ThrottleReasons.All[i]])
                Block(throttle, start, end, i, LaneColors[ThrottleReasons.All[i]]);
        // The loss curve is drawn on the right axis so its percent scale does not disturb the lane
        // positions on the left axis.
        var loss = throttle.Add.Scatter(_lossXs, _lossYs, LossColor);
        loss.MarkerSize = 0;
        loss.LineWidth = 1.5f;
        loss.Axes.YAxis = throttle.Axes.Right;
        // The loss axis reaches the next 10% above the highest loss, and at least 10%.
        throttle.Axes.SetLimitsY(0, Math.Max(10, Math.Ceiling(_lossYs.DefaultIfEmpty(0).Max() / 10) * 10), throttle.Axes.Right);
        throttle.Axes.SetLimitsX(left, right);

        var stability = StabilityPlot.Plot;
        stability.Clear();
        foreach (var (start, end) in _stretchLane) Block(stability, start, end, StretchLane, StretchColor);
        // Each error of this session or recording is a diamond on the error lane at its own time;
        // earlier errors are not drawn.
        foreach (var error in _errors)
            stability.Add.Marker(error.Time.ToOADate(), ErrorLane, ScottPlot.MarkerShape.FilledDiamond, 9, ErrorColor);
        // A run still going reaches up to x.
        foreach (var run in _runRows.Select(r => r.Run))
            Block(stability, run.Start.ToOADate(), run.End?.ToOADate() ?? x, RunLane, RunColor(run.Result));
        stability.Axes.SetLimitsX(left, right);

        // Ticks are chosen after the final x range is known, since elapsed ticks depend on it.
        foreach (var control in new[] { TempPlot, ThrottlePlot, StabilityPlot }) ApplyTimeAxis(control, left, right);
        // Only the viewer has a cursor.
        if (_tempCursor is not null)
        {
            // TempPlot keeps a single cursor line and moves it, because that plot is never
            // cleared.
            _tempCursor.X = x;
            throttle.Add.VerticalLine(x, 1, CursorColor);
            stability.Add.VerticalLine(x, 1, CursorColor);
        }
        TempPlot.Refresh();
        ThrottlePlot.Refresh();
        StabilityPlot.Refresh();
    }

    private static void StyleDark(ScottPlot.Plot plot)
    {
        // Switches the bottom axis to date-time ticks and labels them as hours, minutes and
        // seconds.
        var bottom = plot.Axes.DateTimeTicksBottom();
        if (bottom.TickGenerator is ScottPlot.TickGenerators.DateTimeAutomatic automatic)
            automatic.LabelFormatter = d => d.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
        plot.FigureBackground.Color = ScottPlot.Color.FromHex("#1C2029");
        plot.DataBackground.Color = ScottPlot.Color.FromHex("#161A21");
        plot.Axes.Color(ScottPlot.Color.FromHex("#AAB3C5"));
        bottom.TickLabelStyle.ForeColor = ScottPlot.Color.FromHex("#F2F4F8");
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#2A303C");
        plot.Legend.BackgroundColor = ScottPlot.Color.FromHex("#222733");
        plot.Legend.FontColor = ScottPlot.Color.FromHex("#E6EAF0");
        plot.Legend.OutlineColor = ScottPlot.Color.FromHex("#2E3442");
    }

    private void SetUpTempPlot()
    {
        var plot = TempPlot.Plot;
        StyleDark(plot);
        // The fixed layout, with the same left and right padding as the other plots, keeps the
        // three data areas aligned.
        plot.Layout.Fixed(new ScottPlot.PixelPadding(GraphPadLeft, GraphPadRight, 40, 12));
        plot.HideLegend();
        // Starts at 95 until UpdateMainGraphAxes moves it to the sample's thermal limit.
        _limitLine = plot.Add.HorizontalLine(95, 2);
        _limitLine.Color = LaneColors[ThrottleReason.Thermal].WithAlpha(0.8);
        _limitLine.LinePattern = ScottPlot.LinePattern.Dashed;
        _limitLine.LineWidth = 1.5f;
        // User panning and zooming are off; the x range is set only by code.
        DisableInteraction(TempPlot);
        TempPlot.Refresh();
    }

    private void SetUpThrottlePlot()
    {
        var plot = ThrottlePlot.Plot;
        StyleDark(plot);
        plot.Title("Throttling", 12);
        plot.Layout.Fixed(new ScottPlot.PixelPadding(GraphPadLeft, GraphPadRight, 26, 36));
        plot.Axes.Title.Label.ForeColor = ScottPlot.Color.FromHex("#E6EAF0");

        // One tick at y = i for each throttle reason, labelled with its name, matching the y of
        // the blocks drawn in RefreshPlots.
        var ticks = new ScottPlot.TickGenerators.NumericManual();
        for (var i = 0; i < ThrottleReasons.All.Length; i++)
            ticks.AddMajor(i, ThrottleReasons.Label(ThrottleReasons.All[i]));
        plot.Axes.Left.TickGenerator = ticks;
        // The range -0.6 to n - 0.4 frames lanes 0 to n - 1, each with room for its ±0.3 blocks.
        plot.Axes.SetLimitsY(-0.6, ThrottleReasons.All.Length - 0.4);

        plot.Axes.Right.Label.Text = "Est. loss %";
        plot.Axes.Right.Label.ForeColor = LossColor;
        plot.Axes.Right.Label.FontSize = 11;
        DisableInteraction(ThrottlePlot);
        ThrottlePlot.Refresh();
    }

    private static void DisableInteraction(ScottPlot.WPF.WpfPlot control)
    {
        // Turns off the plot's built-in mouse panning and zooming.
        control.UserInputProcessor.Disable();
        control.Plot.Benchmark.IsVisible = false;
        // Marking the preview wheel event handled keeps the wheel from reaching the plot and any
        // scrolling container around it.
        control.PreviewMouseWheel += (_, e) => e.Handled = true;
    }

    /// <summary>Extends or opens a lane block for each active throttle reason.</summary>
    private void AppendThrottle(double x, ThrottleReason reasons, TimeSpan interval)
    {
        // A block opened by a sample reaches back one interval. With a 1 s interval and thermal
        // throttling at 12:00:01 and 12:00:02, the first sample opens 12:00:00–12:00:01 and the
        // second extends it to 12:00:02; a sample without the reason ends the block, and the next
        // one opens a new block.
        var width = interval.TotalDays;
        foreach (var reason in ThrottleReasons.All)
        {
            if (!reasons.HasFlag(reason)) continue;
            var lane = _lanes[reason];
            // The Count check covers a lane that trimming emptied while its reason was still
            // active.
            if (_previousReasons.HasFlag(reason) && lane.Count > 0)
                lane[^1] = (lane[^1].Start, x);
            else
                lane.Add((x - width, x));
        }
        // Remembered for the next call, in both modes.
        _previousReasons = reasons;

        if (IsViewer) return;
        var cutoff = x - TimeSpan.FromMinutes(HistoryMinutes).TotalDays;
        // Only blocks ending before the cutoff go; a block straddling the cutoff is kept whole.
        foreach (var blocks in _lanes.Values) blocks.RemoveAll(i => i.End < cutoff);
        var stale = _lossXs.FindIndex(px => px >= cutoff);
        if (stale > 0)
        {
            _lossXs.RemoveRange(0, stale);
            _lossYs.RemoveRange(0, stale);
        }
    }

    private void Window_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 while the list is being reset.
        if (WindowBox.SelectedIndex < 0) return;
        if (IsViewer)
        {
            // In the viewer this list is the zoom picker.
            ViewerZoomChanged();
            return;
        }
        // The live window is applied at the next sample's RefreshPlots.
        _settings.WindowMinutes = Windows[WindowBox.SelectedIndex];
        _settings.Save();
    }

    #endregion

    #region Window and tray

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog edits _settings directly; only on confirmation are Topmost and the graphs
        // updated. Passing Topmost keeps the dialog above an always-on-top main window.
        if (new SettingsWindow(_settings) { Owner = this, Topmost = Topmost }.ShowDialog() != true) return;
        Topmost = _settings.AlwaysOnTop;
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    private void ResetMinMax_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _tempRows) row.ResetMinMax();
        foreach (var row in _coreRows) row.ResetMinMax();
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first means explorer always has something to open.
        Directory.CreateDirectory(AppSettings.DataFolder);
        // When the log file exists explorer opens its folder with the file selected, otherwise the
        // data folder itself.
        var args = File.Exists(ThrottleEventTracker.LogPath)
            ? "/select,\"" + ThrottleEventTracker.LogPath + "\""
            : "\"" + AppSettings.DataFolder + "\"";
        Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
    }

    private void InstallDriver_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://pawnio.eu/") { UseShellExecute = true });
    }

    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        try
        {
            // The runas verb asks Windows to start the elevated copy; this window closes only
            // after Process.Start succeeds.
            Process.Start(new ProcessStartInfo(exe, "--no-elevate") { UseShellExecute = true, Verb = "runas" });
            _exiting = true;
            Close();
        }
        catch (Win32Exception)
        {
            // The elevation prompt was declined.
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Live only: minimizing hides to the tray when MinimizeToTray is on.
        if (!IsViewer && WindowState == WindowState.Minimized && _settings.MinimizeToTray) Hide();
    }

    private void ShowFromTray()
    {
        // Show before restoring and activating, since a hidden window cannot be activated.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Viewer windows just close, without touching the live session.
        if (IsViewer) return;
        if (_settings.CloseToTray && !_exiting)
        {
            // Close-to-tray cancels the close unless an exit was requested through ExitApp,
            // Elevate_Click or session end.
            e.Cancel = true;
            Hide();
            return;
        }

        // Full shutdown order: finish the throttle tracker, end any test run as Unfinished,
        // dispose the monitor and tray, save settings, then shut the application down, which also
        // closes any open viewer windows.
        _tracker.Finish();
        EndActiveRun(RunResult.Unfinished);
        _monitor?.Dispose();
        _tray?.Dispose();
        _settings.Save();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// For example 3725 s gives "1h 02m", 125 s gives "2m 05s" and 42 s gives "42 s".
    /// </summary>
    private static string FormatSpan(TimeSpan d) =>
        d.TotalHours >= 1 ? $"{(int)d.TotalHours}h {d.Minutes:00}m"
        : d.TotalMinutes >= 1 ? $"{d.Minutes}m {d.Seconds:00}s"
        : $"{d.TotalSeconds:0} s";

    #endregion

    /// <summary>
    /// Three lanes - clock stretch, WHEA errors, test runs - share the throttle
    /// chart's x range, so an error lines up with whatever throttling or
    /// stretching it happened during. Runs get a lane so their boundaries are
    /// visible alongside the data they produced.
    /// </summary>
    private void SetUpStability()
    {
        // Binds the errors and runs tables, restores the readings expander and sets up the
        // stability plot's three labelled lanes.
        ErrorGrid.ItemsSource = _errorRows;
        RunGrid.ItemsSource = _runRows;

        ReadingsExpander.IsExpanded = _settings.ReadingsExpanded;
        UpdateReadingsSummaryVisibility();

        var plot = StabilityPlot.Plot;
        StyleDark(plot);
        // The left margin holds the lane names.
        plot.Layout.Fixed(new ScottPlot.PixelPadding(GraphPadLeft, GraphPadRight, 6, 6));

        var ticks = new ScottPlot.TickGenerators.NumericManual();
        for (var i = 0; i < StabilityLanes.Length; i++) ticks.AddMajor(i, StabilityLanes[i]);
        plot.Axes.Left.TickGenerator = ticks;
        // Tick labels are hidden here, since the throttle plot above shows the same time range.
        plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
        plot.Axes.SetLimitsY(-0.6, StabilityLanes.Length - 0.4);
        DisableInteraction(StabilityPlot);
        StabilityPlot.Refresh();

        // Live mode lists the 200 newest runs from the run log, newest first, the order
        // StartRun_Click also keeps by inserting at the top.
        if (!IsViewer)
            foreach (var run in TestRunLog.ReadAll().OrderByDescending(r => r.Start).Take(200))
                _runRows.Add(new RunRow(run));
        UpdateTabHeaders();
    }

    private void Readings_Toggled(object sender, RoutedEventArgs e)
    {
        // Returns while ReadingsSummary is still null, so saving and toggling happen only once
        // that element exists.
        if (ReadingsSummary is null) return;
        _settings.ReadingsExpanded = ReadingsExpander.IsExpanded;
        _settings.Save();
        UpdateReadingsSummaryVisibility();
    }

    private void UpdateReadingsSummaryVisibility()
    {
        // The one-line summary stands in for the readings only while the expander is collapsed.
        ReadingsSummary.Visibility = ReadingsExpander.IsExpanded ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateReadingsSummary(Sample s)
    {
        // For example 88 of 120 gives "73%"; a limit of 0 gives an en dash.
        static string Pct(double v, double limit) => limit > 0 ? $"{v / limit * 100:0}%" : "–";
        var parts = new List<string>
        {
            TempValue.Text,
            PowerValue.Text,
            ClockValue.Text,
            "load " + LoadValue.Text,
        };
        // The SMU part is added only when the sample has SMU data.
        if (s.Smu is { } smu)
            parts.Add($"PPT {Pct(smu.Ppt, smu.PptLimit)} · TDC {Pct(smu.Tdc, smu.TdcLimit)} · EDC {Pct(smu.Edc, smu.EdcLimit)}");
        ReadingsSummary.Text = string.Join("  ·  ", parts);
    }

    private void IngestStability(Sample s, TimeSpan interval)
    {
        var x = s.Time.ToOADate();
        var stretched = _stretchDetector.Observe(s.Cpu);

        if (stretched.Count > 0)
        {
            // Stored per sample time for ShowSample, which passes it to the core rows.
            _stretchAt[s.Time] = stretched.ToArray();
            // Extend the open episode one sample rather than opening a new one
            // per sample, so throttling ping-pong reads as one block.
            if (_stretchingBefore && _stretchLane.Count > 0)
                _stretchLane[^1] = (_stretchLane[^1].Start, x);
            else
                _stretchLane.Add((x - interval.TotalDays, x));
        }
        // Remembered so the next sample knows whether to extend the current episode.
        _stretchingBefore = stretched.Count > 0;

        // The active run, when there is one, sees every sample so it can build its summary.
        _activeRun?.Observe(s, interval);

        if (IsViewer) return;
        var cutoff = s.Time - TimeSpan.FromMinutes(HistoryMinutes);
        // Episodes that ended before the cutoff are removed.
        _stretchLane.RemoveAll(i => DateTime.FromOADate(i.End) < cutoff);
        // The Min check skips building a list when nothing is old enough to remove.
        if (_stretchAt.Count > 0 && _stretchAt.Keys.Min() < cutoff)
            foreach (var t in _stretchAt.Keys.Where(t => t < cutoff).ToList()) _stretchAt.Remove(t);
    }

    /// <summary>Updates the readings summary and the live run bar.</summary>
    private void ShowStability(Sample s)
    {
        UpdateReadingsSummary(s);
        if (_activeRun is { } t && _activeRunRow is not null)
        {
            // The summary is taken at the sample's time, so the duration matches the readings
            // shown.
            var summary = t.Summary(s.Time);
            _activeRunRow.Update(t.Run, summary);

            // For example: "● Test run: label · 12m 30s · no hardware errors · peak 88.5 °C"; the
            // stretching part appears only when there was some.
            RunText.Text = $"● Test run: {t.Run.Label}   ·   {RunRow.FormatSpan(summary.Duration)}   ·   " +
                           (summary.WheaErrors > 0 ? $"{summary.WheaErrors} hardware error{(summary.WheaErrors == 1 ? "" : "s")}" : "no hardware errors") +
                           (summary.Stretched > TimeSpan.Zero ? $"   ·   clock stretching {RunRow.FormatSpan(summary.Stretched)}" : "") +
                           (summary.PeakTempC is { } peak ? $"   ·   peak {peak:0.0} °C" : "");
            // One background while the run has hardware errors, another while it has none.
            RunBar.Background = (Brush)new BrushConverter().ConvertFrom(summary.WheaErrors > 0 ? "#3A1618" : "#132A22")!;
        }
    }

    private void OnHardwareError(WheaError e)
    {
        // Adds the error to the table, the active run and the counts before any balloon is shown.
        AddError(e);
        if (_settings.NotifyHardwareErrors)
            _tray?.ShowBalloon(
                e.Core is { } core ? $"Hardware error on core {core}" : "Hardware error",
                $"{e.Kind} (WHEA). The CPU corrected it, but the current settings are not fully stable.");
        // Redraws so the new error diamond appears at once rather than on the next sample.
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    /// <summary>
    /// Adds an error of this session, or of the recording, to the table and the active run, and
    /// updates the pill and the tab headers.
    /// </summary>
    private void AddError(WheaError e)
    {
        _errors.Add(e);
        // The run label is resolved when the error is added, so in the viewer the runs have to be
        // loaded before the errors.
        _errorRows.Add(new ErrorRow(e, RunAt(e.Time) is { } run ? "Test run: " + run.Label : "No test run"));
        // An error during an active run is counted against that run.
        _activeRun?.AddError(e);
        UpdateErrorPill();
        UpdateTabHeaders();
    }

    private TestRun? RunAt(DateTime time)
    {
        // The active run claims any time at or after its start.
        if (_activeRun is { } t && time >= t.Run.Start) return t.Run;
        // Otherwise the first listed run whose start and end contain the time; a run that has no
        // end never matches here.
        return _runRows.Select(r => r.Run).FirstOrDefault(r => time >= r.Start && r.End is { } end && time <= end);
    }

    /// <summary>Lists the hardware errors logged before this session, once.</summary>
    private void LoadEarlierErrors()
    {
        // Live mode only.
        if (_earlierLoaded || _monitor is null) return;
        // Set before reading, so a repeated status can never add the rows twice.
        _earlierLoaded = true;

        foreach (var e in _monitor.EarlierErrors)
        {
            _earlierErrors.Add(e);
            _errorRows.Add(new ErrorRow(e, "Before this session"));
        }

        UpdateErrorPill();
        UpdateTabHeaders();
    }

    /// <summary>Keeps the header pill and the two counts in sync with the grids.</summary>
    private void UpdateErrorPill()
    {
        var hasErrors = IsViewer switch
        {
            // A recording from before v2 has no WHEA log, so "0 errors" there
            // would read as a clean bill of health when nothing was checked.
            true => _recording?.Header is { Version: >= 2 },
            false => _monitor?.WatchingErrors == true,
        };
        // When errors are not tracked the pill turns neutral rather than showing "No hardware
        // errors".
        if (!hasErrors)
        {
            ErrorPill.Background = (Brush)FindResource("PanelAlt");
            ErrorText.Text = IsViewer ? "Hardware errors: not recorded" : "Hardware errors: not watched";
            ErrorPill.ToolTip = IsViewer
                ? "This recording was made before ThrottleScope recorded hardware errors."
                : "The Windows System log couldn't be watched, so WHEA hardware errors aren't detected.";
            return;
        }

        var count = _errors.Count;
        ErrorPill.Background = (Brush)FindResource(count > 0 ? "Bad" : "Ok");
        ErrorText.Text = count > 0 ? $"{count} hardware error{(count == 1 ? "" : "s")}" : "No hardware errors";

        // Distinct cores in ascending order; errors on cores 5, 2 and 5 give "from core 2, 5".
        var cores = _errors.Where(e => e.Core is not null).Select(e => e.Core!.Value).Distinct().Order().ToList();
        ErrorPill.ToolTip =
            (count > 0
                ? $"WHEA errors {(IsViewer ? "in this recording" : "this session")}" +
                  (cores.Count > 0 ? $", from core {string.Join(", ", cores)}" : "") +
                  ".\nCorrected errors mean the CPU caught a mistake: the current clocks or voltages are not fully stable."
                : $"No WHEA hardware errors {(IsViewer ? "in this recording." : "since ThrottleScope started.")}") +
            (_earlierErrors.Count > 0 ? $"\n{_earlierErrors.Count} more were logged since boot, before this session (see Hardware errors)." : "");
    }

    private void UpdateTabHeaders()
    {
        // Each header shows a count only when that table is not empty.
        ErrorsTab.Header = _errors.Count > 0 ? $"Hardware errors ({_errors.Count})" : "Hardware errors";
        RunsTab.Header = _runRows.Count > 0 ? $"Test runs ({_runRows.Count})" : "Test runs";
        EventsTab.Header = _events.Count > 0 ? $"Throttle events ({_events.Count})" : "Throttle events";
    }

    /// <summary>Centres the cursor - and so the two graphs - on the selected error.</summary>
    private void ErrorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Viewer only; the view recentres on the error if it lies outside, and the cursor then
        // goes to the nearest sample.
        if (!IsViewer || ErrorGrid.SelectedItem is not ErrorRow row) return;
        var x = row.Error.Time.ToOADate();
        KeepInView(x);
        SetCursor(NearestSample(x));
    }

    /// <summary>Starts a test run, offering the last run's label as the default.</summary>
    private void StartRun_Click(object sender, RoutedEventArgs e)
    {
        // One run at a time, and only in live mode.
        if (_activeRun is not null || _monitor is null) return;

        // The first row is the newest run, so its label is offered as the default.
        var preset = _runRows.FirstOrDefault()?.Label ?? "";
        var info = Dialogs.AskRunStart(this, preset);
        if (info is null) return;

        // A new id and the current time as start, with no end yet, tied to the session's recording
        // path.
        var run = new TestRun(Guid.NewGuid(), info.Label, info.Notes, DateTime.Now,
            null, null, null, _monitor.RecordingPath);
        _activeRun = new TestRunTracker(run);
        _activeRunRow = new RunRow(run);
        _runRows.Insert(0, _activeRunRow);
        // Written into the session recording at the start, and again with the finished run in
        // EndActiveRun.
        _monitor.RecordRun(run);

        RunBar.Visibility = Visibility.Visible;
        RunText.Text = "● Test run: " + run.Label + "   ·   starting…";
        StartRunButton.IsEnabled = false;
        UpdateTabHeaders();
    }

    private void EndRun_Click(object sender, RoutedEventArgs e)
    {
        if (_activeRun is not { } t) return;
        var now = DateTime.Now;
        // The dialog gets the summary up to now and a suggested result; cancelling returns null
        // and the run goes on.
        if (Dialogs.AskRunEnd(this, t.Run, t.Summary(now), t.SuggestedResult) is not { } result) return;
        EndActiveRun(result, now);
    }

    /// <summary>
    /// Ends the active run. Callable without UI for the paths that stand in for
    /// a user: a clean shutdown, session end.
    /// </summary>
    private void EndActiveRun(RunResult result, DateTime? at = null)
    {
        // Does nothing when no run is active, so shutdown paths can call it unconditionally.
        if (_activeRun is not { } t) return;

        // The finished run is written both to the session recording and to the run log.
        var run = t.Finish(at ?? DateTime.Now, result);
        _monitor?.RecordRun(run);
        TestRunLog.Append(run);

        _activeRunRow?.Update(run, null);
        // Cleared together, so starting a new run is possible again.
        _activeRun = null;
        _activeRunRow = null;
        RunBar.Visibility = Visibility.Collapsed;
        StartRunButton.IsEnabled = true;
        // Redraws so the run's block ends at its end time and takes its result colour.
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    /// <summary>Clicking a run frames it in the graphs.</summary>
    private void RunGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Viewer only, and only when the recording has samples.
        if (!IsViewer || RunGrid.SelectedItem is not RunRow { Run: { } run } || _sampleXs.Length == 0) return;

        var start = run.Start.ToOADate();
        // A run with no end is framed up to the last sample.
        var end = (run.End ?? Samples[^1].Time).ToOADate();
        // Five percent of the run on each side, at least 10 s; a 20-minute run gets 1 minute of
        // padding and a 60 s run gets 10 s.
        var pad = Math.Max((end - start) * 0.05, TimeSpan.FromSeconds(10).TotalDays);
        SetViewerX(start - pad, end + pad);
        SetCursor(NearestSample(start));
    }

    /// <summary>
    /// Reconstructs the run list for a recording. A run that was never ended
    /// is replayed up to the recording's last sample.
    /// </summary>
    private void LoadRuns(Recording rec, TimeSpan interval)
    {
        // Newest first, matching live mode.
        foreach (var stored in rec.Runs.OrderByDescending(r => r.Start))
        {
            var run = stored;
            // A run with no end is replayed to the last sample: as Crashed when the recording has
            // no clean end and its header version is at least 2, otherwise as Unfinished.
            if (stored.End is null && rec.Samples.Count > 0)
            {
                // Without a clean end, a v2 recording means the session crashed.
                var result = rec.CleanEnd is null && rec.Header?.Version >= 2
                    ? RunResult.Crashed
                    : RunResult.Unfinished;
                run = TestRunTracker.Replay(
                    stored, rec.Samples, rec.Errors, interval,
                    rec.Samples[^1].Time, result);
            }
            _runRows.Add(new RunRow(run));
        }
        // Updates the Test runs count after all runs are added.
        UpdateTabHeaders();
    }

    /// <summary>
    /// Passed, Unfinished and a run still going (null result) each have a colour; every other
    /// result shares one.
    /// </summary>
    private static ScottPlot.Color RunColor(RunResult? result) => result switch
    {
        RunResult.Passed => ScottPlot.Color.FromHex("#2FB36B"),
        RunResult.Unfinished => ScottPlot.Color.FromHex("#8A93A6"),
        null => ScottPlot.Color.FromHex("#4FA3FF"),
        _ => ScottPlot.Color.FromHex("#E5484D"),
    };

    /// <summary>
    /// Reports a crash that ended the previous session, with the last readings
    /// before it, and logs a test run it interrupted as crashed.
    /// </summary>
    private async void CheckForCrashAsync(DateTime sessionStart)
    {
        // Runs on a worker thread; the await brings the rest back to the UI thread, and an empty
        // path is passed when the session is not being recorded.
        var (crash, recording) = await Task.Run(() => CrashCheck.CheckPreviousSession(sessionStart, _monitor?.RecordingPath ?? ""));
        if (crash is null || recording is null) return;

        // Once per crash: the recording's name is unique to it, so relaunching
        // after reading it stays quiet.
        if (string.Equals(_settings.CrashReportedFor, crash.RecordingPath, StringComparison.OrdinalIgnoreCase)) return;
        // Saved before anything is shown, so a relaunch reports the same crash no more than once.
        _settings.CrashReportedFor = crash.RecordingPath;
        _settings.Save();

        _crash = crash;
        _crashRecording = recording;

        var last = recording.Samples[^1];
        // Only readings present in the last sample are listed, for example "87.5 °C, 142 W, load
        // 100%"; power falls back to the SMU's PPT.
        var detail = string.Join(", ", new[]
        {
            last.Cpu.PackageTemp is { } t ? $"{t:0.0} °C" : null,
            (last.Cpu.PackagePower ?? last.Smu?.Ppt) is { } w ? $"{w:0} W" : null,
            last.Cpu.CoreVoltage is { } v ? $"Vcore {v:0.000} V" : null,
            last.Cpu.TotalLoad is { } l ? $"load {l:0}%" : null,
        }.Where(x => x is not null));

        // The headline gives the session start and the event time in the short general format, and
        // the last sample time in long time format.
        var headline = $"The last session (started {recording.Header?.Started:g}) ended in a crash: " +
                       $"{CrashCheck.Describe(crash.Event)} ({crash.Event.Time:g}). " +
                       $"Last readings at {crash.LastSample:T}: {detail}.";
        // For event 1001 the first line of the description is added.
        if (crash.Event.EventId == 1001 && crash.Event.Description.Length > 0)
            headline += "\n" + crash.Event.Description.Split('\n')[0].Trim();

        // The interrupted run is replayed up to the last sample using the recording's median
        // interval.
        if (crash.RunInProgress is { } interrupted)
        {
            // Log the interrupted run as crashed.
            var crashedRun = TestRunTracker.Replay(
                interrupted, recording.Samples, recording.Errors,
                TypicalInterval(recording.Samples), crash.LastSample, RunResult.Crashed);
            // Appended to the run log and put at the top of the table, like a run ended normally.
            TestRunLog.Append(crashedRun);
            _runRows.Insert(0, new RunRow(crashedRun));
            UpdateTabHeaders();
            headline += $"\nTest run \"{interrupted.Label}\" was running; it is logged as Crashed after {RunRow.FormatSpan(crashedRun.Summary!.Duration)}.";
        }

        CrashText.Text = headline;
        CrashBanner.Visibility = Visibility.Visible;
    }

    private void OpenCrashRecording_Click(object sender, RoutedEventArgs e)
    {
        // Opens a new viewer window zoomed to the recording's end.
        if (_crashRecording is not null) new MainWindow(_crashRecording, jumpToEnd: true).Show();
    }

    /// <summary>
    /// Only hides the banner; the crash stays recorded as reported.
    /// </summary>
    private void DismissCrash_Click(object sender, RoutedEventArgs e) => CrashBanner.Visibility = Visibility.Collapsed;

    /// <summary>The median gap between samples, or one second when there is none.</summary>
    private static TimeSpan TypicalInterval(IReadOnlyList<Sample> samples)
    {
        // Gaps of 1000, 1000, 1500 and 1000 ms sort to 1000, 1000, 1000, 1500 and index 2 gives
        // 1000 ms; gaps of zero or less, from repeated timestamps, are dropped.
        if (samples.Count < 2) return TimeSpan.FromSeconds(1);
        var gaps = samples.Zip(samples.Skip(1), (a, b) => (b.Time - a.Time).TotalMilliseconds)
            .Where(ms => ms > 0)
            .Order()
            .ToList();
        return gaps.Count == 0 ? TimeSpan.FromSeconds(1) : TimeSpan.FromMilliseconds(gaps[gaps.Count / 2]);
    }

    #region Time axis

    /// <summary>
    /// Zero point of the elapsed-time axis: the first sample in the viewer,
    /// the session start when live.
    /// </summary>
    private DateTime? TimeOrigin => !IsViewer ? _monitor?.SessionStart
        : Samples.Count > 0 ? Samples[0].Time : null;

    private void InitTimeAxis()
    {
        // Restores the saved mode before any plot is drawn.
        _elapsedAxis = _settings.ElapsedTimeAxis;
        TimeAxisBox.ItemsSource = TimeAxisModes;
        TimeAxisBox.SelectedIndex = _elapsedAxis ? 1 : 0;
        // Elapsed ticks depend on the plot width, so a resize in the viewer
        // rebuilds them.
        TempPlot.SizeChanged += (_, _) =>
        {
            // Only the viewer needs this, since live mode redraws on every sample anyway.
            if (IsViewer && _lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
        };
    }

    private void TimeAxis_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 while the list is being reset.
        if (TimeAxisBox.SelectedIndex < 0) return;
        _elapsedAxis = TimeAxisBox.SelectedIndex == 1;
        _settings.ElapsedTimeAxis = _elapsedAxis;
        _settings.Save();
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
        // The cursor readout's elapsed text is rebuilt in the new mode.
        if (IsViewer && _cursor >= 0) SetCursor(_cursor);  // refresh the cursor readout
    }

    /// <summary>
    /// In elapsed mode, places ticks at clock-time positions labelled with the
    /// time since the origin. The spacing is the smallest step from
    /// ElapsedSteps that keeps ticks at least PixelsPerTick apart; otherwise
    /// the plot's own clock-time ticks are restored.
    /// </summary>
    private void ApplyTimeAxis(ScottPlot.WPF.WpfPlot control, double left, double right)
    {
        // The plot's own generator is saved the first time, before any elapsed ticks replace it.
        var axis = control.Plot.Axes.Bottom;
        if (!_clockTicks.ContainsKey(control)) _clockTicks[control] = axis.TickGenerator;
        // Falls back to clock time when elapsed mode is off, there is no origin yet, or the range
        // is empty.
        if (!_elapsedAxis || TimeOrigin is not { } origin || right <= left)
        {
            axis.TickGenerator = _clockTicks[control];
            return;
        }
        var originX = origin.ToOADate();
        // Seconds from the origin to each edge of the view, since one OA day is 86400 s.
        var fromS = (left - originX) * 86400;
        var toS = (right - originX) * 86400;
        // Before layout ActualWidth is 0, so 1000 px is assumed; with 1000 px the data area is
        // 1000 - 118 - 58 = 824 px, never below 200.
        var widthPx = Math.Max(200, (control.ActualWidth > 0 ? control.ActualWidth : 1000) - GraphPadLeft - GraphPadRight);
        var maxTicks = Math.Max(2, widthPx / PixelsPerTick);
        // 824 px allows about 9.2 ticks; a 600 s view gives 10 ticks at 60 s, too many, so the
        // step is 120 s. When even one day is too dense, one day is used.
        double step = ElapsedSteps.FirstOrDefault(s => (toS - fromS) / s <= maxTicks, ElapsedSteps[^1]);
        var ticks = new ElapsedTicks();
        // Ticks start at the first step multiple inside the view, so a view from 130 s starts at
        // 240 s; the 1e-6 tolerance keeps a tick that lands on the right edge despite rounding.
        for (double s = Math.Ceiling(fromS / step) * step; s <= toS + 1e-6; s += step)
            ticks.AddMajor(DateTime.FromOADate(originX + s / 86400), FormatElapsed(s));
        axis.TickGenerator = ticks;
    }

    /// <summary>
    /// 125.4 gives "2:05", 3725 gives "1:02:05", -30 gives "-0:30"; values between -0.5 and 0 round
    /// to "0:00" without a sign.
    /// </summary>
    internal static string FormatElapsed(double seconds)
    {
        var neg = seconds < -0.5 ? "-" : "";
        var t = TimeSpan.FromSeconds(Math.Round(Math.Abs(seconds)));
        return neg + (t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}");
    }

    /// <summary>Ticks at clock-time positions whose labels are elapsed time.</summary>
    internal sealed class ElapsedTicks : ScottPlot.TickGenerators.DateTimeManual, ScottPlot.TickGenerators.IDateTimeTickGenerator
    {
        /// <summary>
        /// Converts tick dates to OA dates, the x units every plot here uses.
        /// </summary>
        public IEnumerable<double> ConvertToCoordinateSpace(IEnumerable<DateTime> dates) => dates.Select(d => d.ToOADate());
    }

    #endregion

    #region Session viewer mode

    /// <summary>
    /// Fills the viewer from a recording: every sample ingested as it was live, then the runs and
    /// errors, the whole recording in view and the cursor on its first sample.
    /// </summary>
    private void LoadRecording(Recording recording)
    {
        // The title and the viewer bar show the file name; "(cut off)" marks a truncated
        // recording.
        var name = Path.GetFileName(recording.Path);
        Title = "ThrottleScope — " + name;
        ViewerFileText.Text = name + (recording.Truncated ? " (cut off)" : "");
        // The last recorded status fills in the CPU name and specs.
        if (recording.Statuses.Count > 0) OnStatus(recording.Statuses[^1]);

        // The median gap stands in for the configured interval when lane blocks are built.
        var interval = TypicalInterval(recording.Samples);
        // Every sample goes through the live ingestion path; IsViewer is already true, so nothing
        // is trimmed and no balloons are shown.
        foreach (var s in recording.Samples) Ingest(s, interval);
        // NearestSample's binary search needs these in ascending order.
        _sampleXs = recording.Samples.Select(s => s.Time.ToOADate()).ToArray();
        // The runs come first so that each error can say which run it fell in.
        LoadRuns(recording, interval);
        foreach (var e in recording.Errors) AddError(e);
        UpdateErrorPill();
        // Closes any event still open at the last sample.
        _tracker.Finish();

        // The cursor line starts at the first sample, or at 0 when the recording is empty.
        _tempCursor = TempPlot.Plot.Add.VerticalLine(_sampleXs.FirstOrDefault(), 1, CursorColor);
        FitAll();
        SetCursor(0);
    }

    /// <summary>
    /// Switches the window to review a saved recording: no live polling, and a
    /// cursor you move over the samples to read any moment. Live mode leaves
    /// _cursor at -1.
    /// </summary>
    private void SetUpModeUi()
    {
        // Live windows keep the layout from XAML.
        if (!IsViewer) return;

        // One cursor position shows in all three graphs; a separate one per
        // graph would invite comparing readings from different moments.
        foreach (var plot in new[] { TempPlot, ThrottlePlot, StabilityPlot })
        {
            // Down and up are paired so Plot_MouseUp can tell a click from a drag.
            plot.PreviewMouseLeftButtonDown += Plot_MouseDown;
            plot.PreviewMouseLeftButtonUp += Plot_MouseUp;
        }

        ViewerBar.Visibility = Visibility.Visible;
        Banner.Visibility = Visibility.Collapsed;
        LiveOnlyTools.Visibility = SettingsButton.Visibility = Visibility.Collapsed;
        ResetMinMaxButton.Visibility = Visibility.Collapsed;
        WindowLabel.Text = "Zoom";
        // Suppressed because replacing the items and selecting "Whole recording" raise selection
        // changes before any samples are loaded.
        _suppressZoomEvent = true;
        WindowBox.ItemsSource = new[] { "Whole recording" }.Concat(ZoomMinutes.Select(m => $"{m} min")).ToList();
        WindowBox.SelectedIndex = 0;
        _suppressZoomEvent = false;

        // PreviewKeyDown sees arrow keys before child controls, so stepping works wherever focus
        // is, except in inputs.
        PreviewKeyDown += Viewer_KeyDown;
    }

    /// <summary>Suppresses the handler while the viewer's zoom list is (re)set.</summary>
    private bool _suppressZoomEvent;
    /// <summary>Where a plot's left button went down, to tell a click from a drag.</summary>
    private Point? _mouseDown;

    /// <summary>Moves the cursor to a sample and shows that moment's readings.</summary>
    private void SetCursor(int index)
    {
        if (Samples.Count == 0) return;
        // Out-of-range steps are clamped; stepping back 10 from sample 3 lands on sample 0.
        _cursor = Math.Clamp(index, 0, Samples.Count - 1);
        var s = Samples[_cursor];
        // Becomes the last sample so the other redraws use the cursor's time and limit.
        _lastSample = s;
        ShowSample(s);

        var x = _sampleXs[_cursor];
        if (_tempCursor is not null) _tempCursor.X = x;
        var state = s.Throttle.Reasons != ThrottleReason.None
            ? "throttling: " + ThrottleReasons.Describe(s.Throttle.Reasons) +
              (s.Performance is { } p ? $" (≈{p.LossPct:0}% slower)" : "")
            : "not throttling";
        // For example "… (+2:05) · sample 126 of 3,600 · not throttling · ← → to step".
        CursorText.Text = $"{s.Time:G}  (+{FormatElapsed((s.Time - Samples[0].Time).TotalSeconds)})  ·  " +
                          $"sample {_cursor + 1:N0} of {Samples.Count:N0}  ·  {state}  ·  ← → to step";
        KeepInView(x);
        RefreshPlots(x, s.ThermalLimitC);
    }

    private int NearestSample(double x)
    {
        // An empty recording gives -1, which callers treat as no sample.
        if (_sampleXs.Length == 0) return -1;
        var i = Array.BinarySearch(_sampleXs, x);
        if (i >= 0) return i;
        // A miss returns the complement of the insertion point. For xs 10, 20 and 30 and x = 24,
        // the insertion point is 2 and 24 - 20 = 4 ≤ 30 - 24 = 6, so index 1; ties go to the
        // earlier sample, and points outside the range snap to the first or last.
        i = ~i;
        if (i == 0) return 0;
        if (i >= _sampleXs.Length) return _sampleXs.Length - 1;
        return x - _sampleXs[i - 1] <= _sampleXs[i] - x ? i - 1 : i;
    }

    private void Plot_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _mouseDown = e.GetPosition((IInputElement)sender);
    }

    private void Plot_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // A release without a recorded press on a plot is ignored.
        if (sender is not ScottPlot.WPF.WpfPlot plot || _mouseDown is not { } down) return;
        var up = e.GetPosition(plot);
        _mouseDown = null;
        // A move of more than ClickTolerancePx is a drag and leaves the cursor where it is.
        if ((up - down).Length > ClickTolerancePx) return;

        // Converts the WPF position into the plot's pixel space; at 150% scaling a point 100 units
        // in maps to pixel 150.
        var scale = plot.DisplayScale;
        var coordinates = plot.Plot.GetCoordinates(new ScottPlot.Pixel((float)(up.X * scale), (float)(up.Y * scale)));
        var index = NearestSample(coordinates.X);
        if (index >= 0) SetCursor(index);
    }

    private void Viewer_KeyDown(object sender, KeyEventArgs e)
    {
        // With focus in a text box or combo box the arrow keys keep their usual meaning there.
        if (Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem) return;
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        switch (e.Key)
        {
            case Key.Left:
                SetCursor(_cursor - step);
                break;
            case Key.Right:
                SetCursor(_cursor + step);
                break;
            case Key.Home:
                SetCursor(0);
                break;
            case Key.End:
                SetCursor(Samples.Count - 1);
                break;
            default:
                // Other keys are left unhandled for the focused control.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Shift steps 10 samples, as with the arrow keys.
    /// </summary>
    private void StepBack_Click(object sender, RoutedEventArgs e) =>
        SetCursor(_cursor - (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1));

    private void StepForward_Click(object sender, RoutedEventArgs e) =>
        SetCursor(_cursor + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1));

    /// <summary>Frames the selected throttle event with some context either side.</summary>
    private void EventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Viewer only; the padding equals the event's length, at least 30 s, so a 10 s event is
        // shown with 30 s either side and a 2-minute event in a 6-minute view.
        if (!IsViewer || EventGrid.SelectedItem is not ThrottleEvent evt) return;
        var start = evt.Start.ToOADate();
        var end = evt.End.ToOADate();
        var pad = Math.Max(end - start, TimeSpan.FromSeconds(30).TotalDays);
        SetViewerX(start - pad, end + pad);
        // The cursor goes to the sample nearest the event's middle.
        SetCursor(NearestSample(start + (end - start) / 2));
    }

    private void SetViewerX(double left, double right)
    {
        // Sets the main and throttle graphs; the stability graph follows at the next RefreshPlots,
        // which reads the range back from TempPlot.
        TempPlot.Plot.Axes.SetLimitsX(left, right);
        ThrottlePlot.Plot.Axes.SetLimitsX(left, right);
        // Resets the throttle plot's y range to frame its lanes.
        ThrottlePlot.Plot.Axes.SetLimitsY(-0.6, ThrottleReasons.All.Length - 0.4);
    }

    /// <summary>Recentres the view on x when it lies outside the visible range.</summary>
    private void KeepInView(double x)
    {
        // Keeps the current zoom width: with a 12:00–12:05 view and x at 12:07, the view becomes
        // 12:04:30–12:09:30.
        var limits = TempPlot.Plot.Axes.GetLimits();
        if (x >= limits.Left && x <= limits.Right) return;
        var width = limits.Right - limits.Left;
        SetViewerX(x - width / 2, x + width / 2);
    }

    private void FitAll()
    {
        if (_sampleXs.Length == 0) return;
        // One percent of the span on each side, at least 5 s; a two-hour recording gets 72 s.
        var pad = Math.Max((_sampleXs[^1] - _sampleXs[0]) * 0.01, TimeSpan.FromSeconds(5).TotalDays);
        SetViewerX(_sampleXs[0] - pad, _sampleXs[^1] + pad);
        // Suppressed so selecting "Whole recording" does not run ViewerZoomChanged, and so FitAll,
        // again.
        _suppressZoomEvent = true;
        WindowBox.SelectedIndex = 0;
        _suppressZoomEvent = false;
    }

    private void FitAll_Click(object sender, RoutedEventArgs e)
    {
        FitAll();
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    private void ViewerZoomChanged()
    {
        // Ignored while the list is being set, or when the recording has no samples.
        if (_suppressZoomEvent || _sampleXs.Length == 0) return;
        if (WindowBox.SelectedIndex == 0)
        {
            FitAll();
        }
        else
        {
            // Index 1 maps to ZoomMinutes[0] because index 0 is "Whole recording".
            var width = TimeSpan.FromMinutes(ZoomMinutes[WindowBox.SelectedIndex - 1]).TotalDays;
            // Zooms around the cursor, or the first sample before the cursor is set.
            var centre = _cursor >= 0 ? _sampleXs[_cursor] : _sampleXs[0];
            SetViewerX(centre - width / 2, centre + width / 2);
        }
        if (_lastSample is { } last) RefreshPlots(last.Time.ToOADate(), last.ThermalLimitC);
    }

    #endregion

    // --- Export & save ------------------------------------------------------

    private async void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Viewer only, and only with samples to write.
        if (_recording is null || Samples.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = Path.ChangeExtension(Path.GetFileName(_recording.Path), ".csv"),
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var samples = Samples;  // Recording never mutates; this snapshot is safe to hand over
            // The file is written on a worker thread while the wait cursor shows; any failure ends
            // in the error message.
            await Task.Run(() => CsvExporter.Write(dialog.FileName, samples));
            MessageBox.Show(this, $"Exported {samples.Count:N0} samples to\n{dialog.FileName}", "Export CSV");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't export: " + ex.Message, "Export CSV", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>Saves a copy of the live session's recording file so far; recording continues.</summary>
    private void SaveSession_Click(object sender, RoutedEventArgs e)
    {
        // The path is null when session recording is off.
        var path = _monitor?.RecordingPath;
        if (path is null)
        {
            MessageBox.Show(this, "Session recording is turned off (RecordSessions in settings.json), so there is nothing to save.",
                "Save session", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "ThrottleScope recording (*.tsrec)|*.tsrec",
            FileName = Path.GetFileName(path),
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Copies the recording file so far while the monitor keeps writing the original.
            _monitor!.SaveRecordingCopy(dialog.FileName);
            MessageBox.Show(this, "Saved the session so far to\n" + dialog.FileName + "\n\nRecording continues.", "Save session");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't save: " + ex.Message, "Save session", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Opens another recording in its own window, defaulting to the recordings folder.</summary>
    private async void OpenRecording_Click(object sender, RoutedEventArgs e)
    {
        // Created first so the dialog's starting folder exists.
        Directory.CreateDirectory(RecordingFormat.Folder);
        var dialog = new OpenFileDialog
        {
            Filter = "ThrottleScope recording (*.tsrec)|*.tsrec|All files (*.*)|*.*",
            InitialDirectory = RecordingFormat.Folder,
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Loaded on a worker thread; after the await the new viewer window is created on the
            // UI thread, and this window stays open.
            var recording = await Task.Run(() => RecordingReader.Load(dialog.FileName));
            new MainWindow(recording).Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't open the recording: " + ex.Message, "Open recording", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
