/*
 * On GET, looks up the diagnostic report named by the file query parameter and exposes it as
 * Report.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PeldaTia.Models;
using PeldaTia.Services;

namespace PeldaTia.Pages;

public sealed class ReportModel : PageModel
{
    private readonly IDiagnosticReportService _service;

    public ReportModel(IDiagnosticReportService service)
    {
        _service = service;
    }

    /// <summary>
    /// Stays empty when the request has no file parameter.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "file")]
    public string ReportFileName { get; set; } = string.Empty;

    public DiagnosticReport? Report { get; private set; }

    public void OnGet()
    {
        Report = _service.GetByFileName(ReportFileName);
    }
}
