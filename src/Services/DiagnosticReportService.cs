using Microsoft.Extensions.Options;
using PeldaTia.Models;

namespace PeldaTia.Services;

public class DiagnosticReportService : IDiagnosticReportService
{
    private readonly string _root;

    public DiagnosticReportService(IOptions<MonitorOptions> options, IWebHostEnvironment env)
    {
        _root = Path.IsPathRooted(options.Value.ReportsRoot)
            ? options.Value.ReportsRoot
            : Path.Combine(env.ContentRootPath, options.Value.ReportsRoot);
    }

    public IReadOnlyList<DiagnosticReport> GetReports(DateOnly? date)
    {
        if (!Directory.Exists(_root)) return [];

        IEnumerable<string> directories;
        if (date is not null)
        {
            var dateFolder = Path.Combine(_root, date.Value.ToString("yyyyMMdd"));
            directories = Directory.Exists(dateFolder) ? [dateFolder] : Enumerable.Empty<string>();
        }
        else
        {
            directories = Directory.EnumerateDirectories(_root).OrderByDescending(d => d);
        }

        var reports = new List<DiagnosticReport>();
        foreach (var dir in directories)
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*.html"))
            {
                var fi = new FileInfo(file);
                reports.Add(new DiagnosticReport(Path.GetFileName(file), fi.FullName, fi.LastWriteTime, fi.Length));
            }
        }
        return reports.OrderByDescending(r => r.ModifiedAt).ToList();
    }

    public DiagnosticReport? GetByFileName(string fileName)
    {
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName)) return null;
        return GetReports(null).FirstOrDefault(r => r.FileName == safeName);
    }
}
