using System;
using LibreHardwareMonitor.PawnIo;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Intel's throttle-reason and thermal-status MSRs, read through the PawnIO module
/// LibreHardwareMonitor already loads (no driver of our own).
/// </summary>
public sealed class IntelLimitReader : IDisposable
{
    public const uint MsrCorePerfLimitReasons = 0x64F;
    public const uint MsrPackageThermStatus = 0x1B1;

    private readonly IntelMsr _msr;
    private readonly bool _hasPerfLimit, _hasPkgTherm;

    private IntelLimitReader(IntelMsr msr, bool hasPerfLimit, bool hasPkgTherm)
    {
        _msr = msr;
        _hasPerfLimit = hasPerfLimit;
        _hasPkgTherm = hasPkgTherm;
    }

    /// <summary>Null when PawnIO isn't installed or the CPU exposes neither limit MSR — a normal outcome.</summary>
    public static IntelLimitReader? TryCreate()
    {
        IntelMsr? msr = null;
        try
        {
            msr = new IntelMsr();
            // Each MSR is probed once. A CPU may expose one and not the other, and Read skips
            // whichever failed here.
            bool hasPerfLimit = msr.ReadMsr(MsrCorePerfLimitReasons, out _);
            bool hasPkgTherm = msr.ReadMsr(MsrPackageThermStatus, out _);
            if (!hasPerfLimit && !hasPkgTherm)
            {
                // The handle is closed here because no reader is returned to own it.
                msr.Close();
                return null;
            }
            return new IntelLimitReader(msr, hasPerfLimit, hasPkgTherm);
        }
        catch
        {
            // PawnIO can throw (COMException, DllNotFoundException…) instead of returning an error code.
            try { msr?.Close(); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Package TDP (W). Null if the MSR can't be read or decodes to something too small or
    /// absurd to trust.
    /// </summary>
    public double? TryReadTdpW()
    {
        try
        {
            // MSR_RAPL_POWER_UNIT (0x606) bits 3:0 give the power unit; MSR_PKG_POWER_INFO (0x614)
            // bits 14:0 are the package's thermal spec power in those units.
            if (!_msr.ReadMsr(0x606, out ulong units) || !_msr.ReadMsr(0x614, out ulong info))
                return null;
            // The power unit is 1/2^N W. With N = 3 the unit is 0.125 W, so a raw 500 gives 62.5
            // W.
            double unit = 1.0 / (1UL << (int)(units & 0xF));
            double watts = (info & 0x7FFF) * unit;
            // The range rejects 0, an unset field, as well as garbage decodes.
            return watts is > 1 and < 1000 ? watts : null;
        }
        catch { return null; }
    }

    public IntelLimitStatus Read()
    {
        // Each value stays null on its own, so a throw on the second read still returns the first.
        ulong? perfLimit = null, pkgTherm = null;
        try
        {
            if (_hasPerfLimit && _msr.ReadMsr(MsrCorePerfLimitReasons, out var v)) perfLimit = v;
            if (_hasPkgTherm && _msr.ReadMsr(MsrPackageThermStatus, out var t)) pkgTherm = t;
        }
        catch
        {
            // IOCTL can throw "no longer usable"; the caller treats this row as unavailable.
        }
        return new IntelLimitStatus(perfLimit, pkgTherm);
    }

    public void Dispose()
    {
        // Close failures are swallowed so Dispose never throws.
        try { _msr.Close(); } catch { }
    }
}
