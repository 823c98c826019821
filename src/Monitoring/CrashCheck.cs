using System.IO;

namespace ThrottleScope.Monitoring;

/// <summary>An unclean session ended with a system event that fits: the PC rebooted without shutting down cleanly.</summary>
public sealed record CrashReport(string RecordingPath, DateTime LastSample, SystemCrashEvent Event, TestRun? RunInProgress);

/// <summary>
/// A .tsrec with no CleanEnd is a session that ended without saying goodbye: power cut, kernel freeze,
/// or the Stop dialog left open. The Event Log from around the same instant becomes the “why” - a bugcheck,
/// or an unexpected reboot. Only crashes, that is deliberately not “how it shut down”: an update restart or
/// a shutdown that was hung too long is unclean too, but no crash, so no panel.
/// </summary>
public static class CrashCheck
{
    /// <summary>
    /// The match runs from one minute before the last sample to this window after it, so a reboot
    /// event logged at a later boot up to 12 hours on still matches.
    /// </summary>
    public static readonly TimeSpan MatchWindow = TimeSpan.FromHours(12);

    /// <summary>
    /// Null when it was a clean session, or when no event from around the last sample says what happened -
    /// no panel without knowledge.
    /// </summary>
    public static CrashReport? Evaluate(Recording recording, IEnumerable<SystemCrashEvent> events)
    {
        // An empty recording returns before Samples[^1] is read below.
        if (recording.CleanEnd is not null || recording.Samples.Count == 0) return null;
        //No status at all (recording v1): the file does not show clean or unclean, no panel
        if (recording.Header is not { Version: >= 2 }) return null;

        var last = recording.Samples[^1].Time;
        // Event 1001 wins over every other event in the window, even a later one; among equals the
        // earliest is taken.
        var evt = events
            .Where(e => e.Time >= last.AddMinutes(-1) && e.Time <= last + MatchWindow)
            //A bugcheck says the most directly what happened, 1001 before Kernel-Power
            .OrderBy(e => e.EventId == 1001 ? 0 : 1)
            .ThenBy(e => e.Time)
            .FirstOrDefault();
        if (evt is null) return null;

        // The run with no End is the one that was cut off; null when every run was closed.
        return new CrashReport(recording.Path, last, evt, recording.Runs.LastOrDefault(r => r.End is null));
    }

    /// <summary>
    /// The newest recording created before this session; without a CleanEnd the previous session did not end cleanly.
    /// Everything goes inside one try/catch: the panel is convenience, the monitoring is not allowed to pay for it.
    /// </summary>
    public static (CrashReport? Report, Recording? Previous) CheckPreviousSession(DateTime sessionStart, string currentPath)
    {
        try
        {
            if (!Directory.Exists(RecordingFormat.Folder)) return (null, null);
            // The current file is excluded and only files created before this session count; the
            // newest of those is the previous session.
            var previousFile = new DirectoryInfo(RecordingFormat.Folder).GetFiles("session-*" + RecordingFormat.Extension)
                .Where(f => !string.Equals(f.FullName, currentPath, StringComparison.OrdinalIgnoreCase))
                .Where(f => f.CreationTime < sessionStart)
                .OrderByDescending(f => f.CreationTime)
                .FirstOrDefault();
            if (previousFile is null) return (null, null);

            var previous = RecordingReader.Load(previousFile.FullName);
            if (previous.CleanEnd is not null || previous.Samples.Count == 0) return (null, previous);
            // The one-minute lead matches the lower edge of the window in Evaluate.
            var events = SystemEventLog.ReadCrashEvents(previous.Samples[^1].Time.AddMinutes(-1));
            return (Evaluate(previous, events), previous);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>Description for the panel and the toast.</summary>
    public static string Describe(SystemCrashEvent e) => e.EventId switch
    {
        1001 => "Windows crashed (blue screen)",
        41   => "Windows restarted without shutting down cleanly",
        6008 => "the previous shutdown was unexpected",
        _    => e.Description,
    };
}
