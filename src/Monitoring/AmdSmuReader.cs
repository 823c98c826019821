using LibreHardwareMonitor.PawnIo;

namespace ThrottleScope.Monitoring;

/// <summary>
/// AMD socket power / thermal headroom read from the SMU PM table through PawnIo: the PPT/TDC/EDC
/// draw and limits and the THM temperature with its limit. ResolvePmTable resolves the table
/// version, and UpdatePmTable/ReadPmTable dump the table on each read. Values outside plausible
/// ranges are rejected.
/// </summary>
public sealed class AmdSmuReader : IDisposable
{
    private readonly RyzenSmu _smu;
    private readonly (int Offset, int Count)? _coreLayout;

    public uint TableVersion { get; }

    // Per-core temperatures from the PM table's core temperature block, for table versions with a
    // known layout. Null if the layout is unknown or the table is too short.
    public IReadOnlyList<double>? CoreTempSlots { get; private set; }

    /// <summary>
    /// SMU firmware version ("major.minor.patch"). Null if the version reads as zero or fails.
    /// </summary>
    public string? SmuVersion
    {
        get
        {
            try
            {
                var v = _smu.GetSmuVersion();
                // The version is packed in the low three bytes, e.g. 0x00250A03 formats as
                // "37.10.3".
                return v == 0 ? null : $"{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";
            }
            catch { return null; }
        }
    }

    private AmdSmuReader(RyzenSmu smu, uint version)
    {
        _smu = smu;
        TableVersion = version;
        if (CoreTempLayouts.TryGetValue(version, out var layout)) _coreLayout = layout;
        // Read through whichever is later: the power telemetry (the first 10 floats) or the end of
        // the core-temp block.
        int endFloat = Math.Max(10, _coreLayout is { } l ? l.Offset + l.Count : 0);
        _readLongs = Math.Max(5, (endFloat + 1) / 2);
    }

    private readonly int _readLongs;

    /// <summary>
    /// Loads PawnIo and resolves the PM table. Null when PawnIo is unavailable, the table
    /// version isn't in a supported family, or the first read fails.
    /// </summary>
    public static AmdSmuReader? TryCreate()
    {
        RyzenSmu? smu = null;
        try
        {
            smu = new RyzenSmu();
            smu.ResolvePmTable(out var version, out _);
            // The family is the version's upper bits. The SMU is closed here because no reader
            // owns it yet.
            if (!SupportedTableFamilies.Contains(version >> 16)) { smu.Close(); return null; }
            var reader = new AmdSmuReader(smu, version);
            // A failed or implausible first read rejects the reader, and Dispose closes the SMU.
            if (reader.Read() is null) { reader.Dispose(); return null; }
            return reader;
        }
        catch
        {
            // Close may throw again, so the error is swallowed and TryCreate only ever returns
            // null on failure.
            try { smu?.Close(); } catch { }
            return null;
        }
    }

    public SmuLimits? Read()
    {
        try
        {
            // Cleared first so a failed or rejected read leaves no stale per-core values.
            CoreTempSlots = null;
            _smu.UpdatePmTable();
            var raw = _smu.ReadPmTable(_readLongs);            // float pairs
            var f = new float[raw.Length * 2];
            for (int i = 0; i < raw.Length; i++)
            {
                // The low 32 bits hold the even-indexed float and the high 32 bits the odd one.
                f[2 * i] = BitConverter.Int32BitsToSingle((int)(raw[i] & 0xFFFFFFFFL));
                f[2 * i + 1] = BitConverter.Int32BitsToSingle((int)(raw[i] >> 32));
            }
            if (f.Length < 10) return null;                    // need PPT through EDC
            // Limit and value pairs sit at PPT 0/1, TDC 2/3, THM 4/5 and EDC 8/9.
            var limits = new SmuLimits(
                PptLimit: f[0], Ppt: f[1], TdcLimit: f[2], Tdc: f[3],
                EdcLimit: f[8], Edc: f[9], ThmLimit: f[4], Thm: f[5]);
            // A misread table yields out-of-range or NaN values, which discard the whole reading.
            if (!Plausible(limits)) return null;
            // Per-core temperatures are only published for table versions with a known layout.
            if (_coreLayout is { } layout && f.Length >= layout.Offset + layout.Count)
                CoreTempSlots = f.Skip(layout.Offset).Take(layout.Count).Select(v => (double)v).ToArray();
            return limits;
        }
        catch { return null; }
    }

    // PM table families (version >> 16) this reader can parse.
    private static readonly HashSet<uint> SupportedTableFamilies = new() { 0x0024, 0x0038, 0x0054, 0x0062 };

    /// <summary>PM table version → per-core temperature block (float offset, count).</summary>
    private static readonly Dictionary<uint, (int Offset, int Count)> CoreTempLayouts = new()
    {
        [0x240803] = (179, 16),
        [0x240903] = (163, 8),
        [0x380804] = (201, 16),
        [0x380805] = (204, 16),
        [0x380904] = (185, 8),
        [0x380905] = (188, 8),
        [0x621202] = (333, 16),
    };

    private static bool Plausible(SmuLimits l) =>
        InRange(l.PptLimit, 10, 1000) && InRange(l.Ppt, 0, 1000) &&
        InRange(l.TdcLimit, 5, 1000) && InRange(l.Tdc, 0, 1000) &&
        InRange(l.EdcLimit, 5, 1000) && InRange(l.Edc, 0, 1000) &&
        InRange(l.ThmLimit, 50, 115) && InRange(l.Thm, 0, 130);

    /// <summary>
    /// Infinity and NaN both fail this check.
    /// </summary>
    private static bool InRange(double v, double min, double max) => !double.IsNaN(v) && v >= min && v <= max;

    public void Dispose()
    {
        // Close errors are swallowed so Dispose never throws.
        try { _smu.Close(); } catch { }
    }
}
