/*
 * Runs a background loop that probes hardware access once, then samples CPU sensors, limit readers
 * and Windows counters at the configured interval, evaluates throttling and raises SampleReady
 * with each Sample. Status is built in Initialize, published through StatusChanged, and published
 * again when a limit reader opens late. WHEA errors from the system event log are raised through
 * ErrorLogged. When recording is on, every published status, sample, error and test run is also
 * written to a recording file. Start begins the loop, and Dispose cancels it and closes each
 * reader; in demo mode DemoSource supplies the readings and errors instead of hardware.
 */
using System.Diagnostics.Eventing.Reader;
using ThrottleScope.Sensors;

namespace ThrottleScope.Monitoring;

public sealed class MonitorService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    private CpuSensorReader? _sensors;
    private AmdSmuReader? _smu;
    private IntelLimitReader? _intel;
    private WindowsCounters? _os;
    private SystemEventLog.WheaWatcher? _whea;
    /// <summary>
    /// Taken from the sensor reader when error watching starts; while null, CoreForApic falls back
    /// to WheaParser.DefaultCoreFor.
    /// </summary>
    private IReadOnlyDictionary<int, int>? _apicMap;
    /// <summary>
    /// Used by the fallback mapping until StartErrorWatch copies the sensor reader's value, which
    /// also defaults to 2 when there are no sensors.
    /// </summary>
    private int _threadsPerCore = 2;
    private bool _disposed;
    private readonly DemoSource? _demo;

    /// <summary>Errors that were already in the log when monitoring started. Not re-raised.</summary>
    public IReadOnlyList<WheaError> EarlierErrors { get; private set; } = Array.Empty<WheaError>();
    public DateTime SessionStart { get; } = DateTime.Now;
    public bool WatchingErrors { get; private set; }

    public event Action<MonitorStatus>? StatusChanged;
    public event Action<Sample>? SampleReady;
    public event Action<WheaError>? ErrorLogged;

    /// <summary>MSR reports logical thread ids; map to core IDs (handles non-contiguous mappings).</summary>
    private int? CoreForApic(int apic)
    {
        // Comparing with true makes a null map count as a miss, so the default mapping is used.
        if (_apicMap?.TryGetValue(apic, out var core) == true) return core;
        return WheaParser.DefaultCoreFor(apic, _threadsPerCore);
    }

    private void RaiseError(WheaError error)
    {
        // The error is written to the recording before any handler runs.
        _recorder?.Write(error);
        ErrorLogged?.Invoke(error);
    }

    private void StartErrorWatch()
    {
        // Demo mode reads no event log; its errors come from DemoSource.TakeError inside the loop.
        if (_demo is not null)
        {
            WatchingErrors = true;
            return;
        }
        // Needs _sensors, so this must run after Initialize.
        _apicMap = _sensors?.ApicToCore;
        _threadsPerCore = _sensors?.ThreadsPerCore ?? 2;
        // Boot time is now minus the uptime in milliseconds, so the read covers every error since
        // boot.
        var bootTime = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Errors logged before this service was created are kept as history. Those logged since,
        // while the sensors started, are raised once the watcher runs; later ones arrive through it.
        var logged = SystemEventLog.ReadWhea(bootTime, CoreForApic);
        EarlierErrors = logged.Where(e => e.Time < SessionStart).ToList();

        _whea = new SystemEventLog.WheaWatcher(CoreForApic);
        _whea.ErrorLogged += RaiseError;
        // Reports whether the watcher actually started, not just whether it was created.
        WatchingErrors = _whea.Start();
        foreach (var e in logged.Where(e => e.Time >= SessionStart)) RaiseError(e);
    }

    public void RecordRun(TestRun run) => _recorder?.Write(run);

    private readonly PerformanceEstimator _estimator = new();
    private readonly PmCoreTempMapper _coreTemps = new();

    public MonitorService(AppSettings settings, bool demo = false)
    {
        _settings = settings;
        if (demo) _demo = new DemoSource();
    }

    /// <summary>
    /// The loop runs on a thread-pool thread, so every event is raised off the caller's thread.
    /// </summary>
    public void Start() => _loop = Task.Run(RunAsync);

    private RecordingWriter? _recorder;

    /// <summary>Path of the file being recorded to, or null when recording is off.</summary>
    public string? RecordingPath => _recorder?.FilePath;

    /// <summary>Point-in-time copy of the live recording.</summary>
    public bool SaveRecordingCopy(string destination)
    {
        // Also false when recording was turned off in settings or the writer failed to open.
        if (_recorder is null) return false;
        _recorder.CopyTo(destination);
        return true;
    }

    private void PublishStatus(MonitorStatus status)
    {
        _recorder?.Write(status);
        StatusChanged?.Invoke(status);
    }

    private void StartRecording(MonitorStatus status)
    {
        // With recording off, _recorder stays null and every write elsewhere becomes a no-op.
        if (!_settings.RecordSessions) return;
        try
        {
            // A retention of zero or less keeps all old recordings.
            if (_settings.RecordingRetentionDays > 0) RecordingFormat.DeleteOlderThan(_settings.RecordingRetentionDays);
            // Include seconds so a quick stop/start within the same minute can't clash.
            var now = DateTime.Now;
            // Demo sessions get a "demo" prefix and are also flagged in the header.
            var name = $"{(_demo is null ? "session" : "demo")}-{now:yyyyMMdd-HHmmss}{RecordingFormat.Extension}";
            _recorder = new RecordingWriter(Path.Combine(RecordingFormat.Folder, name),
                new RecordingHeader(RecordingFormat.FormatName, RecordingFormat.Version, now, status.CpuName, _demo is not null));
        }
        catch
        {
            _recorder = null;   // recording is best-effort; never interrupt monitoring
        }
    }

    private async Task RunAsync()
    {
        // Recording must start before the error watch, because the watch raises errors that are
        // written to the recorder. The recording header also needs the CPU name from the status.
        var status = Initialize();
        StartRecording(status);
        StartErrorWatch();
        PublishStatus(status);

        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            var started = DateTime.Now;
            try
            {
                RetryLimitReadersIfDue();
                var sample = TakeSample();
                _recorder?.Write(sample);
                SampleReady?.Invoke(sample);

                if (_demo?.TakeError(sample.Time) is { } error) RaiseError(error);
            }
            catch (Exception)
            {
                // Never let a sensor hiccup kill the monitoring loop.
            }

            // The interval is clamped to 250–10000 ms and the time spent sampling is subtracted.
            // For example, a 1000 ms setting with a 300 ms sample waits 700 ms. A 100 ms setting
            // becomes 250 ms.
            var wait = TimeSpan.FromMilliseconds(Math.Clamp(_settings.IntervalMs, 250, 10000)) - (DateTime.Now - started);
            // An overrun still waits 50 ms. Cancellation from Dispose ends the delay, and the
            // break exits the loop.
            try { await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(50), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private MonitorStatus Initialize()
    {
        if (_demo is not null)
        {
            // Windows counters are real even in demo mode.
            try { _os = new WindowsCounters(); } catch { _os = null; }
            var specs = CpuSpecs.Unknown(DemoSource.CpuName) with
            {
                Vendor = "AMD", Codename = "Simulated", Process = "–", Cores = 8, Threads = 16,
                TdpW = 105, TdpSource = "simulated", Firmware = "Demo mode"
            };
            // The arguments are admin, driver, sensors and SMU all true, Intel MSR false. _status
            // is left unset, which is fine because no limit reader opens in demo mode.
            return new MonitorStatus(DemoSource.CpuName, true, true, true, true, false, _os?.Available ?? false, null, specs);
        }

        var admin = IsAdministrator();
        bool pawnIo;
        // Any failure while probing the driver counts as not installed.
        try { pawnIo = LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled; } catch { pawnIo = false; }

        string? sensorError = null;
        // If construction fails, _sensors stays null and the message is carried in the status
        // Error field.
        try { _sensors = new CpuSensorReader(); }
        catch (Exception ex) { sensorError = "Sensor init failed: " + ex.Message; }

        var cpuName = _sensors?.CpuName ?? "Unknown CPU";
        _baseSpecs = CpuSpecs.Read(_sensors?.Identity, cpuName);

        // The limit readers need both admin rights and the driver, and only AMD and Intel have a
        // reader.
        _canReadLimits = admin && pawnIo && _baseSpecs.Vendor is "AMD" or "Intel";
        TryOpenLimitReaders();
        // When neither reader opened, retries run every 3 s for up to 60 s from the loop.
        if (_canReadLimits && _smu is null && _intel is null)
        {
            _retryLimitsUntil = DateTime.Now + LimitRetryWindow;
            _nextLimitRetry = DateTime.Now + LimitRetryInterval;
        }

        try { _os = new WindowsCounters(); } catch { _os = null; }

        // Sensor values are only trusted with admin rights, the driver and a detected CPU.
        _sensorsUsable = admin && pawnIo && _sensors?.HasCpu == true;

        _status = new MonitorStatus(
            CpuName: cpuName,
            IsAdmin: admin,
            DriverInstalled: pawnIo,
            SensorsAvailable: _sensorsUsable,
            SmuAvailable: false,
            IntelMsrAvailable: false,
            OsCountersAvailable: _os?.Available ?? false,
            Error: sensorError,
            Specs: _baseSpecs);

        // CurrentStatus adds whatever the limit readers opened above already report.
        return CurrentStatus();
    }

    private void TryOpenLimitReaders()
    {
        // When _canReadLimits is set, the vendor is AMD or Intel, so the else branch is Intel.
        if (!_canReadLimits || _baseSpecs is null) return;
        if (_baseSpecs.Vendor == "AMD")
        {
            // ??= keeps a reader that is already open, so retries only try what is still missing.
            _smu ??= AmdSmuReader.TryCreate();
        }
        else
        {
            _intel ??= IntelLimitReader.TryCreate();
        }
    }

    private void RetryLimitReadersIfDue()
    {
        // Does nothing when no retry window is open or the next attempt is not yet due.
        if (_retryLimitsUntil is not { } deadline || DateTime.Now < _nextLimitRetry) return;

        TryOpenLimitReaders();
        if (_smu is not null || _intel is not null)
        {
            _retryLimitsUntil = null;
            // Publishes again so listeners see the reader's availability and the TDP from the
            // chip.
            PublishStatus(CurrentStatus());
            return;
        }

        // A failed attempt past the 60 s deadline closes the window for good.
        if (DateTime.Now >= deadline)
        {
            _retryLimitsUntil = null;
            return;
        }

        _nextLimitRetry = DateTime.Now + LimitRetryInterval;
    }

    /// <summary>Refresh the status with anything learned from hardware (TDP reported by the chip).</summary>
    private MonitorStatus CurrentStatus()
    {
        var specs = _baseSpecs;
        if (_smu is not null)
        {
            // TdpW is the PPT limit divided by 1.35, so a 142 W PPT gives 105 W. With no PPT, TdpW
            // and TdpSource become null and replace the base values.
            var ppt = _smu.Read()?.PptLimit;
            var smuVersion = _smu.SmuVersion;
            // Firmware joins the SMU version, the table version as six hex digits and the base
            // firmware with " · ". The null SMU part is dropped.
            specs = specs with
            {
                Firmware = string.Join(" · ", new[]
                {
                    smuVersion != null ? "SMU " + smuVersion : null,
                    $"PM table 0x{_smu.TableVersion:X6}",
                    specs.Firmware,
                }.Where(s => s != null)),
                TdpW = ppt is null ? null : Math.Round(ppt.Value / 1.35),
                TdpSource = ppt is null ? null : $"estimated from PPT limit {ppt.Value:0} W",
            };
        }
        else if (_intel?.TryReadTdpW() is double intelTdp)
        {
            specs = specs with { TdpW = intelTdp, TdpSource = "reported by CPU" };
        }

        // _status is set by the non-demo Initialize before any caller reaches here.
        return _status! with
        {
            SmuAvailable = _smu is not null,
            IntelMsrAvailable = _intel is not null,
            Specs = specs,
        };
    }

    private MonitorStatus? _status;
    private CpuSpecs? _baseSpecs;
    private static readonly TimeSpan LimitRetryWindow = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LimitRetryInterval = TimeSpan.FromSeconds(3);
    private bool _canReadLimits;
    private DateTime? _retryLimitsUntil;
    private DateTime _nextLimitRetry;
    private bool _sensorsUsable;

    private Sample TakeSample()
    {
        // Without sensors, a snapshot with no readings and all values null stands in.
        var cpu = _sensors?.Read() ?? new CpuSnapshot("Unknown CPU", null,
            Array.Empty<SensorReading>(), Array.Empty<CoreReading>(),
            null, null, null, null, null, null, null);

        if (!_sensorsUsable)
        {
            // We could not trust the temperature sensors, so do not invent values —
            // but load comes from Windows and is available regardless.
            cpu = new CpuSnapshot(cpu.Name, null,
                Array.Empty<SensorReading>(), Array.Empty<CoreReading>(),
                cpu.TotalLoad, cpu.MaxThreadLoad,
                null, null, null, null, null);
        }

        // Null unless an SMU reader is open, which also decides the thermal limit below.
        var limits = _smu?.Read();

        // Demo mode replaces both the snapshot and the limits.
        if (_demo is not null)
        {
            (cpu, limits) = _demo.Next(DateTime.Now);
        }

        // Attach per-core temperatures where we can tell which slot is which core;
        // where we cannot, leave them out rather than show per-core values equal
        // to the package value.
        var coreTemps = _smu?.CoreTempSlots;
        if (coreTemps is not null && cpu.Cores.Count > 0)
        {
            // The mapper returns null until slot count and values settle, and after it gives up.
            // perCore[i] lines up with cpu.Cores[i].
            var perCore = _coreTemps.Map(coreTemps, cpu.Cores.Count, cpu.PackageTemp);
            if (perCore is not null)
            {
                var readings = cpu.Cores.Select((c, i) => new SensorReading($"Core #{c.Index}", perCore[i]));
                cpu = cpu with { Temperatures = [.. cpu.Temperatures, .. readings] };
            }
        }

        var intel = _intel?.Read();
        var os = _os?.Read() ?? new OsCounters(null, null, null, null);

        double thermal;
        // The thermal limit is chosen in this order: user override, then the SMU thermal limit,
        // then Intel TjMax, then a value based on the CPU name.
        if (_settings.ThermalLimitOverrideC is double o) thermal = o;
        else if (limits is not null) thermal = limits.ThmLimit;
        else thermal = cpu.IntelTjMax ?? DefaultThermalLimit(cpu.Name);

        var result = ThrottleDetector.Evaluate(cpu, limits, intel, os, thermal, _settings.LimitThresholdPercent);
        var now = DateTime.Now;
        // A sample counts as throttled when any reason bit is set. The estimator only learns its
        // reference clock from samples that are not throttled.
        var perf = _estimator.Observe(now, cpu, result.Reasons != 0);
        return new Sample(now, cpu, limits, intel, os, thermal, result, perf);
    }

    /// <summary>
    /// Traced: an Intel name gives 100. "Ryzen 7 5800X3D" contains " 5" and gives 90. An X3D name
    /// without " 5" gives 89. Any other name gives 95.
    /// </summary>
    public static double DefaultThermalLimit(string cpuName)
        => cpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? 100
         : cpuName.Contains("X3D", StringComparison.OrdinalIgnoreCase) ? (cpuName.Contains(" 5") ? 90 : 89)
         : 95;

    private static bool IsAdministrator()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    public void Dispose()
    {
        // Makes a second Dispose a no-op.
        if (_disposed) return;
        _disposed = true;
        // Cancelling first lets the loop leave its delay. The wait is capped at 2 s, and any
        // exception from the task is ignored.
        _cts.Cancel();
        try { _loop?.Wait(2000); } catch { }
        // The error watcher is closed before the end record is written and the recorder is
        // disposed.
        _whea?.Dispose();
        _recorder?.WriteEnd(DateTime.Now);
        _recorder?.Dispose();
        _smu?.Dispose();
        _intel?.Dispose();
        _os?.Dispose();
        _sensors?.Dispose();
        _cts.Dispose();
    }
}
