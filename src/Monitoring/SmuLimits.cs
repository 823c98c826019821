namespace ThrottleScope.Monitoring;

/// <summary>
/// AMD-only. The PPT/TDC/EDC and THM (package thermal) limits, plus the live value
/// for each so the UI can show e.g. "PPT 142W / 230W".
/// </summary>
public sealed record SmuLimits(
    double Ppt, double PptLimit,
    double Tdc, double TdcLimit,
    double Edc, double EdcLimit,
    double Thm, double ThmLimit);
