using System.IO;
using System.Text.Json;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Stored as indented JSON in settings.json. Property initializers act as defaults for keys missing
/// from the file.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Per-user local application data, shared by Load and Save.
    /// </summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThrottleScope");
    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    public int IntervalMs { get; set; } = 1000;
    public int WindowMinutes { get; set; } = 10;
    /// <summary>Manual override (°C) for the CPU thermal limit. Null means no override.</summary>
    public double? ThermalLimitOverrideC { get; set; }
    public double LimitThresholdPercent { get; set; } = 98;
    public bool CloseToTray { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool NotifyThrottling { get; set; } = true;
    public bool NotifyHardwareErrors { get; set; } = true;
    public bool AlwaysOnTop { get; set; }
    public bool ElapsedTimeAxis { get; set; }
    public int LogRetentionDays { get; set; } = 365;
    public bool SpecsExpanded { get; set; } = true;
    public bool ReadingsExpanded { get; set; } = true;
    /// <summary>Whether monitoring sessions are recorded.</summary>
    public bool RecordSessions { get; set; } = true;
    public int RecordingRetentionDays { get; set; } = 7;
    /// <summary>Selected graph metric (GraphMetric enum name).</summary>
    public string GraphMetric { get; set; } = "Temperature";
    /// <summary>Identity of the log a crash report has already been generated for.</summary>
    public string? CrashReportedFor { get; set; }

    public static AppSettings Load()
    {
        try
        {
            // A literal JSON null yields defaults. Stored values are not range-checked, so
            // IntervalMs and the other settings return exactly as written.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { /* fall through to defaults */ }
        // A missing, unreadable or malformed file gives defaults without reporting an error.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Required before the first save and harmless when the folder already exists.
            Directory.CreateDirectory(DataFolder);
            // Failures are dropped silently, so changes can be lost and the next launch sees the
            // previous file.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* persistence is best-effort */ }
    }
}
