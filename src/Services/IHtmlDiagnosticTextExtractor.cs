/*
 * Contract for turning report HTML into plain metric text, or null.
 */
namespace PeldaTia.Services;

public interface IHtmlDiagnosticTextExtractor
{
    string? Extract(string htmlContent);
}
