/*
 * Defines how a recording is stored: a header record, a line record whose Kind string tells which
 * payload field holds data, and the loaded Recording with its lists. RecordingFormat holds the
 * shared JSON options, file extension, format name and folder, plus a best-effort cleanup of old
 * recordings.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Loading fails unless the first header's Format equals RecordingFormat.FormatName.
/// </summary>
public sealed record RecordingHeader(
    string Format,
    int Version,
    DateTime Started,
    string CpuName,
    bool Demo);

/// <summary>One JSON object per line; exactly one of the payload fields is set.</summary>
public sealed record RecordLine(
    string Kind,
    RecordingHeader? Header = null,
    MonitorStatus? Status = null,
    Sample? Sample = null,
    WheaError? Error = null,
    TestRun? Run = null,
    DateTime? Time = null)
{
    /// <summary>
    /// These strings are stored in files, so renaming one makes older lines of that kind load as
    /// unknown and be skipped.
    /// </summary>
    public const string HeaderKind = "header";
    public const string StatusKind = "status";
    public const string SampleKind = "sample";
    public const string ErrorKind = "whea";
    public const string RunKind = "run";
    public const string EndKind = "end";
}

/// <summary>A loaded recording: the whole session, ready to navigate like a live one.</summary>
public sealed record Recording(
    string Path,
    RecordingHeader Header,
    IReadOnlyList<MonitorStatus> Statuses,
    IReadOnlyList<Sample> Samples,
    bool Truncated,
    IReadOnlyList<WheaError>? ErrorList = null,
    IReadOnlyList<TestRun>? RunList = null,
    DateTime? CleanEnd = null)
{
    /// <summary>
    /// Null lists read as empty, so callers never need null checks.
    /// </summary>
    public IReadOnlyList<WheaError> Errors => ErrorList ?? Array.Empty<WheaError>();
    public IReadOnlyList<TestRun> Runs => RunList ?? Array.Empty<TestRun>();
}

public static class RecordingFormat
{
    public const string Extension = ".tsrec";
    public const string FormatName = "ThrottleScope recording";
    /// <summary>2: WHEA errors and stress-test runs join the timeline.</summary>
    public const int Version = 2;

    public static string Folder => Path.Combine(AppSettings.DataFolder, "Recordings");

    /// <summary>
    /// Enums are written as names and null fields are left out, so a line holds only its Kind and
    /// the fields that are set.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Removes recordings older than <paramref name="days"/> by file time.</summary>
    public static void DeleteOlderThan(int days)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // With days = 7, files last written more than a week ago are deleted.
            var cutoff = DateTime.Now.AddDays(-days);
            foreach (var file in Directory.GetFiles(Folder, "*" + Extension))
            {
                if (File.GetLastWriteTime(file) >= cutoff) continue;
                // A file that cannot be deleted is skipped, so the rest are still tried.
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }
}
