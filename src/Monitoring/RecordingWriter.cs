using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Writes a recording to disk as gzip-compressed newline-delimited JSON.
/// Lines are appended to a pending buffer and flushed in chunks, each chunk
/// appended to the file as its own gzip member. A flush failure (e.g. the
/// drive is gone) is swallowed — recording is best-effort and must not
/// disturb the live view — and the pending lines are dropped.
/// </summary>
public sealed class RecordingWriter : IDisposable
{
    public string FilePath { get; }
    private readonly object _lock = new();
    private readonly List<string> _pending = new();

    /// <summary>
    /// A crash loses at most this many buffered lines. Smaller values mean more gzip members and
    /// worse compression.
    /// </summary>
    public const int LinesPerChunk = 10;

    public RecordingWriter(string path, RecordingHeader header)
    {
        FilePath = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Add(new RecordLine(RecordLine.HeaderKind, Header: header));
        // Flushed at once so a session that dies early still leaves a file with its header.
        Flush();
    }

    public void Write(MonitorStatus status) =>
        Add(new RecordLine(RecordLine.StatusKind, Status: status));

    public void Write(Sample sample) =>
        Add(new RecordLine(RecordLine.SampleKind, Sample: sample));

    public void Write(WheaError error)
    {
        Add(new RecordLine(RecordLine.ErrorKind, Error: error));
        Flush();                                // WHEA lines are rare — keep the file current
    }

    /// <summary>A test run started (Run.End == null) or finished.</summary>
    public void Write(TestRun run)
    {
        Add(new RecordLine(RecordLine.RunKind, Run: run));
        Flush();
    }

    /// <summary>Clean-end marker — its absence in a later file means the session crashed.</summary>
    public void WriteEnd(DateTime time)
    {
        Add(new RecordLine(RecordLine.EndKind, Time: time));
        Flush();
    }

    private void Add(RecordLine line)
    {
        lock (_lock)
        {
            _pending.Add(JsonSerializer.Serialize(line, RecordingFormat.Json));
            if (_pending.Count >= LinesPerChunk) FlushUnderLock();
        }
    }

    public void Flush()
    {
        lock (_lock) FlushUnderLock();
    }

    private void FlushUnderLock()
    {
        if (_pending.Count == 0) return;
        try
        {
            // Each flush appends a complete gzip member, so the file is a chain of members.
            // FileShare.Read lets the reader open it while recording continues.
            using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var gz = new GZipStream(fs, CompressionLevel.Optimal);
            using var writer = new StreamWriter(gz, new UTF8Encoding(false));
            foreach (var line in _pending)
                writer.Write(line + "\n");
        }
        catch { }
        // Cleared even after a failed write, so the buffer can't grow while the drive is
        // unavailable.
        _pending.Clear();
    }

    /// <summary>Flushes, then copies the file — for exporting a live one-second recording.</summary>
    public void CopyTo(string destination)
    {
        lock (_lock)
        {
            FlushUnderLock();
            // Done under the lock so no flush appends to the file mid-copy. Unlike a flush, a
            // failed copy throws to the caller.
            File.Copy(FilePath, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Writes no end marker. Without an earlier WriteEnd, the file loads with no CleanEnd.
    /// </summary>
    public void Dispose() => Flush();
}
