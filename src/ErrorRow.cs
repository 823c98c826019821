using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>A row of the hardware-error table: the error and where it fell.</summary>
/// <param name="Context">"Before this session", or the test run that was going at the error's time.</param>
public sealed record ErrorRow(WheaError Error, string Context);
