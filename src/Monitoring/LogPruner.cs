using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Deletes rows older than the retention window from the session logs, which would otherwise
/// grow without bound. A zero retention keeps everything.
/// </summary>
public static class LogPruner
{
    /// <summary>Rewrites <paramref name="path"/> without rows whose date column is older than <paramref name="days"/>; returns rows removed.</summary>
    public static int Prune(string path, int days, int dateColumn, DateTime now)
    {
        if (days <= 0 || !File.Exists(path)) return 0;
        try
        {
            var cutoff = now.AddDays(-days);
            var lines = File.ReadAllLines(path);
            if (lines.Length <= 1) return 0;
            var kept = new System.Collections.Generic.List<string> { lines[0] };
            int removed = 0;
            foreach (var line in lines.Skip(1))
            {
                var fields = TestRunLog.SplitCsv(line);
                // Rows with too few fields or an unparseable date are kept, never deleted.
                if (fields.Count > dateColumn && DateTime.TryParse(fields[dateColumn], CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
                    && when < cutoff)
                    removed++;
                else
                    kept.Add(line);
            }
            if (removed > 0)
            {
                // Write-then-move so a crash mid-write can't truncate the log.
                var tmp = path + ".tmp";
                File.WriteAllLines(tmp, kept, new System.Text.UTF8Encoding(false));
                // Overwrite is on, so the move replaces the original log.
                File.Move(tmp, path, true);
            }
            return removed;
        }
        catch { return 0; }
    }

    /// <summary>Both logs. Best-effort throughout.</summary>
    public static void PruneLogs(int days, DateTime now)
    {
        // The event log keeps its date in column 0, the test-run log in column 1.
        Prune(ThrottleEventTracker.LogPath, days, 0, now);
        Prune(TestRunLog.DefaultPath, days, 1, now);
    }

    /// <summary>Bytes used by the session-log folder.</summary>
    public static long FolderSize(string folder)
    {
        try
        {
            // A missing folder counts as zero bytes, and so does any error while enumerating.
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch { return 0; }
    }
}
