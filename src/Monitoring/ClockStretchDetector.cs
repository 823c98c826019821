namespace ThrottleScope.Monitoring;

/// <summary>
/// Is the effective clock clearly below the requested one even though the core is flat out?
/// That is a curve that pulls too hard, not a load problem.
/// </summary>
public sealed class ClockStretchDetector
{
    /// <summary>Below this load a shortfall is normal power saving, not a risk.</summary>
    public const double MinLoadPct = 95;
    /// <summary>Effective must fall *below* this fraction of the requested clock.</summary>
    public const double MaxRatio = 0.95;
    /// <summary>Consecutive samples above the threshold - one spike is load, not a curve warning.</summary>
    public const int SamplesToConfirm = 3;

    /// <summary>
    /// One streak per core index, kept across Observe calls.
    /// </summary>
    private readonly Dictionary<int, int> _streak = new();

    /// <summary>The cores confirmed stretched in this sample, on every sample of a streak from the third on.</summary>
    public IReadOnlyList<int> Observe(CpuSnapshot cpu)
    {
        var newAlarms = new List<int>();
        foreach (var c in cpu.Cores)
        {
            // Both clocks must be positive; at 5000 MHz requested, an effective clock below 4750
            // MHz counts.
            bool stretched = c is { LoadPct: >= MinLoadPct, ClockMhz: > 0 and var set, EffectiveClockMhz: > 0 and var eff }
                && eff < set * MaxRatio;
            // Any sample that is not stretched resets the streak to zero.
            int value = stretched ? _streak.GetValueOrDefault(c.Index) + 1 : 0;
            _streak[c.Index] = value;
            // Because of >=, the core is reported on every stretched sample from the third on.
            if (value >= SamplesToConfirm)
                newAlarms.Add(c.Index);
        }
        return newAlarms;
    }

    public static string Explain(CoreReading c) =>
        $"Core {c.Index}: effective {c.EffectiveClockMhz:0} MHz vs set {c.ClockMhz:0} MHz at {c.LoadPct:0}% load";
}
