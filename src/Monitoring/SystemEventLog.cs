using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Reads the parts of the Windows System event log that matter while stressing: WHEA errors and
/// the crash evidence left behind by a failed run.
///
/// The channel is queried directly, which also reaches back in time and keeps the event XML.
/// </summary>
public static class SystemEventLog
{
    private const string WheaQuery = "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger']]]";

    /// <summary>
    /// SystemTime is compared in UTC, so local times are converted and written with a Z suffix. The
    /// invariant culture keeps the digits and separators from following the user's locale. A local
    /// 14:00 at UTC+2 becomes '…T12:00:00.000Z'.
    /// </summary>
    private static string Since(DateTime time)
        => $"TimeCreated[@SystemTime>='{time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}']";

    /// <summary>
    /// Parses one WHEA System event from its XML, passing along the formatted description when the
    /// provider metadata is available.
    /// </summary>
    public static WheaError ToWhea(EventRecord record, Func<int, int?> apicToCore)
    {
        string? description = null;
        try { description = record.FormatDescription(); }
        catch { /* provider metadata absent; the XML still carries the raw fields */ }

        return WheaParser.Parse(record.ToXml(), record.TimeCreated ?? DateTime.Now, record.Id,
                                apicToCore, description);
    }

    /// <summary>WHEA records written since the given time.</summary>
    public static List<WheaError> ReadWhea(DateTime since, Func<int, int?> apicToCore) =>
        Read($"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and {Since(since)}]]",
             record => ToWhea(record, apicToCore));

    /// <summary>
    /// Reads the crash evidence written since the given time, oldest first: Kernel-Power 41, the
    /// EventLog 6008 "unexpected shutdown" marker and WER 1001 (BugCheck and hang reports).
    /// </summary>
    public static List<SystemCrashEvent> ReadCrashEvents(DateTime since)
    {
        var events = new List<SystemCrashEvent>();

        (string provider, int id)[] sources =
        [
            ("Microsoft-Windows-Kernel-Power", 41),
            ("EventLog", 6008),
            ("Microsoft-Windows-WER-SystemErrorReporting", 1001),
        ];

        foreach (var (provider, id) in sources)
        {
            string query = $"*[System[Provider[@Name='{provider}'] and EventID={id} and {Since(since)}]]";
            events.AddRange(Read(query, record =>
            {
                string? description = null;
                try { description = record.FormatDescription(); }
                catch { /* provider metadata absent; the EventID still says what it was */ }

                return new SystemCrashEvent(record.TimeCreated ?? DateTime.Now, provider, id,
                    description?.Trim() ?? $"{provider} event {id}");
            }));
        }

        // Each source is queried separately, so the list comes back grouped by source. The sort is
        // stable, so events with equal times keep source order.
        return events.OrderBy(e => e.Time).ToList();
    }

    /// <summary>Runs a query against the System log; a log that cannot be read yields an empty list.</summary>
    private static List<T> Read<T>(string query, Func<EventRecord, T> map)
    {
        var items = new List<T>();

        // EventLogException covers a missing log or malformed query; Unauthorized/Invalid cover the
        // access-denied cases without catching anything unrelated.
        try
        {
            // Only the three listed exception types are swallowed. Anything else thrown by map
            // propagates out, and records read before a swallowed exception are still returned.
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query));

            for (EventRecord? record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                // Each record is disposed right after mapping, so map must copy out whatever it
                // needs.
                using (record) items.Add(map(record));
            }
        }
        catch (Exception e) when (e is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
        }

        return items;
    }

    /// <summary>
    /// Live WHEA feed from the System log. Records that fail to decode are skipped.
    /// </summary>
    public sealed class WheaWatcher(Func<int, int?> apicToCore) : IDisposable
    {
        private EventLogWatcher? _watcher;

        public event Action<WheaError>? ErrorLogged;
        public bool Running => _watcher?.Enabled ?? false;

        /// <summary>Starts watching; returns false when the System log cannot be subscribed to.</summary>
        public bool Start()
        {
            try
            {
                _watcher = new EventLogWatcher(new EventLogQuery("System", PathType.LogName, WheaQuery));
                // The handler is attached before Enabled is set, so no record written once the
                // subscription starts is missed.
                _watcher.EventRecordWritten += (_, e) =>
                {
                    using EventRecord? record = e.EventRecord;
                    if (record is null) return;
                    // Exceptions from decoding and from ErrorLogged subscribers are both swallowed
                    // here.
                    try { ErrorLogged?.Invoke(SystemEventLog.ToWhea(record, apicToCore)); }
                    catch { /* decoding shouldn't take the watcher down */ }
                };
                _watcher.Enabled = true;
                return true;
            }
            catch (Exception e) when (e is EventLogException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A watcher that failed to enable is released, so Running reports false.
                _watcher?.Dispose();
                _watcher = null;
                return false;
            }
        }

        public void Dispose()
        {
            if (_watcher is null) return;

            // Disabling can throw if the log has gone away. Disposal still proceeds, and the null
            // check above makes a repeated Dispose a no-op.
            try { _watcher.Enabled = false; } catch { }
            _watcher.Dispose();
            _watcher = null;
        }
    }
}
