/*
 * Keeps a CSV ledger of finished test runs: Append writes one row per run, ReadAll and FromCsv
 * parse the file back into TestRun records, and ToCsv and SplitCsv form the two halves of that
 * round trip. Numbers and timestamps use the invariant culture so the file reads back the same
 * under any locale. Free-text fields are quoted and their line breaks flattened, so each run stays
 * on one physical line. Append reads the whole ledger first and skips a run whose Id is already
 * present. File errors are swallowed on both the write and the read side.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace ThrottleScope.Monitoring;

/// <summary>
/// The test-run ledger — one CSV row per finished run, kept in the data folder.
/// </summary>
public static class TestRunLog
{
    /// <summary>Exact header.</summary>
    public const string Header =
        "id,start,end,duration_s,label,notes,result,peak_temp_c,peak_power_w,peak_vcore_v,peak_vid_v," +
        "avg_load_pct,avg_loaded_effective_clock_mhz,throttled_s,clock_stretch_s,whea_errors,error_cores,recording";

    public static string DefaultPath => Path.Combine(AppSettings.DataFolder, "test-runs.csv");

    /// <summary>Writes a finished run (header on first write). Call once, at the end.</summary>
    public static void Append(TestRun run, string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            // Unfinished runs, with no End or no Summary, are dropped without any signal to the
            // caller.
            if (run.End == null || run.Summary == null) return;        // finished runs only
            // The duplicate check rescans the whole file on every call. Because ReadAll swallows
            // errors, an unreadable ledger looks empty here and the row is still appended.
            if (ReadAll(path).Any(r => r.Id == run.Id)) return;        // already logged
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The UTF8Encoding flag emits a byte-order mark only when the file is new, so later
            // appends never add one.
            bool write = !File.Exists(path);
            using var w = new StreamWriter(path, append: true, new UTF8Encoding(write));
            if (write) w.WriteLine(Header);
            w.WriteLine(ToCsv(run));
        }
        catch { /* observability must never throw */ }
    }

    public static string ToCsv(TestRun r)
    {
        // A run with no summary, which ToCsv still accepts when called directly, is written with
        // RunSummary.Empty values.
        var s = r.Summary ?? RunSummary.Empty;
        // Null becomes an empty field rather than 0, so FromCsv's N reads it back as null.
        static string N(double? v, string fmt) => v?.ToString(fmt, Inv) ?? "";
        // Field order must match Header and the f[0]..f[17] indices in FromCsv. The second counts
        // are rounded to whole seconds, for example 90.6 s is written as "91".
        string[] f =
        {
            r.Id.ToString("D"),
            r.Start.ToString("s", Inv),
            r.End?.ToString("s", Inv) ?? "",
            s.Duration.TotalSeconds.ToString("0", Inv),
            Quote(r.Label), Quote(r.Notes ?? ""),
            r.Result?.ToString() ?? "",
            N(s.PeakTempC, "0.0"), N(s.PeakPowerW, "0.0"), N(s.PeakVcore, "0.000"), N(s.PeakVid, "0.000"),
            N(s.AvgLoadPct, "0"), N(s.AvgLoadedEffectiveClockMhz, "0"),
            s.Throttled.TotalSeconds.ToString("0", Inv), s.Stretched.TotalSeconds.ToString("0", Inv),
            s.WheaErrors.ToString(Inv),
            Quote(string.Join(" ", s.ErrorCores)),
            Quote(r.RecordingPath ?? ""),
        };
        return string.Join(",", f);
    }

    /// <summary>The ledger, oldest first; missing file = empty.</summary>
    public static List<TestRun> ReadAll(string? path = null)
    {
        path ??= DefaultPath;
        var runs = new List<TestRun>();
        try
        {
            if (!File.Exists(path)) return runs;
            // Skip(1) drops the first line unconditionally as the header. Rows that FromCsv
            // rejects are skipped one by one.
            foreach (var line in File.ReadLines(path).Skip(1))
            {
                TestRun? r = FromCsv(line);
                if (r != null) runs.Add(r);
            }
        }
        catch { /* reading is best-effort */ }
        return runs;
    }

    public static TestRun? FromCsv(string line)
    {
        // N yields null for empty or unparseable text. S maps an unparseable or empty value to
        // zero seconds.
        double? N(string v) => double.TryParse(v, NumberStyles.Float, Inv, out var d) ? d : null;
        DateTime? T(string v) => DateTime.TryParse(v, Inv, DateTimeStyles.None, out var d) ? d : null;
        TimeSpan S(string v) => TimeSpan.FromSeconds(N(v) ?? 0);

        var f = SplitCsv(line);
        // A row needs at least 18 fields, a valid Guid and a parseable start time, or it is
        // skipped. Any extra trailing fields are ignored.
        if (f.Count < 18 || !Guid.TryParse(f[0], out var id) || T(f[1]) is not DateTime start) return null;
        // Error cores are split on spaces, and any non-integer or negative entries are dropped,
        // for example "3 x 7" becomes [3, 7].
        var summary = new RunSummary(
            S(f[3]), N(f[7]), N(f[8]), N(f[9]), N(f[10]), N(f[11]), N(f[12]),
            S(f[13]), S(f[14]),
            int.TryParse(f[15], NumberStyles.Integer, Inv, out var we) ? we : 0,
            f[16].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => int.TryParse(c, out var v) ? v : -1).Where(i => i >= 0).ToList());
        // Empty notes and recording path become null, mirroring the ?? "" in ToCsv. Result text
        // that does not name a RunResult yields null.
        return new TestRun(id, f[4], f[5].Length == 0 ? null : f[5], start, T(f[2]),
            Enum.TryParse<RunResult>(f[6], out var res) ? res : null, summary,
            f[17].Length == 0 ? null : f[17]);
    }

    /// <summary>
    /// Wraps the value in quotes and doubles the embedded quotes. CR and LF become spaces because
    /// ReadAll splits the file by lines. For example, He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\"", "\"\"")
        .Replace("\r", " ").Replace("\n", " ") + "\"";

    /// <summary>Minimal RFC 4180 splitter (quoted fields, doubled quotes).</summary>
    public static List<string> SplitCsv(string line)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        // q is true while inside a quoted field, so commas there stay part of the value. For
        // example, a,"b,""c""",d splits into a | b,"c" | d.
        bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (q)
            {
                // A doubled quote inside quotes emits one quote, and the second one is skipped by
                // advancing i.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') q = false; else cur.Append(c);
            }
            else if (c == '"') q = true;
            else if (c == ',') { list.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field has no trailing comma, so it is added after the loop. An empty line
        // yields one empty field and fails FromCsv's 18-field check.
        list.Add(cur.ToString());
        return list;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
