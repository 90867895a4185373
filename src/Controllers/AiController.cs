/*
 * Serves the AI feature to signed-in users only. The settings actions read and replace the stored
 * AI agent settings through the config service. The summary and analysis actions each look up the
 * file query value as a known report and answer 404 with a Spanish message when none matches.
 * Otherwise they pass the report's name and full path to the analysis service. The summary is
 * returned as sanitized plain text, and the analysis reply is passed through as JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PeldaTia.Services;

namespace PeldaTia.Controllers;

[Authorize]
[ApiController]
[Route("api/ai")]
public sealed class AiController(
    IDiagnosticReportService reportService,
    IAiAgentConfigService configService,
    IAiDiagnosticAnalysisService analysisService) : ControllerBase
{
    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings() => Ok(await configService.GetSettingsAsync());

    [HttpPut("settings")]
    public async Task<IActionResult> SaveSettings(AiAgentSettings settings)
    {
        await configService.SaveSettingsAsync(settings);
        return NoContent();
    }

    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromQuery] string file, CancellationToken cancellationToken)
    {
        var report = reportService.GetByFileName(file);
        if (report is null)
        {
            return NotFound("Reporte no encontrado.");
        }

        // Passes the report's own name and full path, not the raw query value.
        var summary = await analysisService.GetMetricsSummaryAsync(report.FileName, report.FullPath, cancellationToken);
        // A null summary becomes empty text before sanitizing, so the request still answers with a
        // plain-text body.
        return Content(DiagnosticSanitizer.Sanitize(summary ?? string.Empty), "text/plain; charset=utf-8");
    }

    [HttpPost("analysis")]
    public async Task<IActionResult> GetAnalysis([FromQuery] string file, CancellationToken cancellationToken)
    {
        var report = reportService.GetByFileName(file);
        if (report is null)
        {
            return NotFound("Reporte no encontrado.");
        }

        var response = await analysisService.GetConfiguredAiResponseAsync(report.FileName, report.FullPath, cancellationToken);
        // A null reply becomes 204, and any other text is returned unchanged, without the
        // sanitizing the summary gets.
        return response is null ? NoContent() : Content(response, "application/json; charset=utf-8");
    }
}
