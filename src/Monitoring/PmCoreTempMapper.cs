namespace ThrottleScope.Monitoring;

/// <summary>
/// Lays the per-core temperature slots reported by the SMU over the cores, but only
/// once the number of valid slots matches the core count and their values sit
/// plausibly around the package temperature.
/// </summary>
public sealed class PmCoreTempMapper
{
    public const int MaxAttempts = 30;

    private int[]? _slotForCore;   // one per core, length == core count once settled
    private int _attempts;

    public bool Rejected { get; private set; }
    public bool Active => _slotForCore is not null;

    private const double MinValid = 1;
    private const double MaxValid = 125;
    private const double BelowTctl = 40;
    private const double AboveTctl = 10;

    /// <summary>
    /// One per-core temperature per core, or null while mapping is still being
    /// established or has been given up on. `slots` holds the readings
    /// the SMU returned, in slot order.
    /// </summary>
    public IReadOnlyList<double?>? Map(IReadOnlyList<double> slots, int coreCount, double? tctl)
    {
        if (Rejected || coreCount <= 0) return null;

        if (_slotForCore is null)
        {
            // A slot is valid when its value is in [1, 125) and not NaN.
            var candidate = Enumerable.Range(0, slots.Count).Where(i => IsValid(slots[i])).ToArray();
            // The count must equal the core count, and each value must lie from 40 below to 10
            // above Tctl. For example, a Tctl of 80 allows 40–90. Without Tctl only the count is
            // checked.
            var plausible = candidate.Length == coreCount
                && (tctl is not double t || candidate.All(i => slots[i] >= t - BelowTctl && slots[i] <= t + AboveTctl));

            if (!plausible)
            {
                // After 30 failed calls mapping is abandoned for good.
                if (++_attempts >= MaxAttempts) Rejected = true;
                return null;
            }
            _slotForCore = candidate;
        }

        // The mapping is fixed once settled. A slot that later becomes invalid yields null for
        // that core.
        return _slotForCore.Select(i => i < slots.Count && IsValid(slots[i]) ? (double?)slots[i] : null).ToArray();
    }

    private static bool IsValid(double v) => !double.IsNaN(v) && v is >= MinValid and < MaxValid;
}
