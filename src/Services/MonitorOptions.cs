/*
 * Monitor settings; reports go under Reports and are kept 30 days unless configured otherwise.
 */
namespace PeldaTia.Services;

public sealed class MonitorOptions
{
    public string ReportsRoot { get; set; } = "Reports";
    public string? UploadToken { get; set; }
    public int RetentionDays { get; set; } = 30;
    public string? AccessPassword { get; set; }
}
