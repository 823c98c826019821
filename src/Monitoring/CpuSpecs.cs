using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Intrinsics.X86;
using Microsoft.Win32;

namespace ThrottleScope.Monitoring;

/// <summary>
/// Everything WMI tells us about the package: topology, socket, cache and clock limits.
/// Fields that WMI cannot supply stay null.
/// </summary>
public sealed record CpuSpecs(
    string Name,                  // name-cased, e.g. AMD Ryzen 7 5800X 8-Core Processor
    string Vendor,
    string? Codename,             // microarchitecture (Zen 3, Skylake …)
    string? Process,              // fab node (7 nm, 14 nm …)
    string? Socket,               // e.g. "AM4" or "PROC 1"
    int?   Cores,
    int?   Threads,
    int?   BaseClockMhz,          // Win32_Processor MaxClockSpeed
    int?   L2CacheKb,
    int?   L3CacheKb,
    string? CpuIdText,            // family / model / stepping
    string? Firmware,             // microcode revision
    string? Instructions,         // supported instruction set extensions
    double? TdpW,                 // package TDP when known
    string? TdpSource)            // where that figure comes from, for the tooltip
{
    /// <summary>
    /// Instructions are still detected because that check does not depend on WMI.
    /// </summary>
    public static CpuSpecs Unknown(string name) => new(name, "Unknown",
        null, null, null, null, null, null, null, null, null, null, DetectInstructions(), null, null);

    /// <summary>Combines the CPUID identity with the Win32_Processor rows. Anything missing stays null.</summary>
    public static CpuSpecs Read(CpuIdentity? id, string name)
    {
        string? socket = null;
        int? cores = null, threads = null, clock = null, l2 = null, l3 = null;
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, SocketDesignation FROM Win32_Processor");
            foreach (ManagementObject o in s.Get())
            {
                // Rows are per socket, so counts add up across packages; clock, caches and socket
                // come from the first row that has them.
                cores   = (cores ?? 0) + ToInt(o["NumberOfCores"]);
                threads = (threads ?? 0) + ToInt(o["NumberOfLogicalProcessors"]);
                clock ??= ToInt(o["MaxClockSpeed"]);
                l2    ??= ToInt(o["L2CacheSize"]);
                l3    ??= ToInt(o["L3CacheSize"]);
                socket ??= (o["SocketDesignation"] as string)?.Trim();
            }
        }
        catch { }
        // If WMI fails or returns no rows, the runtime's logical count is used and cores stay
        // null.
        threads ??= Environment.ProcessorCount;

        // The CPUID vendor wins; otherwise the name is searched for AMD before Intel.
        var vendor = id?.Vendor ?? (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD"
                  : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" : "Unknown");
        var (microarch, process) = id is null ? (null, null) : CpuCodenames.Lookup(vendor, id.Family, id.Model);

        // Family and model print in hex and stepping in decimal, so family 25, model 33, stepping
        // 0 gives "Family 19h · Model 21h · Stepping 0".
        var fingerprint = id is null ? null :
            $"Family {id.Family:X}h · Model {id.Model:X}h · Stepping {id.Stepping}";

        var microcode = ReadMicrocode();

        return new(name, vendor, microarch, process, NullIfEmpty(socket), cores, threads, clock,
                   l2 > 0 ? l2 : null, l3 > 0 ? l3 : null, fingerprint,
                   microcode is null ? null : $"Microcode 0x{microcode:X}",
                   DetectInstructions(), null, null);
    }

    private static string DetectInstructions()
    {
        var f = new List<string>();
        if (Sse42.IsSupported)  f.Add("SSE4.2");
        if (Avx.IsSupported)    f.Add("AVX");
        if (Avx2.IsSupported)   f.Add("AVX2");
        if (Fma.IsSupported)    f.Add("FMA3");
        if (Avx512F.IsSupported) f.Add("AVX-512");
        if (AvxVnni.IsSupported) f.Add("AVX-VNNI");
        if (Aes.IsSupported)    f.Add("AES");
        // SHA is taken from CPUID leaf 7, sub-leaf 0, EBX bit 29; the X86Base guard keeps CpuId
        // off hosts where it would throw.
        if (X86Base.IsSupported && (X86Base.CpuId(7, 0).Ebx & (1 << 29)) != 0) f.Add("SHA");
        if (Bmi2.IsSupported)   f.Add("BMI2");
        // With no supported extension, as on a non-x86 host, a dash is returned rather than an
        // empty string.
        return f.Count == 0 ? "–" : string.Join(", ", f);
    }

    /// <summary>
    /// Reads the "Update Revision" registry value: the high dword when it is non-zero,
    /// otherwise the low dword.
    /// </summary>
    private static uint? ReadMicrocode()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (k?.GetValue("Update Revision") is not byte[] b || b.Length < 8) return null;
            // BitConverter uses host byte order; on x86, bytes 00 00 00 00 05 01 00 00 give hi =
            // 0x105, which wins over lo.
            var hi = BitConverter.ToUInt32(b, 4);
            var lo = BitConverter.ToUInt32(b, 0);
            var v = hi != 0 ? hi : lo;
            // A zero revision is reported as unknown, never as "Microcode 0x0".
            return v == 0 ? null : v;
        }
        catch { return null; }
    }

    /// <summary>
    /// Convert.ToInt32 throws above int.MaxValue; inside Read that ends the row loop and keeps what
    /// was already gathered.
    /// </summary>
    private static int? ToInt(object? o) => o is null ? null : Convert.ToInt32(o);
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
