/*
 * Unit-tests the sensor heuristics on hand-built snapshots: clock-stretch detection, throttling
 * loss estimates, choosing a temperature sensor per core, mapping SMU core temperature slots, and
 * grouping per-thread loads into cores. The expected numbers are traced in the comments below.
 */
using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class SensorRulesTests
{
    [Fact]
    public void StretchIsConfirmedOnTheThirdLoadedSampleAndResetByACleanOne()
    {
        var detector = new ClockStretchDetector();
        // Core 4 always runs at 4990 of 5000 MHz (99.8%), so only core 3 can be flagged; 4700 of
        // 5000 is 94%.
        CpuSnapshot Tick(double effective, double load = 100) =>
            Cpu(cores: [new CoreReading(3, 5000, effective, 10, 1.3, load), new CoreReading(4, 5000, 4990, 10, 1.3, 100)]);

        Assert.Empty(detector.Observe(Tick(4700)));
        Assert.Empty(detector.Observe(Tick(4700)));
        // Three loaded samples in a row below the ratio confirm the stretch on core 3.
        Assert.Equal([3], detector.Observe(Tick(4700)));
        // 4760 of 5000 is 95.2%.
        Assert.Empty(detector.Observe(Tick(4760)));          // not below 95%: the streak starts over
        Assert.Empty(detector.Observe(Tick(4700)));
        Assert.Empty(detector.Observe(Tick(4700, load: 50)));  // a light load is power saving
        Assert.Equal("Core 3: effective 4700 MHz vs set 5000 MHz at 100% load", ClockStretchDetector.Explain(Tick(4700).Cores[0]));
    }

    [Fact]
    public void LossIsMeasuredAgainstUnthrottledClocksAtSimilarLoad()
    {
        var estimator = new PerformanceEstimator();
        // Setting the clock and the effective clock to the same value makes each core reading
        // uniform.
        CpuSnapshot At(double clock, double load) => Cpu(load: load, cores: [new CoreReading(1, clock, clock, 10, 1.2)]);

        Assert.Null(estimator.Observe(T0, At(4000, 40), throttled: true));     // no reference yet
        for (var i = 0; i < 3; i++) estimator.Observe(T0.AddSeconds(i), At(5000, 40), throttled: false);
        estimator.Observe(T0.AddSeconds(3), At(3000, 3), throttled: false);    // idle: never a reference

        // A load of 45% is close enough to the 40% references: (5000 − 4000) / 5000 = 20% loss.
        var matched = estimator.Observe(T0.AddSeconds(4), At(4000, 45), throttled: true)!;
        Assert.Equal((5000, false), (matched.ReferenceClockMhz, matched.Approximate));
        Assert.Equal(20, matched.LossPct, 6);
        // No clean sample at a similar load: any clean sample from 25% load serves, marked rough.
        Assert.True(estimator.Observe(T0.AddSeconds(5), At(4000, 100), throttled: true)!.Approximate);
        // The busiest quarter of four cores at 25% load.
        Assert.Equal(4500, PerformanceEstimator.ActiveClock(Cpu(load: 25,
            cores: [new CoreReading(1, 4500, null, null, null), new CoreReading(2, 3000, null, null, null), new CoreReading(3, 1000, null, null, null), new CoreReading(4, 800, null, null, null)])));
    }

    [Fact]
    public void CoreTemperatureComesFromItsOwnSensorElseItsCcdElseThePackage()
    {
        SensorReading[] perCore = [new("Core (Tctl/Tdie)", 80), new("Core #2", 70)];
        // A sensor named for the core wins over the package sensor.
        Assert.Equal(new CoreTemperatureSource("Core #2", null), CoreTemperatureMap.For(2, 16, perCore));

        SensorReading[] ccds = [new("Core (Tctl/Tdie)", 80), new("CCD2 (Tdie)", 72), new("CCD1 (Tdie)", 75)];
        // Of 16 cores, core 8 is in the first half and maps to CCD1, and core 9 maps to CCD2. This
        // holds although CCD2 is listed first.
        Assert.Equal(new CoreTemperatureSource("CCD1 (Tdie)", "CCD1"), CoreTemperatureMap.For(8, 16, ccds));
        Assert.Equal(new CoreTemperatureSource("CCD2 (Tdie)", "CCD2"), CoreTemperatureMap.For(9, 16, ccds));

        // With no core or CCD sensor, the package sensor is used and marked "package".
        Assert.Equal(new CoreTemperatureSource("Core (Tctl/Tdie)", "package"), CoreTemperatureMap.For(3, 16, perCore.Take(1).ToArray()));
        Assert.Null(CoreTemperatureMap.For(1, 16, []));
    }

    [Fact]
    public void SmuCoreSlotsAreMappedOnlyWhenTheyFitTheCoresAndThePackage()
    {
        var mapper = new PmCoreTempMapper();
        // Three valid slots for two cores: not yet.
        Assert.Null(mapper.Map([60, 0, 61, 62], 2, 65));
        // NaN and 0 are invalid, which leaves exactly two slots for two cores, both at or below
        // the 65° package.
        Assert.Equal([60.0, 61.0], mapper.Map([60, 0, 61, double.NaN], 2, 65)!);
        Assert.True(mapper.Active);
        // Once settled, the mapping stays; a slot gone invalid reads null.
        Assert.Equal([null, 63.0], mapper.Map([0, 0, 63, 64], 2, 65)!);

        var implausible = new PmCoreTempMapper();
        // Readings of 20 and 21 are far below the 90° package, so every attempt fails until
        // MaxAttempts marks the mapper rejected.
        for (var i = 0; i < PmCoreTempMapper.MaxAttempts; i++) Assert.Null(implausible.Map([20, 21], 2, 90));
        Assert.True(implausible.Rejected);
        // Once the mapper is rejected, even plausible readings are not mapped.
        Assert.Null(implausible.Map([88, 89], 2, 90));
    }

    [Fact]
    public void LoadsGroupThreadsPerCoreAndKeepTheBusiest()
    {
        // Eight per-core samples over four cores: two per core, the busier one counts.
        var cores = new SortedDictionary<int, CpuSensorReader.CoreBuilder> { [1] = new(), [2] = new(), [3] = new(), [4] = new() };
        // Consecutive pairs form cores: (20, 90) → 90, (40, 10) → 40, (1, 2) → 2, (3, 4) → 4.
        CpuSensorReader.AssignLoads(cores, [(1, false, 20), (2, false, 90), (3, false, 40), (4, false, 10), (5, false, 1), (6, false, 2), (7, false, 3), (8, false, 4)]);
        Assert.Equal([90.0, 40.0, 2.0, 4.0], cores.Values.Select(c => c.Load));
        // Per-thread samples map straight to their index; one without a core is dropped.
        cores = new() { [1] = new(), [2] = new() };
        // Thread 3 has no core 3 in the dictionary, so its 99 is not assigned.
        CpuSensorReader.AssignLoads(cores, [(1, true, 20), (2, true, 90), (3, true, 99)]);
        Assert.Equal([20.0, 90.0], cores.Values.Select(c => c.Load));

        // The default limit depends on the CPU name: 100 for this Intel name, 89 for the 7800X3D
        // and 90 for the 5600X3D.
        Assert.Equal(100, MonitorService.DefaultThermalLimit("Intel Core i7"));
        Assert.Equal(89, MonitorService.DefaultThermalLimit("AMD Ryzen 7 7800X3D"));
        Assert.Equal(90, MonitorService.DefaultThermalLimit("AMD Ryzen 5 5600X3D"));
    }
}
