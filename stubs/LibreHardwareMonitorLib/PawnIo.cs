// Stand-in for LibreHardwareMonitorLib's PawnIO access: the PawnIO driver isn't installed here,
// so it says so, and its SMU and MSR modules fail to open like any module without the driver.
namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    public static bool IsInstalled => false;

    internal static InvalidOperationException NotInstalled() => new("The PawnIO driver is not installed.");
}

/// <summary>The AMD SMU module: PM table and firmware version.</summary>
public class RyzenSmu
{
    public RyzenSmu() => throw PawnIo.NotInstalled();

    public uint GetSmuVersion() => throw PawnIo.NotInstalled();

    public void ResolvePmTable(out uint version, out uint tableBase) => throw PawnIo.NotInstalled();

    public void UpdatePmTable() => throw PawnIo.NotInstalled();

    public ulong[] ReadPmTable(int count) => throw PawnIo.NotInstalled();

    public void Close() { }
}

/// <summary>The Intel MSR module.</summary>
public class IntelMsr
{
    public IntelMsr() => throw PawnIo.NotInstalled();

    public bool ReadMsr(uint index, out ulong value) => throw PawnIo.NotInstalled();

    public void Close() { }
}
