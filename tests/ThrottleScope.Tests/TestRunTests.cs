/*
 * Exercises TestRunTracker and TestRunLog. Samples and WHEA errors are counted only inside a run's
 * time span. A finished run is summarised, given a suggested verdict, written once to the CSV
 * ledger and read back. A run cut short is replayed from recorded samples up to a given end.
 */
using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class TestRunTests
{
    private static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Core 1 is fully loaded at the given clock. Core 2 runs at 50% load with an effective clock
    /// 200 MHz higher and a VID of 0, so it must not sway the loaded clock.
    /// </summary>
    private static CpuSnapshot Busy(double temp, double clock, double? vid = 1.3) =>
        Cpu(temp: temp, power: 100, load: 100, cores: [new CoreReading(1, clock, clock, 10, vid, 100), new CoreReading(2, clock, clock + 200, 10, 0, 50)]);

    [Fact]
    public void TrackerSummarisesTheRunAndSuggestsAVerdict()
    {
        var tracker = new TestRunTracker(new TestRun(Guid.NewGuid(), "OC", "", T0));
        // This sample is before the run starts, so its 99° reading is not the peak.
        tracker.Observe(Sample(T0.AddSeconds(-1), cpu: Busy(99, 1000)), Second);   // before the run
        tracker.Observe(Sample(T0.AddSeconds(1), ThrottleReason.Thermal, Busy(80, 4000)), Second);
        // With no VID in this sample, the peak VID stays the earlier 1.3.
        tracker.Observe(Sample(T0.AddSeconds(2), cpu: Busy(85, 4200, vid: null)), Second);
        Assert.Equal(RunResult.Passed, tracker.SuggestedResult);

        // An error inside the run on core 5 turns the verdict to Failed; the next error is before
        // the start and is ignored.
        tracker.AddError(new WheaError(T0.AddSeconds(2), 19, "Corrected CPU error", 8, 5, ""));
        tracker.AddError(new WheaError(T0.AddSeconds(-5), 19, "Corrected CPU error", 2, 2, ""));
        var s = tracker.Summary(T0.AddSeconds(10));

        Assert.Equal(RunResult.Failed, tracker.SuggestedResult);
        Assert.Equal(TimeSpan.FromSeconds(10), s.Duration);
        Assert.Equal(85, s.PeakTempC);
        Assert.Equal(1.3, s.PeakVid);
        // Only the fully loaded core counts towards the loaded clock.
        Assert.Equal(4100, s.AvgLoadedEffectiveClockMhz);
        // One throttled sample at a 1-second interval gives one second throttled.
        Assert.Equal(Second, s.Throttled);
        Assert.Equal(1, s.WheaErrors);
        Assert.Equal([5], s.ErrorCores);
    }

    [Fact]
    public void LedgerAppendsAFinishedRunOnceAndReadsItBack()
    {
        var path = TempFile("test-runs.csv");
        // The label has a comma and quotes and the notes a newline, to test CSV quoting.
        var tracker = new TestRunTracker(new TestRun(Guid.NewGuid(), "Prime95, \"small\"", "line 1\nline 2", T0, RecordingPath: @"C:\rec.tsrec"));
        TestRunLog.Append(tracker.Run, path);                       // still open: not logged
        Assert.False(File.Exists(path));

        tracker.Observe(Sample(T0.AddSeconds(1), cpu: Busy(80, 4000)), Second);
        var run = tracker.Finish(T0.AddMinutes(5), RunResult.Passed);
        TestRunLog.Append(run, path);
        // The second append of the same run adds nothing.
        TestRunLog.Append(run, path);

        var read = Assert.Single(TestRunLog.ReadAll(path));
        Assert.Equal(TestRunLog.Header, File.ReadLines(path).First());
        Assert.Equal(run.Id, read.Id);
        Assert.Equal("Prime95, \"small\"", read.Label);
        // The newline in the notes is stored as a space.
        Assert.Equal("line 1 line 2", read.Notes);
        Assert.Equal(T0.AddMinutes(5), read.End);
        Assert.Equal(RunResult.Passed, read.Result);
        Assert.Equal(80, read.Summary!.PeakTempC);
        Assert.Equal(TimeSpan.FromMinutes(5), read.Summary.Duration);
        Assert.Equal(@"C:\rec.tsrec", read.RecordingPath);
    }

    [Fact]
    public void ReplayRebuildsAnInterruptedRunUpToItsEnd()
    {
        // The run starts one second after the first sample; the temperatures climb 70 to 75.
        var run = new TestRun(Guid.NewGuid(), "Cinebench", "", T0.AddSeconds(1));
        var samples = Enumerable.Range(0, 6).Select(i => Sample(T0.AddSeconds(i), cpu: Busy(70 + i, 4000))).ToList();
        WheaError[] errors = [new(T0.AddSeconds(2), 19, "", null, 3, ""), new(T0.AddSeconds(5), 19, "", null, 4, "")];

        // Ending at T0 + 3 s keeps samples 1 to 3 (peak 73) and the error at +2 on core 3, and
        // drops the error at +5.
        var replayed = TestRunTracker.Replay(run, samples, errors, Second, T0.AddSeconds(3), RunResult.Crashed);

        Assert.Equal(RunResult.Crashed, replayed.Result);
        Assert.Equal(T0.AddSeconds(3), replayed.End);
        Assert.Equal(73, replayed.Summary!.PeakTempC);
        Assert.Equal([3], replayed.Summary.ErrorCores);
        Assert.Equal(TimeSpan.FromSeconds(2), replayed.Summary.Duration);
    }
}
