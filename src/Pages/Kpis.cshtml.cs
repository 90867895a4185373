/*
 * Builds a one-day dashboard of server health figures from diagnostic reports. OnGet picks a date,
 * loads that day's reports, keeps only the newest report per server, and derives the totals,
 * averages, extremes and per-disk rows from those latest reports. The Max values are denominators
 * for BarWidth, which turns a reading into a percent string clamped to 0–100. RamTotalGb and
 * RamUsedGb fill in missing RAM figures from the ones present, and DiskKpi flattens each disk of
 * each server into one sortable row.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PeldaTia.Models;
using PeldaTia.Services;

namespace PeldaTia.Pages;

public sealed class KpisModel(IDiagnosticReportService service) : PageModel
{
    /// <summary>
    /// Binds from the query string on GET as well, so a chosen date survives a reload; when absent,
    /// OnGet picks one.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateOnly? Date { get; set; }

    public IReadOnlyList<DateOnly> AvailableDates { get; private set; } = [];
    public IReadOnlyList<DiagnosticReport> Reports { get; private set; } = [];
    public IReadOnlyList<DiagnosticReport> LatestReports { get; private set; } = [];
    public IReadOnlyList<DiskKpi> DiskKpis { get; private set; } = [];
    public DateTime? LastReportAt { get; private set; }
    public int TotalServers { get; private set; }
    public int WarningCount { get; private set; }
    public int CriticalCount { get; private set; }
    public int TotalAlerts { get; private set; }
    public int TotalW3wpProcesses { get; private set; }
    public double TotalW3wpMemoryMb { get; private set; }
    public double TotalRamGb { get; private set; }
    public double TotalUsedRamGb { get; private set; }
    public double TotalFreeRamGb { get; private set; }
    public double TotalRamUsedPercent { get; private set; }
    public double TotalDiskSizeGb { get; private set; }
    public double TotalDiskFreeGb { get; private set; }
    public double TotalDiskFreePercent { get; private set; }
    public double AverageCpuPercent { get; private set; }
    public double AverageFreeRamGb { get; private set; }
    public DiagnosticReport? LowestFreeRamReport { get; private set; }
    public DiagnosticReport? HighestW3wpMemoryReport { get; private set; }
    public DiagnosticReport? HighestCpuReport { get; private set; }
    public DiagnosticReport? HighestQueueReport { get; private set; }
    public DiskKpi? LowestDisk { get; private set; }
    /// <summary>
    /// These start at 1 and OnGet keeps them at least 1, so every bar is scaled against a positive
    /// maximum.
    /// </summary>
    public double MaxFreeRamGb { get; private set; } = 1;
    public double MaxTotalRamGb { get; private set; } = 1;
    public double MaxW3wpProcesses { get; private set; } = 1;
    public double MaxW3wpMemoryMb { get; private set; } = 1;
    public double MaxCpuPercent { get; private set; } = 1;
    public double MaxQueueLength { get; private set; } = 1;

    public void OnGet()
    {
        AvailableDates = service.GetAvailableDates();
        // The fallback is today when the service lists it, otherwise whatever date the service
        // lists first.
        if (Date is null && AvailableDates.Count > 0)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);

            Date = AvailableDates.Contains(today)
                ? today
                : AvailableDates[0];
        }

        // With no dates available, null is passed in place of the date.
        Reports = service.GetReports(AvailableDates.Count == 0 ? null : Date);
        // Grouping ignores case, so "WEB01" and "web01" are one server; the newest report by
        // GeneratedAt, or FileModifiedAt when that is missing, wins. Sorting on the booleans
        // descending puts CRITICAL servers first, then WARNING, then the rest, each by server
        // name.
        LatestReports = Reports
            .GroupBy(r => r.Server, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.GeneratedAt ?? r.FileModifiedAt).First())
            .OrderByDescending(r => r.Severity == "CRITICAL")
            .ThenByDescending(r => r.Severity == "WARNING")
            .ThenBy(r => r.Server)
            .ToList();
        // The cast to DateTime? makes an empty report list yield null rather than
        // DateTime.MinValue.
        LastReportAt = Reports
            .Select(r => (DateTime?)(r.GeneratedAt ?? r.FileModifiedAt))
            .OrderByDescending(d => d)
            .FirstOrDefault();

        TotalServers = LatestReports.Count;
        // Critical servers are counted here too, so this is servers at warning or worse.
        WarningCount = LatestReports.Count(r => r.Severity is "WARNING" or "CRITICAL");
        CriticalCount = LatestReports.Count(r => r.Severity == "CRITICAL");
        TotalAlerts = LatestReports.Sum(r => r.Alerts.Count);
        TotalW3wpProcesses = LatestReports.Sum(r => r.W3wpProcesses ?? 0);
        TotalW3wpMemoryMb = LatestReports.Sum(r => r.W3wpMemoryMb ?? 0);
        TotalRamGb = LatestReports.Sum(r => r.TotalRamGb ?? ((r.FreeRamGb ?? 0) + (r.UsedRamGb ?? 0)));
        // When UsedRamGb is null, RamUsedGb derives it as total minus free, never below zero.
        TotalUsedRamGb = LatestReports.Sum(r => r.UsedRamGb ?? RamUsedGb(r));
        TotalFreeRamGb = LatestReports.Sum(r => r.FreeRamGb ?? 0);
        // Fleet-wide percentage from the summed figures; a zero total gives 0 instead of dividing
        // by zero.
        TotalRamUsedPercent = TotalRamGb <= 0 ? 0 : (TotalUsedRamGb / TotalRamGb) * 100;
        TotalDiskSizeGb = LatestReports.Sum(r => r.Disks.Sum(d => d.SizeGb ?? 0));
        TotalDiskFreeGb = LatestReports.Sum(r => r.Disks.Sum(d => d.FreeGb ?? 0));
        TotalDiskFreePercent = TotalDiskSizeGb <= 0 ? 0 : (TotalDiskFreeGb / TotalDiskSizeGb) * 100;
        AverageCpuPercent = Average(LatestReports.Select(r => r.CpuAveragePercent));
        AverageFreeRamGb = Average(LatestReports.Select(r => r.FreeRamGb));
        // Disks with no size, free space or percent are dropped; the rest run from least free
        // space up, with unknown percentages sorted last via double.MaxValue.
        DiskKpis = LatestReports
            .SelectMany(r => r.Disks.Select(d => new DiskKpi(r.Server, d)))
            .Where(d => d.SizeGb is not null || d.FreeGb is not null || d.FreePercent is not null)
            .OrderBy(d => d.FreePercent ?? double.MaxValue)
            .ToList();
        // The first row with a known percentage is the fullest disk across all servers.
        LowestDisk = DiskKpis.FirstOrDefault(d => d.FreePercent is not null);
        LowestFreeRamReport = LatestReports.Where(r => r.FreeRamGb is not null).OrderBy(r => r.FreeRamGb).FirstOrDefault();
        HighestW3wpMemoryReport = LatestReports.Where(r => r.W3wpMemoryMb is not null).OrderByDescending(r => r.W3wpMemoryMb).FirstOrDefault();
        HighestCpuReport = LatestReports.Where(r => r.CpuAveragePercent is not null).OrderByDescending(r => r.CpuAveragePercent).FirstOrDefault();
        HighestQueueReport = LatestReports.Where(r => r.ProcessorQueueLength is not null).OrderByDescending(r => r.ProcessorQueueLength).FirstOrDefault();
        MaxFreeRamGb = MaxOrOne(LatestReports.Select(r => r.FreeRamGb));
        MaxTotalRamGb = MaxOrOne(LatestReports.Select(r => (double?)RamTotalGb(r)));
        // DefaultIfEmpty keeps Max from throwing when there are no reports.
        MaxW3wpProcesses = Math.Max(1, LatestReports.Select(r => r.W3wpProcesses ?? 0).DefaultIfEmpty(0).Max());
        MaxW3wpMemoryMb = MaxOrOne(LatestReports.Select(r => r.W3wpMemoryMb));
        // CPU bars use at least a 100 scale, so a 40% reading draws a 40% bar unless some server
        // reports above 100.
        MaxCpuPercent = Math.Max(100, MaxOrOne(LatestReports.Select(r => r.CpuAveragePercent)));
        MaxQueueLength = MaxOrOne(LatestReports.Select(r => r.ProcessorQueueLength));
    }

    /// <summary>
    /// Example: value 3 and max 8 give 37.5, returned as "37.5%"; invariant culture keeps the
    /// decimal point whatever the server locale.
    /// </summary>
    public string BarWidth(double? value, double max)
    {
        if (value is null || max <= 0)
        {
            return "0%";
        }

        var percent = Math.Clamp(value.Value / max * 100, 0, 100);
        return percent.ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }

    private static double Average(IEnumerable<double?> values)
    {
        // Null readings are skipped rather than counted as zero; no readings at all give 0.
        var items = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return items.Count == 0 ? 0 : items.Average();
    }

    private static double MaxOrOne(IEnumerable<double?> values)
    {
        // An empty sequence yields 0 instead of throwing, and the result is raised to 1, so a
        // largest value of 0.4 still gives 1.
        var max = values.Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(0).Max();
        return Math.Max(1, max);
    }

    public static double RamTotalGb(DiagnosticReport report) =>
        report.TotalRamGb ?? ((report.FreeRamGb ?? 0) + (report.UsedRamGb ?? 0));

    /// <summary>
    /// Example: no UsedRamGb, total 16 and free 6 give 10; with no total and no used figure, total
    /// equals free and used comes out 0.
    /// </summary>
    public static double RamUsedGb(DiagnosticReport report) =>
        report.UsedRamGb ?? Math.Max(0, RamTotalGb(report) - (report.FreeRamGb ?? 0));

    public static double RamUsedPercent(DiagnosticReport report)
    {
        var total = RamTotalGb(report);
        return total <= 0 ? 0 : (RamUsedGb(report) / total) * 100;
    }
}

public sealed record DiskKpi(string Server, DiskVolume Disk)
{
    public string DeviceId => Disk.DeviceId;
    public string? VolumeName => Disk.VolumeName;
    public double? SizeGb => Disk.SizeGb;
    public double? FreeGb => Disk.FreeGb;
    public double? FreePercent => Disk.FreePercent;
    /// <summary>
    /// Example: 25% free gives 75% used; an unknown free percentage gives 0.
    /// </summary>
    public double UsedPercent => FreePercent is null ? 0 : Math.Clamp(100 - FreePercent.Value, 0, 100);
    public string DisplayName => string.IsNullOrWhiteSpace(VolumeName)
        ? $"{Server} {DeviceId}"
        : $"{Server} {DeviceId} {VolumeName}";
}
