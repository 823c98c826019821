/*
 * Checks pure conversions in isolation: CSV export layout, parsing of WHEA event XML, the
 * scheduled-task XML for starting with Windows, and CPU vendor and codename lookup. Each test
 * builds its input inline and compares exact strings or tuples.
 */
using System.Xml.Linq;
using ThrottleScope.Monitoring;
using static ThrottleScope.Tests.TestSupport;

namespace ThrottleScope.Tests;

public class ExportAndParsingTests
{
    [Fact]
    public void CsvExportHasAColumnPerSensorAndCoreAndKeepsRowsAligned()
    {
        var path = TempFile("export.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This sample fills every field: two reasons, a temperature with more digits than the CSV
        // keeps, a core 2 reading, a performance estimate and SMU limits.
        var first = Sample(T0, ThrottleReason.Thermal | ThrottleReason.Power,
            Cpu(temp: 81.23456, temps: [new("Core (Tctl/Tdie)", 81.23456)], cores: [new(2, 4000, 3950, 9.5, 1.25, 100)]),
            new PerfEstimate(3950, 4500, 12.34, false)) with { Smu = new SmuLimits(120, 142, 80, 95, 100, 140, 81, 90) };
        // This sample has no package temperature, and its sensor name contains a comma and quotes.
        // Core 1 has only a clock value.
        var second = Sample(T0.AddSeconds(1),
            cpu: Cpu(temp: null, temps: [new("CCD1, \"hot\"", 70)], cores: [new(1, 3000, null, null, null)]));

        CsvExporter.Write(path, [first, second]);

        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        var header = TestRunLog.SplitCsv(lines[0]);
        // The first 22 columns are fixed; one temperature column per sensor follows, in order of
        // first appearance, and then the per-core columns.
        Assert.Equal(["temp Core (Tctl/Tdie)", "temp CCD1, \"hot\"", "core1_clock_mhz"], header.Skip(22).Take(3));
        // Each core has four columns, ending with VID, and cores are ordered by number, so core
        // 2's VID comes last.
        Assert.Equal("core2_vid_v", header[^1]);
        var row1 = TestRunLog.SplitCsv(lines[1]);
        var row2 = TestRunLog.SplitCsv(lines[2]);
        // A sample without a given sensor or core still fills that column with an empty cell.
        Assert.All(new[] { row1, row2 }, r => Assert.Equal(header.Count, r.Count));
        Assert.Equal("2026-03-01 12:00:00.000", row1[0]);
        // Temperatures keep three decimals, so 81.23456 becomes 81.235; the loss at index 20 keeps
        // one, so 12.34 becomes 12.3.
        Assert.Equal("81.235", row1[1]);
        Assert.Equal("142", row1[10]);
        Assert.Equal("Thermal, Power limit", row1[18]);
        Assert.Equal("12.3", row1[20]);
        // Core 1's four cells are empty because this sample only has core 2; VID is written with
        // four decimals.
        Assert.Equal(["", "", "", "", "4000", "3950", "9.5", "1.2500"], row1.Skip(24));
        Assert.Equal("", row2[1]);
        Assert.Equal(["3000", "", "", "", "", "", "", ""], row2.Skip(24));
    }

    /// <summary>
    /// The ApicId is hexadecimal, 0x10 = 16. The Unrelated and RawData fields must not appear in
    /// the details.
    /// </summary>
    private const string WheaXml = """
        <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
          <System><EventID>19</EventID></System>
          <EventData>
            <Data Name="ErrorSource">3</Data>
            <Data Name="ApicId">0x10</Data>
            <Data Name="MCABank">5</Data>
            <Data Name="RawData">0102</Data>
            <Data Name="Unrelated">x</Data>
          </EventData>
        </Event>
        """;

    [Fact]
    public void WheaEventXmlGivesKindApicCoreAndDetails()
    {
        // The resolver maps APIC 16 to core 9 here, and the details keep only ErrorSource and
        // MCABank.
        var error = WheaParser.Parse(WheaXml, T0, 19, apic => WheaParser.DefaultCoreFor(apic, 2));

        Assert.Equal("Corrected CPU error", error.Kind);
        Assert.Equal(16, error.ApicId);
        Assert.Equal(9, error.Core);
        Assert.Equal("Core 9", error.CoreText);
        Assert.Equal("ErrorSource 3, MCABank 5", error.Details);

        // The event log's own message wins over the XML fields; only its field lines are kept.
        var withMessage = WheaParser.Parse(WheaXml, T0, 18, _ => null, "A fatal error occurred.\nComponent: Processor Core\nError Source: Machine Check");
        Assert.True(withMessage.IsFatal);
        Assert.Equal("APIC 16", withMessage.CoreText);
        Assert.Equal("Component: Processor Core · Error Source: Machine Check", withMessage.Details);

        // Truncated XML still gives an error: the kind comes from event id 47 and the message
        // becomes the details. Core stays null although the resolver would return 1.
        var broken = WheaParser.Parse("<Event", T0, 47, _ => 1, "Memory error");
        Assert.Equal(("Corrected memory error", null, "Memory error"), (broken.Kind, broken.Core, broken.Details));
    }

    [Fact]
    public void StartupTaskXmlEscapesThePathAndUser()
    {
        // XDocument.Parse would fail if the ampersand or the angle brackets were not escaped in
        // the generated XML.
        var xml = XDocument.Parse(StartupTask.TaskXml(@"C:\Tools & More\ThrottleScope.exe", @"PC\<me>"));
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        Assert.Equal(@"C:\Tools & More\ThrottleScope.exe", xml.Descendants(ns + "Command").Single().Value);
        Assert.Equal("--no-elevate --autostart", xml.Descendants(ns + "Arguments").Single().Value);
        Assert.All(xml.Descendants(ns + "UserId"), u => Assert.Equal(@"PC\<me>", u.Value));
        Assert.Equal("HighestAvailable", xml.Descendants(ns + "RunLevel").Single().Value);
    }

    [Fact]
    public void CpuSpecsTakeVendorAndCodenameFromCpuId()
    {
        // Family 25 and model 0x21 are shown in hex as 19h and 21h.
        var amd = CpuSpecs.Read(new CpuIdentity("AMD", 25, 0x21, 0), "AMD Ryzen 9 5900X 12-Core Processor");
        Assert.Equal(("AMD", "Vermeer", "7 nm"), (amd.Vendor, amd.Codename, amd.Process));
        Assert.Equal("Family 19h · Model 21h · Stepping 0", amd.CpuIdText);
        Assert.NotNull(amd.Threads);

        // Without CPUID the vendor comes from the name, and nothing more is known.
        var intel = CpuSpecs.Read(null, "Intel(R) Core(TM) i9-13900K");
        Assert.Equal(("Intel", null, null), (intel.Vendor, intel.Codename, intel.CpuIdText));

        Assert.Equal(("Raptor Lake", "Intel 7"), CpuCodenames.Lookup("Intel", 6, 183));
        Assert.Equal((null, null), CpuCodenames.Lookup("Intel", 15, 183));
        // The vendor match is case-sensitive: "amd" finds nothing.
        Assert.Equal((null, null), CpuCodenames.Lookup("amd", 25, 0x21));
    }
}
