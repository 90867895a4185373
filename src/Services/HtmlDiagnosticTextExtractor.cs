/*
 * Turns an HTML report's metric cards into plain "label: value" lines joined by the platform
 * newline. It uses the same card pattern as DiagnosticReportService but does not remove tags or
 * decode entities. Blank input, or a page with no cards, gives null.
 */
using System.Text.RegularExpressions;

namespace PeldaTia.Services;

public partial class HtmlDiagnosticTextExtractor : IHtmlDiagnosticTextExtractor
{
    public string? Extract(string htmlContent)
    {
        if (string.IsNullOrWhiteSpace(htmlContent)) return null;

        var cardMatches = MetricCardRegex().Matches(htmlContent);
        if (cardMatches.Count == 0) return null;

        var lines = new List<string>(cardMatches.Count);
        foreach (Match m in cardMatches)
        {
            var label = m.Groups[1].Value;
            var value = m.Groups[2].Value;
            lines.Add($"{label}: {value}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    [GeneratedRegex("<div[^>]*class=['\\\"]metric-card['\\\"][^>]*>(.*?)<strong>(.*?)</strong>.*?</div>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex MetricCardRegex();
}
