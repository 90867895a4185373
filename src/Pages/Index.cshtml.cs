/*
 * Home page model: OnGet fills the list of dates that have reports, then the reports for the Date
 * query value, which binds on GET and is passed on as is, null included.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PeldaTia.Models;
using PeldaTia.Services;

namespace PeldaTia.Pages;

public sealed class IndexModel(IDiagnosticReportService service) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public DateOnly? Date { get; set; }

    public IReadOnlyList<DateOnly> AvailableDates { get; private set; } = [];
    public IReadOnlyList<DiagnosticReport> Reports { get; private set; } = [];

    public void OnGet()
    {
        AvailableDates = service.GetAvailableDates();
        Reports = service.GetReports(Date);
    }
}
