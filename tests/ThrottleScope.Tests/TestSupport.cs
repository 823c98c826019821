using System.Runtime.CompilerServices;
using ThrottleScope.Monitoring;

// The tests share one data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThrottleScope.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary folder before the
    /// engine reads it, so no test touches a real data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "throttlescope-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public static readonly DateTime T0 = new(2026, 3, 1, 12, 0, 0);

    public static string TempFile(string name) =>
        Path.Combine(AppSettings.DataFolder, "t-" + Guid.NewGuid().ToString("N"), name);

    public static CpuSnapshot Cpu(double? temp = 60, double? power = 50, double? load = 50,
        IReadOnlyList<CoreReading>? cores = null, IReadOnlyList<SensorReading>? temps = null) =>
        new("Test CPU", temp, temps ?? [], cores ?? [], load, load, power, 1.2, 4000, 3900, null);

    public static Sample Sample(DateTime time, ThrottleReason reasons = ThrottleReason.None, CpuSnapshot? cpu = null,
        PerfEstimate? perf = null) =>
        new(time, cpu ?? Cpu(), null!, null!, new OsCounters(null, null, null, null), 95,
            reasons == ThrottleReason.None ? ThrottleResult.None : new ThrottleResult(reasons, [reasons.ToString()], "detail"),
            perf);
}
