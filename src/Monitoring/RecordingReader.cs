using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Reads a recording line by line. Tolerant of a truncated final line (a
/// recording cut off after a crash still loads) — the recording's Truncated
/// flag is set and everything before the cut is used. Reads the gzip-compressed
/// NDJSON that <see cref="RecordingWriter"/> writes.
/// </summary>
public static class RecordingReader
{
    public static Recording Load(string path)
    {
        RecordingHeader? header = null;
        var statuses = new List<MonitorStatus>();
        var samples = new List<Sample>();
        var errors = new List<WheaError>();
        var runs = new List<TestRun>();
        DateTime? cleanEnd = null;
        bool truncated = false;

        // ReadWrite sharing is needed to open a file the writer still holds open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var reader = new StreamReader(gz, Encoding.UTF8);
        while (true)
        {
            string? line;
            // A gzip member cut off mid-write fails here. Everything read before it is kept.
            try { line = reader.ReadLine(); }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                truncated = true;            // a cut-off compressed stream (crash mid-write)
                break;
            }
            if (line == null) break;
            if (line.Length == 0) continue;
            RecordLine? rec;
            try { rec = JsonSerializer.Deserialize<RecordLine>(line, RecordingFormat.Json); }
            catch (JsonException) { truncated = true; continue; }
            switch (rec?.Kind)
            {
                case RecordLine.HeaderKind:
                    // Only the first header counts.
                    header ??= rec.Header;
                    break;
                case RecordLine.StatusKind:
                    if (rec.Status != null) statuses.Add(rec.Status);
                    break;
                case RecordLine.SampleKind:
                    if (rec.Sample != null) samples.Add(rec.Sample);
                    break;
                case RecordLine.ErrorKind:
                    if (rec.Error != null) errors.Add(rec.Error);
                    break;
                case RecordLine.RunKind:
                    // A run is written once at its start and again when it ends.
                    if (rec.Run == null) break;
                    var at = runs.FindIndex(r => r.Id == rec.Run.Id);
                    // The finished run replaces its start line in place. The list keeps start
                    // order, and the latest state wins.
                    if (at >= 0) runs[at] = rec.Run; else runs.Add(rec.Run);
                    break;
                case RecordLine.EndKind:
                    // If several end markers appear, the last one wins.
                    cleanEnd = rec.Time;
                    break;
                default:
                    break;                     // unknown kind — skip, forward compatibility
            }
        }
        // A file without a header, or with one that names another format, is rejected here.
        if (header is not { Format: RecordingFormat.FormatName })
            throw new InvalidDataException("Not a ThrottleScope recording.");
        return new Recording(path, header, statuses, samples, truncated, errors, runs, cleanEnd);
    }
}
