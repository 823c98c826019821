/*
 * Runs the monitor in demo mode against its real recording folder, collecting published statuses
 * and samples until three samples arrive. It then disposes the monitor and checks that the
 * recording on disk matches what was published. The recording must have a demo header, a clean end
 * and one status.
 */
using ThrottleScope.Monitoring;

namespace ThrottleScope.Tests;

public class DemoSessionTests
{
    [Fact]
    public void DemoSessionIsPublishedRecordedAndEndedCleanly()
    {
        var statuses = new List<MonitorStatus>();
        var samples = new List<Sample>();
        var monitor = new MonitorService(new AppSettings { IntervalMs = 250 }, demo: true);
        // The handlers lock the lists because the monitor raises events while the test thread
        // polls the counts.
        monitor.StatusChanged += s => { lock (statuses) statuses.Add(s); };
        monitor.SampleReady += s => { lock (samples) samples.Add(s); };
        monitor.Start();
        // The 15-second deadline bounds the wait; at a 250 ms interval, three samples normally
        // come much sooner.
        var deadline = DateTime.Now.AddSeconds(15);
        while (DateTime.Now < deadline && samples.Count < 3) Thread.Sleep(50);
        // Disposing ends the session, which is what gives the recording the clean end checked
        // below.
        monitor.Dispose();

        Assert.True(samples.Count >= 3);
        Assert.Equal(DemoSource.CpuName, Assert.Single(statuses).CpuName);
        Assert.All(samples, s => Assert.Equal(8, s.Cpu.Cores.Count));

        var path = monitor.RecordingPath!;
        Assert.StartsWith(RecordingFormat.Folder, path);
        var recording = RecordingReader.Load(path);
        Assert.True(recording.Header.Demo);
        Assert.NotNull(recording.CleanEnd);
        Assert.False(recording.Truncated);
        Assert.Single(recording.Statuses);
        // Every published sample was written, in order, with nothing extra.
        Assert.Equal(samples.Select(s => s.Time), recording.Samples.Select(s => s.Time));
        Assert.Equal(samples[0].Cpu.PackageTemp, recording.Samples[0].Cpu.PackageTemp);
    }
}
