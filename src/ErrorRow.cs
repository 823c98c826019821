using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>A row of the hardware-error table: the error and where it fell.</summary>
public sealed class ErrorRow(WheaError error, string context)
{
    public WheaError Error { get; } = error;
    /// <summary>"Before this session", or the test run that was going at the error's time.</summary>
    public string Context { get; } = context;
}
