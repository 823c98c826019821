using System;
using System.Linq;

namespace ThrottleScope.Monitoring;

/// <summary>
/// The reasons a machine is holding back from full frequency.
/// </summary>
[Flags]
public enum ThrottleReason
{
    /// <summary>
    /// Each reason is a separate bit, so one value can carry several reasons at once.
    /// </summary>
    None = 0,
    /// <summary>Die temperature is at the thermal limit — the hard stop boost can't outrun.</summary>
    Thermal = 1,
    /// <summary>Package power hit its limit (PPT/TDP) while boost was being held back.</summary>
    Power = 2,
    /// <summary>Current limit hit (TDC/EDC) — power fine, sustained current too high.</summary>
    Current = 4,
    /// <summary>PROCHOT asserted — the chip throttling itself, typically a struggling VR or protection logic rather than the thermal or power limit.</summary>
    Prochot = 8,
    /// <summary>Firmware, Windows, vendor software or the rail capped the machine below its measured limits.</summary>
    Firmware = 16,
    /// <summary>ACPI passive cooling (_PSV) — the firmware/OS asked the CPU to stay below the Windows performance limit.</summary>
    AcpiPassive = 32,
}

public static class ThrottleReasons
{
    /// <summary>
    /// This order sets the order of labels in Describe. A flag left out of this list is never
    /// described.
    /// </summary>
    public static readonly ThrottleReason[] All =
        { ThrottleReason.Thermal, ThrottleReason.Power, ThrottleReason.Current, ThrottleReason.Prochot, ThrottleReason.Firmware, ThrottleReason.AcpiPassive };

    /// <summary>
    /// Values not listed here, such as combined flags, fall back to the enum name.
    /// </summary>
    public static string Label(ThrottleReason r) => r switch
    {
        ThrottleReason.Thermal => "Thermal",
        ThrottleReason.Power => "Power limit",
        ThrottleReason.Current => "Current limit",
        ThrottleReason.Prochot => "PROCHOT / VR",
        ThrottleReason.Firmware => "Firmware / OS",
        ThrottleReason.AcpiPassive => "ACPI passive",
        _ => r.ToString()
    };

    /// <summary>
    /// None gives "None". Otherwise labels are joined in All's order, e.g. Thermal | Power gives
    /// "Thermal, Power limit".
    /// </summary>
    public static string Describe(ThrottleReason flags)
        => flags == ThrottleReason.None ? "None" : string.Join(", ", All.Where(r => flags.HasFlag(r)).Select(Label));
}
