using System.Text.RegularExpressions;

namespace ThrottleScope.Monitoring;

public sealed record CoreTemperatureSource(string SensorName, string? Source);

public static partial class CoreTemperatureMap
{
    /// <summary>Maps a logical core to a CPU temperature source: a per-core sensor if present,
    /// otherwise the CCD sensor covering that core, otherwise the package temperature.</summary>
    public static CoreTemperatureSource? For(int coreIndex, int coreCount, IReadOnlyList<SensorReading> temps)
    {
        if (temps.Count == 0) return null;
        // coreIndex is 1-based, and either sensor naming is accepted.
        var direct = temps.FirstOrDefault(t => t.Name == $"CPU Core #{coreIndex}" || t.Name == $"Core #{coreIndex}");
        if (direct is not null) return new CoreTemperatureSource(direct.Name, null);

        // Sorted by CCD number so group positions follow ascending CCD order.
        var ccd = temps.Select(t => (t.Name, Match: CcdRegex().Match(t.Name)))
            .Where(x => x.Match.Success).Select(x => (x.Name, Index: int.Parse(x.Match.Groups[1].Value)))
            .OrderBy(x => x.Index).ToList();
        if (ccd.Count > 0 && coreCount > 0)
        {
            // Cores beyond the last group fall back to the last available CCD.
            int coresPerCcd = (int)Math.Ceiling(coreCount / (double)ccd.Count);
            // The clamp also sends a core index of zero or below to the first CCD.
            int group = Math.Clamp((coreIndex - 1) / coresPerCcd, 0, ccd.Count - 1);
            return new CoreTemperatureSource(ccd[group].Name, $"CCD{ccd[group].Index}");
        }

        string[] packageNames = ["Core (Tctl/Tdie)", "Core (Tdie)", "Core (Tctl)", "CPU Package"];
        // With no package-named sensor, the first reading is used.
        var package = temps.FirstOrDefault(t => packageNames.Contains(t.Name)) ?? temps[0];
        return new CoreTemperatureSource(package.Name, "package");
    }

    [GeneratedRegex(@"^CCD(\d+)\b")] private static partial Regex CcdRegex();
}
