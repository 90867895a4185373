/*
 * Turns a stored error report file into a request for a chat-completions endpoint and reads the
 * reply back. GetErrorResponseAsync reads the file and cuts out an inner data block with fixed
 * regexes. It splits that block into numbered columns and repeating row sets and pairs them with
 * fixed identifier metrics. It then writes the payload under the content root's monitor folder,
 * posts it and returns the raw body. The GetConfigured methods first load prompt, endpoint and key
 * from IAiAgentConfigService, and ParseAiResponse maps the reply into an AiResponseEnvelope.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PeldaTia.Services;

public partial class AiDiagnosticAnalysisService(
    IHttpClientFactory httpClientFactory,
    IHtmlDiagnosticTextExtractor extractor,
    IAiAgentConfigService aiAgentConfigService,
    IWebHostEnvironment env)
    : IAiDiagnosticAnalysisService
{
    /// <summary>
    /// These environment variables are read on each request, and a non-blank value overrides the
    /// configured endpoint, key or model.
    /// </summary>
    private const string AiEndpointEnvName = "GALNONOR_AI_ENDPOINT_URL";
    private const string AiApiKeyEnvName = "GALNONOR_AI_API_KEY";
    private const string AiModelEnvName = "GALNONOR_AI_MODEL";

    /// <summary>
    /// Request payloads are written here, one file per report name, and each call overwrites that
    /// file.
    /// </summary>
    private readonly string artifactDirectory = Path.Combine(env.ContentRootPath, "monitor");

    /// <summary>
    /// Needs the literal marker "PXP to AP:", then "-&gt;", then nested LIST, LGMR, GMR, LEMR and
    /// EMR openings. Group 1 is the text inside the closing brackets. The match is lazy, so it ends
    /// at the first run of five closing brackets.
    /// </summary>
    private static readonly Regex envResponseRegex = new("(?is)PXP to AP:.*?->\\s*LIST\\s*<\\s*LGMR\\s*<\\s*GMR\\s*<\\s*LEMR\\s*<\\s*EMR\\s*<\\s*(.*?)\\s*>\\s*>\\s*>\\s*>\\s*>");
    /// <summary>
    /// Captures the first quoted string right after a LEMR and EMR opening. Its value becomes the
    /// identifier stored under key "12".
    /// </summary>
    private static readonly Regex lemrRegex = new("(?is)<\\s*LEMR\\s*<\\s*EMR\\s*<\"([^\"]+)\"");
    /// <summary>
    /// Same nesting as envResponseRegex but without the marker. It finds a further inner block
    /// inside the text that was already extracted.
    /// </summary>
    private static readonly Regex dataBlockRegex = new("(?is)<\\s*LIST\\s*<\\s*LGMR\\s*<\\s*GMR\\s*<\\s*LEMR\\s*<\\s*EMR\\s*<\\s*(.*?)\\s*>\\s*>\\s*>\\s*>\\s*>");

    [GeneratedRegex("(?i)\\bhttps?://[^\\s\"'<>]+")]
    private static partial Regex UrlRegex();

    [GeneratedRegex("(?i)\\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}\\b")]
    private static partial Regex EmailRegex();

    /// <summary>
    /// Reads the file and returns its metric cards as text lines. A blank or missing path gives
    /// null without reading anything.
    /// </summary>
    public async Task<string?> GetMetricsSummaryAsync(string errorFile, string errorPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(errorPath) || !File.Exists(errorPath))
        {
            return null;
        }

        var content = await File.ReadAllTextAsync(errorPath, cancellationToken);
        return extractor.Extract(content);
    }

    /// <summary>
    /// Returns null when no settings load, when the endpoint reply is blank, or when the reply has
    /// no BusinessData object. HTTP failures from GetErrorResponseAsync propagate as exceptions.
    /// </summary>
    public async Task<AiResponseEnvelope?> GetConfiguredAiResponseEnvelopeAsync(string errorFile, string errorPath, CancellationToken cancellationToken)
    {
        var aiAgentConfig = await aiAgentConfigService.GetSettingsAsync();
        if (aiAgentConfig == null)
        {
            return null;
        }

        var responseBody = await GetErrorResponseAsync(
            errorFile,
            errorPath,
            cancellationToken,
            aiAgentConfig.Prompt,
            aiAgentConfig.EndpointUrl,
            aiAgentConfig.ApiKey);

        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        return ParseAiResponse(responseBody);
    }

    /// <summary>
    /// Works like the envelope method but returns a string. An unparsable reply is returned raw.
    /// Otherwise the result is an indented JSON object with Status (SUCCESS when the reply gave
    /// none) and BusinessData as the list of ColumnNo and Data items.
    /// </summary>
    public async Task<string?> GetConfiguredAiResponseAsync(string errorFile, string errorPath, CancellationToken cancellationToken)
    {
        var aiAgentConfig = await aiAgentConfigService.GetSettingsAsync();
        if (aiAgentConfig == null)
        {
            return null;
        }

        var responseBody = await GetErrorResponseAsync(
            errorFile,
            errorPath,
            cancellationToken,
            aiAgentConfig.Prompt,
            aiAgentConfig.EndpointUrl,
            aiAgentConfig.ApiKey);

        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        var envelope = ParseAiResponse(responseBody);
        if (envelope == null)
        {
            return responseBody;
        }

        return JsonSerializer.Serialize(new
        {
            Status = envelope.Status ?? "SUCCESS",
            BusinessData = envelope.Items
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Prompt, endpoint and key are optional and fall back to built-in values. The environment
    /// variables take priority over both the arguments and those fallbacks.
    /// </summary>
    public async Task<string?> GetErrorResponseAsync(
        string errorFile,
        string errorPath,
        CancellationToken cancellationToken,
        string? prompt = null,
        string? endpointUrl = null,
        string? apiKey = null)
    {
        if (string.IsNullOrWhiteSpace(errorPath) || !File.Exists(errorPath))
        {
            return null;
        }

        // With no errorFile, the path's file name without extension names both the payload and the
        // artifact file.
        var finalErrorFile = string.IsNullOrWhiteSpace(errorFile)
            ? Path.GetFileNameWithoutExtension(errorPath)
            : errorFile;

        var errorText = await File.ReadAllTextAsync(errorPath, cancellationToken);
        // When no marked block is found, the whole file text is analysed instead.
        var extractedData = ExtractHiddenResponseAndCustomIdentifiers(errorText, out var hideIdentifiers);
        if (string.IsNullOrWhiteSpace(extractedData))
        {
            extractedData = errorText;
        }

        var responseIdentifierMetrics = BuildResponseIdentifierMetrics(hideIdentifiers);
        var dataColumns = ExtractOuterDataColumns(extractedData);
        var repeatingRowsByColumnNo = ExtractRepeatingRowsByColumnNo(extractedData);
        // Text that does not split into quoted-key segments is sent as a single column "0" holding
        // the whole block.
        if (dataColumns.Count == 0)
        {
            dataColumns.Add("0", [extractedData]);
        }

        // Each numeric identifier key that is missing from the data gets an empty column, for
        // example "12" when the block lacks it.
        foreach (var metric in responseIdentifierMetrics.Where(metric =>
                     int.TryParse(metric.AgentResponseCl, out _) && !dataColumns.ContainsKey(metric.AgentResponseCl)))
        {
            dataColumns[metric.AgentResponseCl] = new List<string>();
        }

        // Only all-digit keys with at least one value are sent, sorted by numeric value: keys
        // "10", "2" and "00" come out as "00", "2", "10". Identifiers are matched by exact string,
        // so a metric for "00" does not attach to a column "0".
        var agentResponseColumns = dataColumns
            .Where(column => IsDigitsOnly(column.Key) && column.Value.Count > 0)
            .OrderBy(column => int.Parse(column.Key))
            .Select(column =>
            {
                var identifier = responseIdentifierMetrics.FirstOrDefault(metric => metric.AgentResponseCl == column.Key);
                repeatingRowsByColumnNo.TryGetValue(column.Key, out var repeatingRows);
                return new AgentResponseColumn(
                    column.Key,
                    identifier?.ResponseIdentifier,
                    identifier?.FilterKeyWord,
                    identifier?.DraftColumnTitle,
                    identifier?.AuthorisecolumnTitle,
                    column.Value,
                    repeatingRows);
            })
            .ToList();

        var errorData = new
        {
            FileName = finalErrorFile,
            AgentResponseColumns = agentResponseColumns
        };
        // Environment values win only when they are not blank. The endpoint then falls back to the
        // argument or a local default, and the key to the argument or a fixed string.
        var envEndpointUrl = Environment.GetEnvironmentVariable(AiEndpointEnvName);
        var finalEndpointUrl = !string.IsNullOrWhiteSpace(envEndpointUrl) ? envEndpointUrl : (endpointUrl ?? "http://localhost:8888/v1/chat/completions");
        var envApiKey = Environment.GetEnvironmentVariable(AiApiKeyEnvName);
        var finalApiKey = !string.IsNullOrWhiteSpace(envApiKey) ? envApiKey : (!string.IsNullOrWhiteSpace(apiKey) ? apiKey : "dummy-key");

        // With no override, ResolvePrompt returns the fixed instruction text, which opens the user
        // message. The prompt argument becomes the system message instead.
        var backgroundPrompt = ResolvePrompt(null);

        // A non-streaming chat-completions request with low temperature and a 4000-token cap.
        // errorData is serialized using the JSON names declared on AgentResponseColumn.
        var payload = new
        {
            model = GetConfiguredModel(),
            messages = new[]
            {
                new { role = "system", content = prompt ?? "You are an AI diagnostic assistant." },
                new { role = "user", content = $"{backgroundPrompt}\n\nError Data:\n{JsonSerializer.Serialize(errorData)}" }
            },
            stream = false,
            temperature = 0.2,
            max_tokens = 4000
        };

        // The payload is saved before sending, so the artifact exists even when the HTTP call
        // fails.
        var artifactPath = Path.Combine(artifactDirectory, $"{Path.GetFileNameWithoutExtension(finalErrorFile)}.json");
        Directory.CreateDirectory(artifactDirectory);
        await File.WriteAllTextAsync(artifactPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);

        // Creates a fresh client for each call with a five-minute timeout. A timeout or
        // cancellation surfaces as an exception rather than null.
        using var httpClient = httpClientFactory.CreateClient();
        httpClient.Timeout = TimeSpan.FromSeconds(300);
        var request = new HttpRequestMessage(HttpMethod.Post, finalEndpointUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", finalApiKey);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException instead of returning the error body.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the model environment variable when it is set, and a built-in model name otherwise.
    /// </summary>
    private string GetConfiguredModel()
    {
        var configuredModel = Environment.GetEnvironmentVariable(AiModelEnvName);
        return string.IsNullOrWhiteSpace(configuredModel) ? "qwen2.5-coder:7b" : configuredModel;
    }

    private string ResolvePrompt(string? promptOverride = null)
    {
        if (!string.IsNullOrWhiteSpace(promptOverride))
        {
            return promptOverride;
        }

        return "You are assisting with an error report monitoring tool. " +
               "You will receive structured error metadata (column indexes, response identifiers, and row values). " +
               "Your task: identify any URLs, email addresses, PAN numbers, and other personal/contact or sensitive information present in the provided metadata. " +
               "Return a single JSON array of objects, one per finding, with exactly these fields: " +
               "\"Type\" (e.g. Url, Email, PanNumber, AadhaarNumber, Other), " +
               "\"Category\" (a short category/subtype), " +
               "\"Data\" (the extracted sensitive value), " +
               "\"ColumnNo\" (the 0-based response column/field index you were given for this value). " +
               "Return ONLY the JSON array with no preamble, no markdown fences, and no explanation. " +
               "If nothing sensitive is found, return an empty JSON array [].";
    }

    /// <summary>
    /// Returns the inner data text and fills hideIdentifiers, or returns null with an empty
    /// dictionary when the marker pattern finds nothing. A LEMR value, when present, is stored
    /// under "12". The nested LIST block inside the response is preferred, and the whole response
    /// text is returned when there is none.
    /// </summary>
    private string? ExtractHiddenResponseAndCustomIdentifiers(string errorText, out Dictionary<string, string> hideIdentifiers)
    {
        hideIdentifiers = new Dictionary<string, string>();

        // Groups[1].Value is empty on a failed match, so the blank check also covers the no-match
        // case.
        var responseData = envResponseRegex.Match(errorText).Groups[1].Value;
        if (!string.IsNullOrWhiteSpace(responseData))
        {
            var lemrMatch = lemrRegex.Match(responseData);
            if (lemrMatch.Success)
            {
                hideIdentifiers.Add("12", lemrMatch.Groups[1].Value);
            }

            var dataMatch = dataBlockRegex.Match(responseData);
            return dataMatch.Success ? dataMatch.Groups[1].Value : responseData;
        }

        return null;
    }

    /// <summary>
    /// Maps each top-level segment shaped "key"!values to its list of quoted values. Segments of
    /// any other shape are skipped, keys compare ignoring case, and a repeated key keeps the last
    /// segment. Example: "0"!"a";"1"!&lt;"b";"c"&gt; gives 0 → [a] and 1 → [b, c].
    /// </summary>
    private static Dictionary<string, List<string>> ExtractOuterDataColumns(string dataBlock)
    {
        var columns = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(dataBlock))
        {
            return columns;
        }

        foreach (var segment in SplitTopLevelSegments(dataBlock))
        {
            var match = Regex.Match(segment.Trim(), "^\"([^\"]*)\"!(.+)$", RegexOptions.Singleline);
            if (!match.Success)
            {
                continue;
            }

            columns[match.Groups[1].Value] = ExtractQuotedValues(match.Groups[2].Value);
        }

        return columns;
    }

    /// <summary>
    /// Builds three fixed metrics for keys "00", "01" and "02", taking filter words h, x, y and
    /// titles H, X, Y in order. A "12" metric carrying the LEMR value is added when one was found.
    /// </summary>
    private static List<AgentResponseColumnStructureMetric> BuildResponseIdentifierMetrics(Dictionary<string, string> hideIdentifiers)
    {
        var metrics = new List<AgentResponseColumnStructureMetric>();

        var fixedFilterKeyWords = new[] { "h", "x", "y", "z" };
        var fixedAgentResponseCls = new[] { "00", "01", "02" };
        var fixedColumnTitles = new[] { "H", "X", "Y", "Z" };

        for (var i = 0; i < fixedAgentResponseCls.Length; i++)
        {
            metrics.Add(new AgentResponseColumnStructureMetric(
                fixedAgentResponseCls[i],
                null,
                fixedFilterKeyWords[i],
                fixedColumnTitles[i],
                fixedColumnTitles[i]));
        }

        if (hideIdentifiers.TryGetValue("12", out var identifierValue))
        {
            metrics.Add(new AgentResponseColumnStructureMetric(
                "12",
                identifierValue,
                "a",
                "D-12",
                "A-12"));
        }

        return metrics;
    }

    /// <summary>
    /// Reads repeating row sets keyed by column number. The first LGMR opening, up to its first
    /// '&gt;', lists the column numbers as quoted digits. Each number gets an empty set labelled
    /// ROW PAIR 1, 2 and so on in the order found. Every full LGMR … &lt;/LGMR&gt; block is then
    /// matched to a set by its first quoted number. Its three lists are filled from the LCBR/CBR,
    /// LFKBB/FKBB and LFKAB/FKAB parts, and blocks whose number was not listed are skipped.
    /// </summary>
    private static Dictionary<string, AgentResponseRowSet> ExtractRepeatingRowsByColumnNo(string dataBlock)
    {
        var repeatingRowsByColumnNo = new Dictionary<string, AgentResponseRowSet>(StringComparer.OrdinalIgnoreCase);

        var lgmrRegex = new Regex("(?s)<\\s*LGMR.*?>", RegexOptions.IgnoreCase);
        var lgmrMatch = lgmrRegex.Match(dataBlock);
        if (!lgmrMatch.Success)
        {
            return repeatingRowsByColumnNo;
        }

        var columnNumberMatches = Regex.Matches(lgmrMatch.Value, "\"(\\d{1,})\"");
        for (var i = 0; i < columnNumberMatches.Count; i++)
        {
            var columnNumber = columnNumberMatches[i].Groups[1].Value;
            repeatingRowsByColumnNo[columnNumber] = new AgentResponseRowSet(
                columnNumber,
                $"ROW PAIR {i + 1}",
                [],
                [],
                []);
        }

        foreach (Match match in Regex.Matches(dataBlock, "(?s)(<\\s*LGMR.*?</\\s*LGMR\\s*>)", RegexOptions.IgnoreCase))
        {
            var block = match.Groups[1].Value;
            var columnNumber = Regex.Match(block, "\"(\\d{1,})\"").Groups[1].Value;
            if (!int.TryParse(columnNumber, out _) || !repeatingRowsByColumnNo.TryGetValue(columnNumber, out var existingRowSet))
            {
                continue;
            }

            // Records are immutable, so with builds a copy that keeps the number and label and
            // replaces the three lists. A later block with the same number overwrites an earlier
            // one.
            repeatingRowsByColumnNo[columnNumber] = existingRowSet with
            {
                CustomerBankRowContent = ExtractQuotedValues(block, "(?i)LCBR\\s*<\\s*CBR\\s*<\\s*([^>]*)>\\s*>"),
                FilterKeyWordPairBRowContent = ExtractQuotedValues(block, "(?i)LFKBB\\s*<\\s*FKBB\\s*<\\s*([^>]*)>\\s*>"),
                FilterKeyWordPairARowContent = ExtractQuotedValues(block, "(?i)LFKAB\\s*<\\s*FKAB\\s*<\\s*([^>]*)>\\s*>")
            };
        }

        return repeatingRowsByColumnNo;
    }

    /// <summary>
    /// Splits on semicolons that are outside quotes and outside angle brackets, and keeps every
    /// other character, including the quotes. A '&gt;' never drives the depth below zero. Text
    /// after the last semicolon becomes the final segment, and empty input yields no segments.
    /// </summary>
    private static List<string> SplitTopLevelSegments(string value)
    {
        var segments = new List<string>();
        var current = new StringBuilder();
        var angleDepth = 0;
        var inQuote = false;

        foreach (var character in value)
        {
            if (character == '"')
            {
                // Inside quotes, '<', '>' and ';' are treated as plain text.
                inQuote = !inQuote;
                current.Append(character);
                continue;
            }

            if (!inQuote)
            {
                if (character == '<')
                {
                    angleDepth++;
                }
                else if (character == '>' && angleDepth > 0)
                {
                    angleDepth--;
                }

                if (character == ';' && angleDepth == 0)
                {
                    segments.Add(current.ToString());
                    current.Clear();
                    continue;
                }
            }

            current.Append(character);
        }

        if (current.Length > 0)
        {
            segments.Add(current.ToString());
        }

        return segments;
    }

    /// <summary>
    /// Returns the text between each pair of double quotes, in order, so "a" x "b" gives [a, b].
    /// With startPattern, only the first match of that pattern is scanned, and no match yields an
    /// empty list. An opening quote without a closing quote drops its text.
    /// </summary>
    private static List<string> ExtractQuotedValues(string segment, string? startPattern = null)
    {
        var workingSegment = segment;
        if (!string.IsNullOrWhiteSpace(startPattern))
        {
            var startMatch = Regex.Match(segment, startPattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!startMatch.Success)
            {
                return [];
            }

            workingSegment = startMatch.Value;
        }

        var values = new List<string>();
        var current = new StringBuilder();
        var inQuote = false;

        foreach (var character in workingSegment)
        {
            if (character == '"')
            {
                if (inQuote)
                {
                    values.Add(current.ToString());
                    current.Clear();
                }

                inQuote = !inQuote;
                continue;
            }

            if (inQuote)
            {
                current.Append(character);
            }
        }

        return values;
    }

    /// <summary>
    /// char.IsNumber accepts any Unicode number character, not only ASCII 0–9.
    /// </summary>
    private static bool IsDigitsOnly(string value)
    {
        return value.All(char.IsNumber);
    }

    /// <summary>
    /// Accepts either a chat-completions reply or a bare object. When the reply's message content
    /// parses to a JSON object, that object is read instead of the outer reply. A BusinessData
    /// object (any case) is required. Each of its properties becomes an item whose Data is the
    /// array's elements, or the single value, as text. Malformed JSON anywhere yields null.
    /// Example: {"Status":"OK","BusinessData":{"3":["v1","v2"],"5":"x"}} gives 3 → [v1, v2] and 5 →
    /// [x].
    /// </summary>
    private static AiResponseEnvelope? ParseAiResponse(string rawResponse)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(rawResponse);
            var root = document.RootElement;
            // A chat-completions reply carries the model's JSON text in choices[0].message.content.
            var choices = TryGetPropertyIgnoreCase(root, "choices");
            var message = choices?.ValueKind == JsonValueKind.Array && choices.Value.GetArrayLength() > 0 ? TryGetPropertyIgnoreCase(choices.Value[0], "message") : null;
            var content = message is null ? null : TryGetStringProperty(message.Value, "content");
            // Content that is not JSON throws JsonException, which makes the method return null.
            // Array or scalar content leaves root on the outer reply.
            using var contentDocument = content is null ? null : JsonDocument.Parse(content);
            if (contentDocument?.RootElement.ValueKind == JsonValueKind.Object)
            {
                root = contentDocument.RootElement;
            }

            var status = TryGetStringProperty(root, "Status") ?? TryGetStringProperty(root, "status");
            var container = TryGetPropertyIgnoreCase(root, "BusinessData") ?? TryGetPropertyIgnoreCase(root, "businessData");

            if (container == null)
            {
                return null;
            }

            var items = new List<AiResponseEnvelopeItem>();
            foreach (var property in container.Value.EnumerateObject())
            {
                var values = new List<string>();
                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in property.Value.EnumerateArray())
                    {
                        values.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.ToString());
                    }
                }
                else
                {
                    values.Add(property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.ToString());
                }

                // A property named AgentResponseCl uses its value's text as ColumnNo instead of
                // its name.
                items.Add(new AiResponseEnvelopeItem(
                    string.Equals(property.Name, "AgentResponseCl", StringComparison.OrdinalIgnoreCase) ? property.Value.ToString() : property.Name,
                    values));
            }

            return new AiResponseEnvelope(status, items);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case, or null when none does.
    /// </summary>
    private static JsonElement? TryGetPropertyIgnoreCase(JsonElement element, string propertyName)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Only a JSON string value is returned. Numbers, objects and null all give null.
    /// </summary>
    private static string? TryGetStringProperty(JsonElement element, string propertyName)
    {
        var propertyValue = TryGetPropertyIgnoreCase(element, propertyName);
        return propertyValue?.ValueKind == JsonValueKind.String ? propertyValue.Value.GetString() : null;
    }

    /// <summary>
    /// Serialized into the user message. The explicit JSON names fix the field names the model sees
    /// regardless of serializer options.
    /// </summary>
    private sealed record AgentResponseColumn(
        [property: System.Text.Json.Serialization.JsonPropertyName("AgentResponseCl")] string AgentResponseCl,
        [property: System.Text.Json.Serialization.JsonPropertyName("ResponseIdentifier")] string? ResponseIdentifier,
        [property: System.Text.Json.Serialization.JsonPropertyName("FilterKeyWord")] string? FilterKeyWord,
        [property: System.Text.Json.Serialization.JsonPropertyName("DraftColumnTitle")] string? DraftColumnTitle,
        [property: System.Text.Json.Serialization.JsonPropertyName("AuthorisecolumnTitle")] string? AuthorisecolumnTitle,
        [property: System.Text.Json.Serialization.JsonPropertyName("Data")] List<string> Data,
        [property: System.Text.Json.Serialization.JsonPropertyName("RepeatingRows")] AgentResponseRowSet? RepeatingRows);

    /// <summary>
    /// A fixed description of a column, joined to the data columns by AgentResponseCl.
    /// </summary>
    private sealed record AgentResponseColumnStructureMetric(
        string AgentResponseCl,
        string? ResponseIdentifier,
        string? FilterKeyWord,
        string? DraftColumnTitle,
        string? AuthorisecolumnTitle);

    /// <summary>
    /// Rows from one LGMR block, keyed by the column number found in that block.
    /// </summary>
    private sealed record AgentResponseRowSet(
        string AgentResponseCl,
        string? RepeatableGroupLabel,
        List<string> CustomerBankRowContent,
        List<string> FilterKeyWordPairBRowContent,
        List<string> FilterKeyWordPairARowContent);
}
