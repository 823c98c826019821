using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class ThrottleDetectorTests
{
    private static readonly OsCounters NoOs = new(null, null, null, null);

    [Fact]
    public void DemoBusyPhaseIsJudgedThermal()
    {
        var demo = new DemoSource();
        var start = DateTime.Now;
        (CpuSnapshot cpu, SmuLimits smu) = demo.Next(start);
        var idle = ThrottleDetector.Evaluate(cpu, smu, null, NoOs, smu.ThmLimit, 98);
        // The busy phase starts 30 s into the cycle; the die needs a couple of dozen ticks to
        // reach the limit.
        for (var i = 0; i < 40; i++) (cpu, smu) = demo.Next(start.AddSeconds(31 + i));
        var busy = ThrottleDetector.Evaluate(cpu, smu, null, NoOs, smu.ThmLimit, 98);

        Assert.Same(ThrottleResult.None, idle);
        Assert.Equal(ThrottleReason.Thermal, busy.Reasons);
        Assert.Equal(["THM"], busy.Labels);
    }

    [Fact]
    public void SmuLimitsNearTheirThresholdGivePowerAndCurrent()
    {
        // 90% of each limit: PPT 127.8 of 142 counts, TDC 85 of 95 doesn't, EDC 126 of 140 does.
        var smu = new SmuLimits(127.8, 142, 85, 95, 126, 140, 70, 90);
        var r = ThrottleDetector.Evaluate(Cpu(temp: 99), smu, null, NoOs, 95, 90);

        Assert.Equal(ThrottleReason.Power | ThrottleReason.Current, r.Reasons);
        Assert.Equal(["PPT", "EDC"], r.Labels);
        // With SMU data the package temperature is not compared with the thermal limit.
        Assert.DoesNotContain("Temp", r.Labels);
    }

    [Fact]
    public void WithoutSmuThePackageTemperatureWithinOneDegreeIsThermal()
    {
        Assert.Equal(ThrottleReason.Thermal, ThrottleDetector.Evaluate(Cpu(temp: 94), null, null, NoOs, 95, 98).Reasons);
        Assert.Same(ThrottleResult.None, ThrottleDetector.Evaluate(Cpu(temp: 93.9), null, null, NoOs, 95, 98));
    }

    [Fact]
    public void IntelLimitReasonBitsGiveTheirReasons()
    {
        // Perf limit reasons: PROCHOT (bit 0), PL1 (bit 10), VR TDC (bit 7); package status:
        // PROCHOT (bit 2) again.
        var intel = new IntelLimitStatus((1UL << 0) | (1UL << 10) | (1UL << 7), 1UL << 2);
        var r = ThrottleDetector.Evaluate(Cpu(temp: 50, power: 125), null, intel, NoOs, 100, 98);

        Assert.Equal(ThrottleReason.Prochot | ThrottleReason.Power | ThrottleReason.Current, r.Reasons);
        Assert.Equal(["PL1", "VR TDC", "PROCHOT"], r.Labels);
        Assert.Contains("PL1 (long-term power limit) at 125", r.Detail);
        Assert.Contains("Package PROCHOT", r.Detail);
    }

    [Fact]
    public void OsCountersGiveFirmwareAndAcpiPassive()
    {
        var cpu = Cpu(temp: 50);
        var r = ThrottleDetector.Evaluate(cpu, null, null, new OsCounters(80, 70, 50, 3), 95, 98);
        Assert.Equal(ThrottleReason.Firmware | ThrottleReason.AcpiPassive, r.Reasons);
        // A passive limit below 100% hides the zone's throttle code.
        Assert.Equal(["Perf limit", "ACPI passive"], r.Labels);

        var zone = ThrottleDetector.Evaluate(cpu, null, null, new OsCounters(99, 100, 100, 2), 95, 98);
        Assert.Equal(["ACPI zone"], zone.Labels);
        Assert.Same(ThrottleResult.None, ThrottleDetector.Evaluate(cpu, null, null, new OsCounters(100, 100, 100, 0), 95, 98));
    }
}
