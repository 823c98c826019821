/*
 * Combines one sample's AMD SMU telemetry, Intel limit-status registers and OS counters into a
 * single ThrottleResult. Each condition found calls the local Hit, which ORs a reason flag,
 * records a short label once and appends a detail string. The details are later joined with " · ".
 * SMU proximity checks and the package-temperature fallback exclude each other, while the register
 * bits and OS counters are checked independently. Detail text is formatted with the current
 * culture, so it is meant for display, not parsing.
 */
using System.Globalization;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Turns this sample's raw readings into one typed verdict. It names what the
/// CPU EXPOSED — it never infers a hidden mechanism. PROCHOT and VR-thermal are
/// reported as "PROCHOT asserted / thermal alert".
/// </summary>
public static class ThrottleDetector
{
    // Performance limit-reason bit positions.
    private const int PerfProchot = 0;
    /// <summary>
    /// Bit indices into PerfLimitReasons, each tested with Bit.
    /// </summary>
    private const int PerfThermal = 1;
    private const int PerfRatl = 5;        // running average thermal limit
    private const int PerfVrTherm = 6;
    private const int PerfVrTdc = 7;
    private const int PerfEdp = 8;
    private const int PerfPl1 = 10;
    private const int PerfPl2 = 11;

    // Package thermal-status bit positions.
    private const int PkgThermal = 0;
    /// <summary>
    /// Bit indices into PackageThermStatus.
    /// </summary>
    private const int PkgProchot = 2;
    private const int PkgPowerLimit = 10;

    /// <summary>
    /// thermalLimitC is only used when smu is null. limitThresholdPercent scales the SMU power and
    /// current limits: at 95 and a PPT limit of 120 W, the threshold is 114 W, and a reading of
    /// exactly 114 W counts because the test is &gt;=.
    /// </summary>
    public static ThrottleResult Evaluate(
        CpuSnapshot cpu,
        SmuLimits? smu,
        IntelLimitStatus? intel,
        OsCounters os,
        double thermalLimitC,
        double limitThresholdPercent)
    {
        var reasons = ThrottleReason.None;
        var labels = new List<string>();
        var details = new List<string>();

        // Labels are deduplicated because the same label can come from two sources, such as
        // "PROCHOT" from both register sets. Details are not deduplicated, so both entries appear.
        void Hit(ThrottleReason r, string label, string detail)
        {
            reasons |= r;
            if (!labels.Contains(label)) labels.Add(label);
            details.Add(detail);
        }

        // AMD SMU: proximity to each reported limit. THM within 1 °C of its
        // limit counts as thermal.
        double near = limitThresholdPercent / 100.0;
        var culture = CultureInfo.CurrentCulture;
        if (smu is { } s)
        {
            // THM uses a fixed 1 °C margin instead of the percentage: with a limit of 95, a
            // reading of 94.0 counts.
            if (s.Thm >= s.ThmLimit - 1.0)
                Hit(ThrottleReason.Thermal, "THM", string.Format(culture, "THM {0:0.0}/{1:0} °C", s.Thm, s.ThmLimit));
            if (s.Ppt >= s.PptLimit * near)
                Hit(ThrottleReason.Power, "PPT", string.Format(culture, "PPT {0:0.0}/{1:0} W", s.Ppt, s.PptLimit));
            if (s.Tdc >= s.TdcLimit * near)
                Hit(ThrottleReason.Current, "TDC", string.Format(culture, "TDC {0:0.0}/{1:0} A", s.Tdc, s.TdcLimit));
            if (s.Edc >= s.EdcLimit * near)
                Hit(ThrottleReason.Current, "EDC", string.Format(culture, "EDC {0:0.0}/{1:0} A", s.Edc, s.EdcLimit));
        }
        // Without SMU data, the package temperature within 1 °C of the thermal limit counts as thermal.
        else if (cpu.PackageTemp is { } pt && pt >= thermalLimitC - 1.0)
            Hit(ThrottleReason.Thermal, "Temp", string.Format(culture, "Temp {0:0.0}/{1:0} °C", pt, thermalLimitC));

        // Hardware limit-reason bits — typed facts, attributed by name.
        if (intel?.PerfLimitReasons is { } pr)
        {
            // The order of these checks sets the order of labels and details in the result.
            if (Bit(pr, PerfThermal)) Hit(ThrottleReason.Thermal, "Thermal", "Core thermal limit");
            if (Bit(pr, PerfRatl)) Hit(ThrottleReason.Thermal, "RATL", "Running-average thermal limit");
            // AppendPower adds the package power when the snapshot has it.
            if (Bit(pr, PerfPl1)) Hit(ThrottleReason.Power, "PL1", AppendPower("PL1 (long-term power limit)", cpu, culture));
            if (Bit(pr, PerfPl2)) Hit(ThrottleReason.Power, "PL2", AppendPower("PL2 (short-term power limit)", cpu, culture));
            if (Bit(pr, PerfEdp)) Hit(ThrottleReason.Current, "EDP", "Electrical design point / current limit");
            if (Bit(pr, PerfVrTdc)) Hit(ThrottleReason.Current, "VR TDC", "Voltage regulator current limit");
            if (Bit(pr, PerfProchot)) Hit(ThrottleReason.Prochot, "PROCHOT", "PROCHOT asserted");
            if (Bit(pr, PerfVrTherm)) Hit(ThrottleReason.Prochot, "VR hot", "Voltage regulator thermal alert");
        }
        if (intel?.PackageThermStatus is { } pkg)
        {
            if (Bit(pkg, PkgThermal)) Hit(ThrottleReason.Thermal, "Pkg thermal", "Package at thermal limit");
            if (Bit(pkg, PkgProchot)) Hit(ThrottleReason.Prochot, "PROCHOT", "Package PROCHOT");
            if (Bit(pkg, PkgPowerLimit)) Hit(ThrottleReason.Power, "Pkg power", AppendPower("Package power limitation", cpu, culture));
        }

        // Performance clamps reported BY THE OS.
        if (os.PerformanceLimitPct is { } perf && perf < 99)
            Hit(ThrottleReason.Firmware, "Perf limit", string.Format(culture, "Windows performance limit {0:0}%", perf));
        // A passive limit under 100 takes precedence, so a zone throttle code is reported only
        // when there is none. The performance limit above counts only below 99.
        if (os.PassiveLimitPct is { } pas && pas < 100)
            Hit(ThrottleReason.AcpiPassive, "ACPI passive", string.Format(culture, "ACPI passive cooling {0:0}%", pas));
        else if (os.ThermalZoneThrottleReasons is { } z && z > 0)
            Hit(ThrottleReason.AcpiPassive, "ACPI zone", string.Format(culture, "Thermal zone throttle code 0x{0:X}", (int)z));

        // Returns the shared ThrottleResult.None instance when no condition fired.
        return reasons == ThrottleReason.None
            ? ThrottleResult.None
            : new ThrottleResult(reasons, labels, string.Join(" · ", details));
    }

    private static string AppendPower(string text, CpuSnapshot cpu, IFormatProvider culture) =>
        cpu.PackagePower is { } p ? $"{text} at {p.ToString("0.0", culture)} W" : text;

    /// <summary>
    /// Tests one bit position, 0 to 63, of a 64-bit register value.
    /// </summary>
    private static bool Bit(ulong value, int bit) => (value & (1UL << bit)) != 0;
}
