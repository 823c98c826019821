/*
 * Drives ThrottleEventTracker one sample at a time with a 1-second interval. It checks how an
 * event opens, merges reasons, survives a single clean sample and closes, and the CSV row it
 * appends. It also checks that a log with a different header is moved aside and that loss
 * estimates are averaged per event.
 */
using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class ThrottleEventTrackerTests
{
    private static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    [Fact]
    public void EventOpensExtendsClosesAndIsAppendedToTheCsv()
    {
        var path = TempFile("throttle-events.csv");
        var tracker = new ThrottleEventTracker(path);

        // The first throttled sample returns the new event; the following throttled sample returns
        // null and only extends it.
        var started = tracker.Process(Sample(T0, ThrottleReason.Thermal, Cpu(temp: 90)), Second);
        Assert.NotNull(started);
        Assert.Null(tracker.Process(Sample(T0.AddSeconds(1), ThrottleReason.Power, Cpu(temp: 92)), Second));
        // One clean sample doesn't end the event; a throttled one after it continues it.
        tracker.Process(Sample(T0.AddSeconds(2)), Second);
        tracker.Process(Sample(T0.AddSeconds(3), ThrottleReason.Thermal, Cpu(temp: 91)), Second);
        Assert.True(started.Ongoing);
        // Two clean samples in a row close the event.
        tracker.Process(Sample(T0.AddSeconds(4)), Second);
        tracker.Process(Sample(T0.AddSeconds(5)), Second);

        Assert.False(started.Ongoing);
        Assert.Equal(1, tracker.Count);
        // The event is dated one interval before its first throttled sample, so it spans T0 − 1 s
        // to T0 + 3 s, which is 4 seconds.
        Assert.Equal(T0.AddSeconds(-1), started.Start);
        Assert.Equal(TimeSpan.FromSeconds(4), tracker.TotalThrottled);
        // Reasons from every sample in the event are combined, as is the highest temperature.
        Assert.Equal(ThrottleReason.Thermal | ThrottleReason.Power, started.Reasons);
        Assert.Equal(92, started.PeakTemp);

        var lines = File.ReadAllLines(path);
        Assert.Equal(ThrottleEventTracker.CsvHeader, lines[0]);
        Assert.Equal("2026-03-01T11:59:59,2026-03-01T12:00:03,4.0,\"Thermal, Power limit\",\"Thermal, Power\",92.0,50.0,3900,,,,,\"detail\"",
            Assert.Single(lines.Skip(1)));
    }

    [Fact]
    public void FileWithAnotherHeaderIsSetAside()
    {
        var path = TempFile("throttle-events.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The existing file's header does not match CsvHeader.
        File.WriteAllText(path, "start,end,reasons\nold row\n");
        var tracker = new ThrottleEventTracker(path);
        tracker.Process(Sample(T0, ThrottleReason.Thermal), Second);
        tracker.Finish();

        // The new file holds the current header and one event row, written when Finish closes the
        // open event.
        Assert.Equal(2, File.ReadAllLines(path).Length);
        var aside = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.old.csv"));
        Assert.Equal("start,end,reasons", File.ReadLines(aside).First());
    }

    [Fact]
    public void EventLossIsAveragedOverItsEstimates()
    {
        var tracker = new ThrottleEventTracker(writeLog: false);
        // The sample without an estimate in the middle is left out: (20 + 10) / 2 = 15. Because
        // one estimate is approximate, the loss text is marked rough.
        var e = tracker.Process(Sample(T0, ThrottleReason.Thermal, perf: new PerfEstimate(4000, 5000, 20, false)), Second)!;
        tracker.Process(Sample(T0.AddSeconds(1), ThrottleReason.Thermal), Second);
        tracker.Process(Sample(T0.AddSeconds(2), ThrottleReason.Thermal, perf: new PerfEstimate(4500, 5000, 10, true)), Second);

        Assert.Equal(15, e.AvgLossPct);
        Assert.Equal(20, e.PeakLossPct);
        Assert.EndsWith("rough", e.LossText);
    }
}
