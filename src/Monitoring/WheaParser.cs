using System.Globalization;
using System.Xml.Linq;

namespace ThrottleScope.Monitoring;

/// <summary>A machine check error the Windows WHEA logger saw - a hardware problem, not a throttle.</summary>
public sealed record WheaError(DateTime Time, int EventId, string Kind, int? ApicId, int? Core, string Details)
{
    public string TimeText => Time.ToString("G", CultureInfo.CurrentCulture);
    /// <summary>
    /// A mapped core is shown first, then the raw APIC ID when no core was mapped, then a dash when
    /// neither is known.
    /// </summary>
    public string CoreText => Core switch { { } c => $"Core {c}", _ => ApicId is { } apic ? $"APIC {apic}" : "–" };
    public bool IsFatal => EventId == 18;
}

/// <summary>
/// Sorts out the WHEA logger events. 18 (fatal) and 19 (corrected CPU error) are the ones that count;
/// the rest are secondary events for memory, PCIe and other hardware. The provider manifest lists the
/// IDs too, but the message says “WHEA-Logger-Korrektur-Ereignis” in German and “WHEA-Logger corrected
/// event” in English - so the ID is sorted out numerically, not by text.
/// </summary>
public static class WheaParser
{
    public const string Provider = "Microsoft-Windows-WHEA-Logger";

    public static string KindFor(int eventId) => eventId switch
    {
        18 => "Fatal hardware error",
        19 => "Corrected CPU error",
        47 => "Corrected memory error",
        17 => "Corrected PCIe error",
        1 or 46 => "Corrected hardware error",
        _ => "Hardware error",
    };

    /// <summary>
    /// Takes the XML record from the event log; <paramref name="apicToCore"/> knows how APIC IDs are laid
    /// out - the parser has to see the hardware for that.
    /// </summary>
    /// <param name="message">The event log message as backup when the XML yields no data.</param>
    public static WheaError Parse(string xml, DateTime time, int eventId,
        Func<int, int?> apicToCore, string? message = null)
    {
        int? apic = null;
        var details = new List<string>();
        try
        {
            var doc = XDocument.Parse(xml);
            //Name depends on the manifest version; whichever APIC field comes first wins.
            foreach (var d in doc.Descendants().Where(e => e.Name.LocalName == "Data"))
            {
                string name = (string?)d.Attribute("Name") ?? "";
                string text = d.Value.Trim();
                // RawData and empty fields never reach the details.
                if (name.Length == 0 || text.Length == 0 || name.Equals("RawData", StringComparison.OrdinalIgnoreCase))
                    continue;
                // An APIC field whose value does not parse falls through to the next branch and,
                // not being listed there, is dropped; ??= keeps the first value that parsed.
                if (name.Contains("Apic", StringComparison.OrdinalIgnoreCase) && TryParseInt(text, out int num))
                    apic ??= num;
                else if (name is "MCABank" or "MciStat" or "ErrorType" or "TransactionType"
                         or "MemHierarchyLvl" or "ErrorSource" or "BankNumber")
                    details.Add($"{name} {text}");
            }
        }
        catch (System.Xml.XmlException)
        {
            //keep the message from the event log
        }
        // A message with any non-blank text always wins, because FirstLines falls back to the
        // whole trimmed message. The XML details are used only when the message is null or blank.
        string detailText = FirstLines(message) ?? string.Join(", ", details);
        // With no APIC ID, apicToCore is never called and Core stays null.
        return new WheaError(time, eventId, KindFor(eventId), apic, apic is { } a ? apicToCore(a) : null, detailText);
    }

    private static bool TryParseInt(string value, out int result)
    {
        //Corrected error log entries carry hex numbers
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
        // A "0x" value with non-hex digits fails here rather than being retried as decimal.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    private static string? FirstLines(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        //The field lines carry a colon - that leaves the German/English block headings out
        var lines = message.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.Contains(':'))
            .Take(6);
        string joined = string.Join(" · ", lines);
        // Up to six lines with a colon are joined; when no line has one, the trimmed message is
        // kept whole.
        return joined.Length > 0 ? joined : message.Trim();
    }

    /// <summary>Plausible core number: APIC ID / threads per core + 1 - but not every Intel layout agrees, hence the documentation note.</summary>
    public static int? DefaultCoreFor(int apicId, int threadsPerCore) =>
        apicId < 0 ? null : apicId / Math.Max(1, threadsPerCore) + 1;
}
