/*
 * Holds the values parsed from one HTML diagnostic report file. Every numeric metric is nullable
 * because the source HTML may lack it, so null means the value was not found rather than zero.
 */
namespace PeldaTia.Models;

public sealed class DiagnosticReport
{
    public required string FileName { get; init; }
    public required string FullPath { get; init; }
    public required string Server { get; init; }
    public string ServerName { get; init; } = string.Empty;
    public DateTime? GeneratedAt { get; init; }
    public DateTime FileModifiedAt { get; init; }
    public string Roles { get; init; } = string.Empty;
    public double? TotalRamGb { get; init; }
    public double? FreeRamGb { get; init; }
    /// <summary>
    /// Settable so the parser can derive it from total and free RAM after the object is built.
    /// </summary>
    public double? UsedRamGb { get; set; }
    public int? W3wpProcesses { get; init; }
    public double? W3wpMemoryMb { get; init; }
    public double? CpuAveragePercent { get; init; }
    public double? DiskAveragePercent { get; init; }
    public double? ProcessorQueueLength { get; init; }
    public double? DiskQueueLength { get; init; }
    public List<DiskVolume> Disks { get; init; } = [];
    public List<string> Alerts { get; init; } = [];
    public List<string> Recommendations { get; init; } = [];
    public List<string> TopAppPools { get; init; } = [];
    /// <summary>
    /// Set after parsing to OK, WARNING or CRITICAL.
    /// </summary>
    public string Severity { get; set; } = "OK";
}
