/*
 * Reads HTML diagnostic reports stored under a reports root, one subfolder per yyyyMMdd day, and
 * turns each file into a DiagnosticReport. The public methods only locate files and pass each path
 * to ParseReport. ParseReport pulls values out of metric cards, labelled strong tags, headed lists
 * and tables with regexes, trying several sources per field in order. It then derives used RAM and
 * a severity. Nothing is cached: every call lists the folders and re-reads and re-parses each
 * matching file.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using PeldaTia.Models;

namespace PeldaTia.Services;

public sealed partial class DiagnosticReportService : IDiagnosticReportService
{
    private readonly IWebHostEnvironment _environment;
    /// <summary>
    /// Captured once at construction, so this instance does not see later configuration changes.
    /// </summary>
    private readonly MonitorOptions _options;

    public DiagnosticReportService(IWebHostEnvironment environment, IOptions<MonitorOptions> options)
    {
        _environment = environment;
        _options = options.Value;
    }

    /// <summary>
    /// With a date, only .html files directly inside that day's folder are read; without one, every
    /// .html file at any depth under the root. Results put CRITICAL first, then WARNING, then the
    /// rest. Within each group the newest come first, by GeneratedAt or, when that is absent, the
    /// file's last write time.
    /// </summary>
    public IReadOnlyList<DiagnosticReport> GetReports(DateOnly? date = null)
    {
        var root = ResolveReportsRoot();
        if (!Directory.Exists(root))
        {
            return Array.Empty<DiagnosticReport>();
        }

        IEnumerable<string> files;
        if (date.HasValue)
        {
            var folder = Path.Combine(root, date.Value.ToString("yyyyMMdd"));
            files = Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.html", SearchOption.TopDirectoryOnly) : Array.Empty<string>();
        }
        else
        {
            files = Directory.EnumerateFiles(root, "*.html", SearchOption.AllDirectories);
        }

        return files
            .Select(ParseReport)
            .OrderByDescending(r => r.Severity == "CRITICAL")
            .ThenByDescending(r => r.Severity == "WARNING")
            .ThenByDescending(r => r.GeneratedAt ?? r.FileModifiedAt)
            .ToList();
    }

    /// <summary>
    /// Subfolders whose names are not an exact yyyyMMdd date are ignored, and dates come back
    /// newest first.
    /// </summary>
    public IReadOnlyList<DateOnly> GetAvailableDates()
    {
        var root = ResolveReportsRoot();
        if (!Directory.Exists(root))
        {
            return Array.Empty<DateOnly>();
        }

        return Directory.EnumerateDirectories(root)
            .Select(Path.GetFileName)
            .Where(name => DateOnly.TryParseExact(name, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .Select(name => DateOnly.ParseExact(name!, "yyyyMMdd", CultureInfo.InvariantCulture))
            .OrderByDescending(d => d)
            .ToList();
    }

    /// <summary>
    /// Only the final name component is kept, so directory parts in the argument are dropped. The
    /// root is searched recursively, and when several day folders hold the same name, the first one
    /// enumerated is parsed.
    /// </summary>
    public DiagnosticReport? GetByFileName(string fileName)
    {
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            return null;
        }

        var root = ResolveReportsRoot();
        if (!Directory.Exists(root))
        {
            return null;
        }

        var match = Directory.EnumerateFiles(root, safeName, SearchOption.AllDirectories).FirstOrDefault();
        return match is null ? null : ParseReport(match);
    }

    /// <summary>
    /// A relative ReportsRoot is resolved against the content root, the same way the upload
    /// endpoint picks its folder.
    /// </summary>
    private string ResolveReportsRoot()
    {
        return Path.IsPathRooted(_options.ReportsRoot)
            ? _options.ReportsRoot
            : Path.Combine(_environment.ContentRootPath, _options.ReportsRoot);
    }

    /// <summary>
    /// Fields with several sources take the first non-null value in the order written. For free RAM
    /// that is the metric card, then a strong label, then the system table.
    /// </summary>
    private DiagnosticReport ParseReport(string path)
    {
        var html = File.ReadAllText(path);
        var metrics = ExtractMetricCards(html);
        var alerts = ExtractListAfterHeading(html, "Alertas");
        var recommendations = ExtractListAfterHeading(html, "Recomendaciones automáticas");
        var topPools = ExtractListAfterHeading(html, "Top 5 AppPools por memoria");

        // Server falls back from the Servidor label to the h1 suffix and then to the file name, so
        // it is never null.
        var server = ExtractStrongValue(html, "Servidor")
            ?? ExtractServerFromH1(html)
            ?? GuessServerFromFile(path);

        // Two spellings of the date label are tried. A value that DateTime cannot parse leaves
        // GeneratedAt null.
        var generatedAt = TryParseDate(ExtractStrongValue(html, "Fecha generación") ?? ExtractStrongValue(html, "Fecha generaciÃ³n"));

        var report = new DiagnosticReport
        {
            FileName = Path.GetFileName(path),
            FullPath = path,
            Server = server,
            ServerName = ExtractServerFromH1(html) ?? string.Empty,
            GeneratedAt = generatedAt,
            FileModifiedAt = File.GetLastWriteTime(path),
            Roles = GetMetric(metrics, "Roles detectados") ?? string.Empty,
            TotalRamGb = ExtractSystemRamValue(html, "TotalRAMGB"),
            FreeRamGb = GetNumber(metrics, "RAM libre") ?? GetNumberFromStrong(html, "RAM libre") ?? ExtractSystemRamValue(html, "FreeRAMGB"),
            UsedRamGb = GetNumber(metrics, "RAM usada"),
            W3wpProcesses = (int?)(GetNumber(metrics, "Procesos w3wp") ?? GetNumberFromStrong(html, "Procesos w3wp")),
            W3wpMemoryMb = GetNumber(metrics, "Memoria w3wp") ?? GetNumberFromStrong(html, "Memoria total w3wp"),
            CpuAveragePercent = GetNumber(metrics, "CPU promedio") ?? GetNumberFromStrong(html, "CPU promedio muestra"),
            DiskAveragePercent = GetNumber(metrics, "Disco promedio") ?? GetNumberFromStrong(html, "Disco promedio muestra"),
            ProcessorQueueLength = GetNumberFromStrong(html, "Processor Queue Length promedio"),
            DiskQueueLength = GetNumberFromStrong(html, "Disk Queue Length promedio"),
            Disks = ExtractDisks(html),
            Alerts = alerts,
            Recommendations = recommendations,
            TopAppPools = topPools
        };

        // Runs only when there is no RAM usada card: used RAM is total minus free, floored at
        // zero. Total 32 and free 10 give 22, and total 32 with free 40 gives 0.
        report.UsedRamGb ??= report.TotalRamGb.HasValue && report.FreeRamGb.HasValue
            ? Math.Max(0, report.TotalRamGb.Value - report.FreeRamGb.Value)
            : null;

        // Severity is computed last because it reads the finished report's numbers and alerts.
        report.Severity = CalculateSeverity(report, html);
        return report;
    }

    /// <summary>
    /// Any element with class bad, in single or double quotes, makes the report CRITICAL before any
    /// numbers are checked. Otherwise WARNING comes from a processor queue of 10 or more, CPU of 80
    /// or more, free RAM of 8 or less, or w3wp memory of 30000 or more. A null metric fails its
    /// comparison. Example: CPU 85 with free RAM 12 is WARNING, and so is any report with at least
    /// one alert.
    /// </summary>
    private static string CalculateSeverity(DiagnosticReport r, string html)
    {
        if (html.Contains("class='bad'", StringComparison.OrdinalIgnoreCase) || html.Contains("class=\"bad\"", StringComparison.OrdinalIgnoreCase))
        {
            return "CRITICAL";
        }

        if (r.ProcessorQueueLength >= 10 || r.CpuAveragePercent >= 80 || r.FreeRamGb <= 8 || r.W3wpMemoryMb >= 30000)
        {
            return "WARNING";
        }

        return r.Alerts.Count > 0 ? "WARNING" : "OK";
    }

    /// <summary>
    /// The label is the card text before its strong tag and the value is the strong text, both with
    /// tags removed and entities decoded. A label seen twice keeps its last value, and keys match
    /// ignoring case.
    /// </summary>
    private static Dictionary<string, string> ExtractMetricCards(string html)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var matches = MetricCardRegex().Matches(html);
        foreach (Match m in matches)
        {
            var key = Decode(RemoveTags(m.Groups[1].Value)).Trim();
            var value = Decode(RemoveTags(m.Groups[2].Value)).Trim();
            if (!string.IsNullOrWhiteSpace(key))
            {
                result[key] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// The h3 must contain exactly the heading text, and only a ul or p placed right after it is
    /// read. Each non-blank li becomes an item. A block without li, such as a p, becomes one item
    /// holding its whole text, so a paragraph under the Alertas heading counts as one alert.
    /// </summary>
    private static List<string> ExtractListAfterHeading(string html, string heading)
    {
        var escaped = Regex.Escape(heading);
        var pattern = "<h3[^>]*>\\s*" + escaped + "\\s*</h3>\\s*(?<block><ul>.*?</ul>|<p[^>]*>.*?</p>)";
        var match = Regex.Match(html, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success)
        {
            return new List<string>();
        }

        var block = match.Groups["block"].Value;
        var items = Regex.Matches(block, "<li[^>]*>(.*?)</li>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(x => Decode(RemoveTags(x.Groups[1].Value)).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        if (items.Count == 0)
        {
            var text = Decode(RemoveTags(block)).Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                items.Add(text);
            }
        }

        return items;
    }

    /// <summary>
    /// Reads the first table right after an h2 Discos heading and skips its first row as the
    /// header. Rows with fewer than five td cells are dropped. The columns are read as device,
    /// volume name, size, free and free percent, and unparsable numbers become null.
    /// </summary>
    private static List<DiskVolume> ExtractDisks(string html)
    {
        var disks = new List<DiskVolume>();
        var match = Regex.Match(html, "<h2[^>]*>\\s*Discos\\s*</h2>\\s*<table[^>]*>(?<table>.*?)</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success)
        {
            return disks;
        }

        var rows = Regex.Matches(match.Groups["table"].Value, "<tr[^>]*>(?<row>.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        foreach (Match row in rows.Skip(1))
        {
            var cells = Regex.Matches(row.Groups["row"].Value, "<td[^>]*>(?<cell>.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Select(cell => Decode(RemoveTags(cell.Groups["cell"].Value)).Trim())
                .ToList();

            if (cells.Count >= 5)
            {
                disks.Add(new DiskVolume
                {
                    DeviceId = cells[0],
                    VolumeName = cells[1],
                    SizeGb = ParseNumber(cells[2]),
                    FreeGb = ParseNumber(cells[3]),
                    FreePercent = ParseNumber(cells[4])
                });
            }
        }

        return disks;
    }

    /// <summary>
    /// Finds the system information table under either spelling of its h2. Header names come from
    /// the th cells of the first row and values from the td cells of the second row. Returns the
    /// number under the header that matches columnName ignoring case. A missing table, fewer than
    /// two rows or no matching header gives null.
    /// </summary>
    private static double? ExtractSystemRamValue(string html, string columnName)
    {
        var tableMatch = Regex.Match(html, "<h2[^>]*>\\s*Información del sistema\\s*</h2>\\s*<table[^>]*>(?<table>.*?)</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!tableMatch.Success)
        {
            tableMatch = Regex.Match(html, "<h2[^>]*>\\s*InformaciÃ³n del sistema\\s*</h2>\\s*<table[^>]*>(?<table>.*?)</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!tableMatch.Success)
            {
                return null;
            }
        }

        var rows = Regex.Matches(tableMatch.Groups["table"].Value, "<tr[^>]*>(?<row>.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (rows.Count < 2)
        {
            return null;
        }

        var headers = Regex.Matches(rows[0].Groups["row"].Value, "<th[^>]*>(?<cell>.*?)</th>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(cell => Decode(RemoveTags(cell.Groups["cell"].Value)).Trim())
            .ToList();
        var values = Regex.Matches(rows[1].Groups["row"].Value, "<td[^>]*>(?<cell>.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(cell => Decode(RemoveTags(cell.Groups["cell"].Value)).Trim())
            .ToList();

        var index = headers.FindIndex(h => string.Equals(h, columnName, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index < values.Count ? ParseNumber(values[index]) : null;
    }

    /// <summary>
    /// Returns the text after a strong label with an optional colon, up to the next tag;
    /// &lt;strong&gt;Servidor:&lt;/strong&gt; WEB01&lt;br&gt; gives WEB01. Only the first
    /// occurrence is used.
    /// </summary>
    private static string? ExtractStrongValue(string html, string label)
    {
        var regex = "<strong>\\s*" + Regex.Escape(label) + "\\s*:?\\s*</strong>\\s*([^<]+)";
        var match = Regex.Match(html, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return match.Success ? Decode(match.Groups[1].Value).Trim() : null;
    }

    /// <summary>
    /// Takes the text after the first hyphen from which the rest runs to &lt;/h1&gt; without
    /// another tag, so Diagnóstico - SRV-01 gives SRV-01.
    /// </summary>
    private static string? ExtractServerFromH1(string html)
    {
        var match = Regex.Match(html, "<h1[^>]*>.*?-\\s*([^<]+)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return match.Success ? Decode(match.Groups[1].Value).Trim() : null;
    }

    /// <summary>
    /// A name like diagnostico_SRV01_1200 gives SRV01; any other name is used whole, without its
    /// extension.
    /// </summary>
    private static string GuessServerFromFile(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var match = Regex.Match(name, "diagnostico_([^_]+)_", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : name;
    }

    private static string? GetMetric(Dictionary<string, string> metrics, string key)
    {
        return metrics.TryGetValue(key, out var value) ? value : null;
    }

    private static double? GetNumber(Dictionary<string, string> metrics, string key)
    {
        return metrics.TryGetValue(key, out var value) ? ParseNumber(value) : null;
    }

    private static double? GetNumberFromStrong(string html, string label)
    {
        return ParseNumber(ExtractStrongValue(html, label));
    }

    /// <summary>
    /// Commas become dots and the first number in the text is parsed with invariant culture. 12,5
    /// GB gives 12.5, and text without digits gives null.
    /// </summary>
    private static double? ParseNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Replace(",", ".");
        var match = Regex.Match(normalized, @"-?\d+(\.\d+)?");
        return match.Success && double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>
    /// Parsed with invariant culture and treated as local time; unparsable text gives null.
    /// </summary>
    private static DateTime? TryParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date) ? date : null;
    }

    /// <summary>
    /// Tags and line breaks become spaces so neighbouring texts do not run together; callers trim
    /// the ends.
    /// </summary>
    private static string RemoveTags(string value)
    {
        return Regex.Replace(value, "<.*?>", " ", RegexOptions.Singleline).Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// After entities are decoded, a few two-character sequences are replaced with accented vowels
    /// so labels compare as they are written in this code.
    /// </summary>
    private static string Decode(string value)
    {
        return WebUtility.HtmlDecode(value)
            .Replace("Ã³", "ó")
            .Replace("Ã¡", "á")
            .Replace("Ã©", "é")
            .Replace("Ã\u00AD", "í")
            .Replace("Ãº", "ú")
            .Replace("mÃ¡s", "más");
    }

    /// <summary>
    /// The label group stops at the first strong tag, and the whole match ends at the first closing
    /// div after that tag.
    /// </summary>
    [GeneratedRegex("<div[^>]*class=['\\\"]metric-card['\\\"][^>]*>(.*?)<strong>(.*?)</strong>.*?</div>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex MetricCardRegex();
}
