/*
 * Contract for listing, finding and dating stored HTML diagnostic reports.
 */
using PeldaTia.Models;

namespace PeldaTia.Services;

public interface IDiagnosticReportService
{
    IReadOnlyList<DiagnosticReport> GetReports(DateOnly? date);
    DiagnosticReport? GetByFileName(string fileName);
    IReadOnlyList<DateOnly> GetAvailableDates();
}
