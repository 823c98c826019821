/*
 * Covers the session recording file: crash detection from an unfinished recording plus system
 * events, finding the previous session's file, loading a file cut off mid-write, rejecting foreign
 * formats, and deleting old recordings. Some tests use the real recordings folder and delete their
 * own files afterwards.
 */
using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class RecordingTests
{
    private static RecordingHeader Header(int version = RecordingFormat.Version) =>
        new(RecordingFormat.FormatName, version, T0, "Test CPU", false);

    /// <summary>
    /// The recording's last sample is at T0 + 10 min, and there is no clean end unless one is
    /// passed.
    /// </summary>
    private static Recording Rec(DateTime? cleanEnd, int version = RecordingFormat.Version, params TestRun[] runs) =>
        new("rec.tsrec", Header(version), [], [Sample(T0), Sample(T0.AddMinutes(10))], false, [], runs, cleanEnd);

    [Fact]
    public void CrashIsMatchedToASystemEventAroundTheLastSample()
    {
        var open = new TestRun(Guid.NewGuid(), "open", "", T0.AddMinutes(1));
        var closed = new TestRun(Guid.NewGuid(), "closed", "", T0, T0.AddMinutes(1), RunResult.Passed);
        var last = T0.AddMinutes(10);
        // The first event is 5 minutes before the last sample and so outside the window; the other
        // two are 2 and 3 minutes after it.
        SystemCrashEvent[] events =
        [
            new(last.AddMinutes(-5), "EventLog", 6008, "too early"),
            new(last.AddMinutes(2), "Microsoft-Windows-Kernel-Power", 41, "power"),
            new(last.AddMinutes(3), "Microsoft-Windows-WER-SystemErrorReporting", 1001, "bugcheck"),
        ];

        // Of the two runs, only "open" has no end, so it is the run in progress.
        var report = CrashCheck.Evaluate(Rec(null, RecordingFormat.Version, closed, open), events);

        Assert.NotNull(report);
        Assert.Equal(1001, report.Event.EventId);
        Assert.Equal(last, report.LastSample);
        Assert.Equal(open, report.RunInProgress);
        Assert.Equal("Windows crashed (blue screen)", CrashCheck.Describe(report.Event));
        // A clean end, a version-1 file or no event in the window give no report.
        Assert.Null(CrashCheck.Evaluate(Rec(last), events));
        Assert.Null(CrashCheck.Evaluate(Rec(null, version: 1), events));
        Assert.Null(CrashCheck.Evaluate(Rec(null), events.Take(1)));
    }

    [Fact]
    public void PreviousSessionIsTheNewestEarlierRecordingButNotTheCurrentOne()
    {
        // A unique name keeps this file from clashing with real recordings in the shared folder.
        var path = Path.Combine(RecordingFormat.Folder, $"session-{Guid.NewGuid():N}.tsrec");
        using (var writer = new RecordingWriter(path, Header()))
        {
            writer.Write(Sample(T0));
            writer.WriteEnd(T0.AddMinutes(1));
        }
        // Set a second ahead so the file just written counts as earlier than the current session.
        var sessionStart = DateTime.Now.AddSeconds(1);

        var (report, previous) = CrashCheck.CheckPreviousSession(sessionStart, "current.tsrec");
        Assert.Null(report);
        Assert.Equal(path, previous!.Path);
        Assert.Equal(T0.AddMinutes(1), previous.CleanEnd);

        // When the current session is that same file, it is not its own previous session.
        Assert.Equal((null, null), CrashCheck.CheckPreviousSession(sessionStart, path));
        File.Delete(path);
    }

    [Fact]
    public void RecordingCutOffMidWriteStillLoadsMarkedTruncated()
    {
        var path = TempFile("cut.tsrec");
        using (var writer = new RecordingWriter(path, Header()))
        {
            writer.Write(Sample(T0));
            // The flush puts the first sample on disk before the rest, so it survives the cut
            // below.
            writer.Flush();
            for (var i = 1; i <= 20; i++) writer.Write(Sample(T0.AddSeconds(i)));
        }
        var whole = RecordingReader.Load(path);
        Assert.False(whole.Truncated);
        Assert.Null(whole.CleanEnd);
        Assert.Equal(21, whole.Samples.Count);

        var bytes = File.ReadAllBytes(path);
        // Dropping the last 40 bytes leaves a partial final record.
        File.WriteAllBytes(path, bytes[..^40]);
        var cut = RecordingReader.Load(path);

        Assert.True(cut.Truncated);
        Assert.Equal(whole.Header, cut.Header);
        Assert.InRange(cut.Samples.Count, 1, 20);
        Assert.Equal(T0, cut.Samples[0].Time);
    }

    [Fact]
    public void FileOfAnotherFormatIsRejected()
    {
        var path = TempFile("other.tsrec");
        // The writer produces a well-formed file whose format name is wrong.
        using (new RecordingWriter(path, Header() with { Format = "something else" })) { }
        Assert.Throws<InvalidDataException>(() => RecordingReader.Load(path));

        File.WriteAllText(path, "no header at all");
        Assert.Throws<InvalidDataException>(() => RecordingReader.Load(path));
    }

    [Fact]
    public void RecordingsOlderThanTheRetentionAreDeleted()
    {
        Directory.CreateDirectory(RecordingFormat.Folder);
        var old = Path.Combine(RecordingFormat.Folder, "old.tsrec");
        var recent = Path.Combine(RecordingFormat.Folder, "recent.tsrec");
        var other = Path.Combine(RecordingFormat.Folder, "old.txt");
        foreach (var f in new[] { old, recent, other }) File.WriteAllText(f, "");
        // The .tsrec file and the .txt file are equally old, but only .tsrec files fall under the
        // retention rule.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        File.SetLastWriteTime(other, DateTime.Now.AddDays(-8));

        RecordingFormat.DeleteOlderThan(7);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(other));
        File.Delete(recent);
        File.Delete(other);
    }
}
