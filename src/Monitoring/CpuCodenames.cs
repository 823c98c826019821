using System.Collections.Generic;

namespace ThrottleScope.Monitoring;

/// <summary>Decoded family / model / stepping from CPUID leaf 1, plus the vendor string.</summary>
public sealed record CpuIdentity(string Vendor, uint Family, uint Model, uint Stepping);

/// <summary>
/// What we know about a CPU's microarchitecture — the generation, not the model name.
/// </summary>
public static class CpuCodenames
{
    // AMD (family 0x17 / 0x19 / 0x1A): (family, model) → marketing codename.
    private static readonly Dictionary<(uint F, uint M), (string Name, string Process)> Amd = new()
    {
        [(23, 0x01)] = ("Summit Ridge",      "14 nm"),   // Zen
        [(23, 0x08)] = ("Pinnacle Ridge",    "12 nm"),   // Zen+
        [(23, 0x11)] = ("Raven Ridge",       "14 nm"),   // Zen APU
        [(23, 0x18)] = ("Picasso",           "12 nm"),
        [(23, 0x31)] = ("Castle Peak",       "7 nm"),    // Zen 2 HEDT
        [(23, 0x60)] = ("Renoir",            "7 nm"),    // Zen 2 mobile
        [(23, 0x68)] = ("Lucienne",          "7 nm"),
        [(23, 0x71)] = ("Matisse",           "7 nm"),    // Zen 2 desktop
        [(23, 0x90)] = ("Van Gogh",          "7 nm"),
        [(23, 0xA0)] = ("Mendocino",         "6 nm"),
        [(25, 0x08)] = ("Chagall",           "7 nm"),    // Zen 3 HEDT
        [(25, 0x18)] = ("Storm Peak",        "5 nm"),    // Zen 4 HEDT
        [(25, 0x21)] = ("Vermeer",           "7 nm"),    // Zen 3 desktop
        [(25, 0x44)] = ("Rembrandt",         "6 nm"),    // Zen 3+ mobile
        [(25, 0x50)] = ("Cezanne",           "7 nm"),    // Zen 3 APU
        [(25, 0x61)] = ("Raphael",           "5 nm"),    // Zen 4 desktop
        [(25, 0x74)] = ("Phoenix",           "4 nm"),    // Zen 4 mobile
        [(25, 0x75)] = ("Phoenix / Hawk Point", "4 nm"),
        [(25, 0x78)] = ("Phoenix 2",         "4 nm"),
        [(26, 0x24)] = ("Strix Point",       "4 nm"),    // Zen 5 mobile
        [(26, 0x44)] = ("Granite Ridge",     "4 nm"),    // Zen 5 desktop
    };

    // Intel (family 6): model number → microarchitecture + process.
    private static readonly Dictionary<uint, (string Name, string Process)> Intel = new()
    {
        [42]  = ("Sandy Bridge",   "32 nm"),
        [58]  = ("Ivy Bridge",     "22 nm"),
        [60]  = ("Haswell",        "22 nm"), [69] = ("Haswell", "22 nm"), [70] = ("Haswell", "22 nm"),
        [61]  = ("Broadwell",      "14 nm"), [71] = ("Broadwell", "14 nm"),
        [78]  = ("Skylake",        "14 nm"), [94] = ("Skylake", "14 nm"),
        [142] = ("Kaby Lake / Whiskey Lake", "14 nm"),
        [158] = ("Kaby Lake / Coffee Lake",  "14 nm"),
        [165] = ("Comet Lake",     "14 nm"), [166] = ("Comet Lake", "14 nm"),
        [167] = ("Rocket Lake",    "14 nm"),
        [126] = ("Ice Lake",       "10 nm"),
        [140] = ("Tiger Lake",     "10 nm SuperFin"), [141] = ("Tiger Lake", "10 nm SuperFin"),
        [151] = ("Alder Lake",     "Intel 7"), [154] = ("Alder Lake", "Intel 7"),
        [183] = ("Raptor Lake",    "Intel 7"), [186] = ("Raptor Lake", "Intel 7"), [191] = ("Raptor Lake", "Intel 7"),
        [170] = ("Meteor Lake",    "Intel 4"), [172] = ("Meteor Lake", "Intel 4"),
        [189] = ("Lunar Lake",     "TSMC N3B"),
        [197] = ("Arrow Lake",     "TSMC N3B"), [198] = ("Arrow Lake", "TSMC N3B"),
    };

    /// <summary>
    /// Vendor is compared case-sensitively with "AMD" and "Intel"; any other value, or an unlisted
    /// family and model, returns a pair of nulls.
    /// </summary>
    public static (string Name, string Process) Lookup(string vendor, uint family, uint model)
    {
        // AMD model numbers repeat across families, so the key includes family; 23, 25 and 26 are
        // 0x17, 0x19 and 0x1A. Keys above 0xF mean model must already include the extended model
        // bits, e.g. 0x21.
        if (vendor == "AMD" && Amd.TryGetValue((family, model), out var a)) return a;
        // Intel models are matched only for family 6; keys are decimal, so model 0x9E matches 158.
        if (vendor == "Intel" && family == 6 && Intel.TryGetValue(model, out var i)) return i;
        // The null-forgiving operator only silences nullable warnings; callers receive real nulls
        // despite the non-nullable tuple.
        return (null!, null!);
    }
}
