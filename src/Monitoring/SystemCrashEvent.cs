namespace ThrottleScope.Monitoring;

/// <summary>System events that say a session ended by itself - a blue screen or an unexpected reboot.</summary>
public sealed record SystemCrashEvent(DateTime Time, string Source, int EventId, string Description);
