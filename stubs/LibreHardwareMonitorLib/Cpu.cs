// Stand-in for LibreHardwareMonitorLib's CPU types: only what ThrottleScope reads of them.
namespace LibreHardwareMonitor.Hardware.Cpu;

public enum Vendor { Unknown, Intel, AMD }

/// <summary>The CPUID data of one logical processor.</summary>
public class CpuId
{
    public Vendor Vendor { get; init; }
    public uint Family { get; init; }
    public uint Model { get; init; }
    public uint Stepping { get; init; }
    public uint ApicId { get; init; }
}

/// <summary>A processor package; CpuId holds its threads grouped by core.</summary>
public abstract class GenericCpu : IHardware
{
    public CpuId[][] CpuId { get; init; } = [];
    public abstract string Name { get; }
    public HardwareType HardwareType => HardwareType.Cpu;
    public abstract IHardware[] SubHardware { get; }
    public abstract ISensor[] Sensors { get; }
    public abstract void Update();
}
