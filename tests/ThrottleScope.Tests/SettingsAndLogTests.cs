/*
 * Checks that settings survive a save and load through the real data folder, with a broken file
 * falling back to defaults. Also checks that log pruning removes only dated rows past the
 * retention and reaches both logs in the data folder.
 */
using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class SettingsAndLogTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBackAndABrokenFileGivesDefaults()
    {
        new AppSettings { IntervalMs = 500, ThermalLimitOverrideC = 85.5, CloseToTray = true, GraphMetric = "Power" }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal((500, 85.5, true, "Power"), (loaded.IntervalMs, loaded.ThermalLimitOverrideC, loaded.CloseToTray, loaded.GraphMetric));
        // A value never set comes back as its default of 365 days.
        Assert.Equal(365, loaded.LogRetentionDays);

        // Unparseable JSON makes Load return defaults (1000 ms) rather than throw.
        File.WriteAllText(Path.Combine(AppSettings.DataFolder, "settings.json"), "{ not json");
        Assert.Equal(1000, AppSettings.Load().IntervalMs);
        File.Delete(Path.Combine(AppSettings.DataFolder, "settings.json"));
    }

    [Fact]
    public void PrunerDropsOnlyRowsOlderThanTheRetention()
    {
        var path = TempFile("test-runs.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string[] rows = ["id,start", "a,2026-01-01T10:00:00", "b,2026-02-27T10:00:00", "c,not a date", "short"];
        File.WriteAllLines(path, rows);

        // A retention of 0 removes nothing.
        Assert.Equal(0, LogPruner.Prune(path, 0, 1, T0));
        // The date is in column 1. Against T0 (1 March 2026), only row a, from January, is older
        // than 30 days; an unparseable date and a short row are kept.
        Assert.Equal(1, LogPruner.Prune(path, 30, 1, T0));
        Assert.Equal(["id,start", "b,2026-02-27T10:00:00", "c,not a date", "short"], File.ReadAllLines(path));
        // The folder holds only this file, so its size equals the folder size.
        Assert.Equal(new FileInfo(path).Length, LogPruner.FolderSize(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void PruneLogsCoversBothDataFolderLogs()
    {
        Directory.CreateDirectory(AppSettings.DataFolder);
        File.WriteAllLines(ThrottleEventTracker.LogPath, [ThrottleEventTracker.CsvHeader, "2025-01-01T00:00:00,x", "2026-03-01T11:00:00,y"]);
        File.WriteAllLines(TestRunLog.DefaultPath, [TestRunLog.Header, "id,2025-01-01T00:00:00", "id,2026-03-01T11:00:00"]);

        // Each log keeps its header and the row one hour before T0; the 2025 row goes.
        LogPruner.PruneLogs(30, T0);

        Assert.Equal(2, File.ReadAllLines(ThrottleEventTracker.LogPath).Length);
        Assert.Equal(2, File.ReadAllLines(TestRunLog.DefaultPath).Length);
        File.Delete(ThrottleEventTracker.LogPath);
        File.Delete(TestRunLog.DefaultPath);
    }
}
