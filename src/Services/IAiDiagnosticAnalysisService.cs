/*
 * Contract for the AI analysis service, plus the records that carry a parsed model reply as a
 * status and per-column value lists.
 */
namespace PeldaTia.Services;

public interface IAiDiagnosticAnalysisService
{
    Task<string?> GetMetricsSummaryAsync(string errorFile, string errorPath, CancellationToken cancellationToken);
    Task<AiResponseEnvelope?> GetConfiguredAiResponseEnvelopeAsync(string errorFile, string errorPath, CancellationToken cancellationToken);
    Task<string?> GetConfiguredAiResponseAsync(string errorFile, string errorPath, CancellationToken cancellationToken);
    Task<string?> GetErrorResponseAsync(string errorFile, string errorPath, CancellationToken cancellationToken, string? prompt = null, string? endpointUrl = null, string? apiKey = null);
}

public record AiResponseEnvelope(
    string? Status,
    IReadOnlyList<AiResponseEnvelopeItem> Items);

/// <summary>
/// ColumnNo is the BusinessData property name from the reply, or the value text of an
/// AgentResponseCl property.
/// </summary>
public record AiResponseEnvelopeItem(
    string? ColumnNo,
    IReadOnlyList<string> Data);
