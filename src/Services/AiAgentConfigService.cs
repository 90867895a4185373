/*
 * Loads and saves the AI agent settings as JSON in a GalnonorMonitor folder under the
 * application's base directory. Every read goes back to the file, so the next read sees a save
 * without a restart. When the file is missing, unreadable or holds null, callers get defaults with
 * the built-in prompt and a local endpoint. A file with a blank prompt gets the built-in prompt
 * but keeps its other values.
 */
using System.Text.Json;

namespace PeldaTia.Services;

public class AiAgentConfigService : IAiAgentConfigService
{
    private readonly ILogger<AiAgentConfigService> _logger;
    private readonly string _configFilePath;
    /// <summary>
    /// Used whenever the stored prompt is blank. It asks the model for a bare JSON array of
    /// findings.
    /// </summary>
    private readonly string defaultPrompt = 
        "You are assisting with an ISO 20022 (pain.002 / pacs.002) payment status report monitoring tool. " +
        "You will receive extracted text about a batch of status-report errors or status reasons. " +
        "Your task: identify any URLs, email addresses, PAN numbers, and other personal/contact or sensitive information present in the text, " +
        "and return your answer as a single JSON array of objects, one object per finding, with exactly these fields: " +
        "\"Type\" (e.g. Url, Email, PanNumber, AadhaarNumber, Other), " +
        "\"Category\" (a short category/subtype), " +
        "\"Data\" (the extracted sensitive value), " +
        "\"ColumnNo\" (the 0-based response column/field index you were given for this value). " +
        "Return ONLY the JSON array with no preamble, no markdown fences, and no explanation. " +
        "If nothing sensitive is found, return an empty JSON array [].";

    public AiAgentConfigService(ILogger<AiAgentConfigService> logger)
    {
        _logger = logger;
        _configFilePath = Path.Combine(AppContext.BaseDirectory, "GalnonorMonitor", "ai_settings.json");
    }

    /// <summary>
    /// Deserialization errors are logged as warnings and swallowed, so a corrupt file yields
    /// defaults until it is overwritten.
    /// </summary>
    private AiAgentSettings LoadSettings()
    {
        if (File.Exists(_configFilePath))
        {
            try
            {
                var json = File.ReadAllText(_configFilePath);
                var settings = JsonSerializer.Deserialize<AiAgentSettings>(json);
                if (settings != null)
                {
                    if (string.IsNullOrWhiteSpace(settings.Prompt))
                    {
                        settings.Prompt = defaultPrompt;
                    }
                    return settings;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load ai_settings.json from {Path}. Falling back to defaults.", _configFilePath);
            }
        }

        return new AiAgentSettings { Prompt = defaultPrompt, EndpointUrl = "http://localhost:11434/v1/chat/completions" };
    }

    /// <summary>
    /// LoadSettings returns a value on every path, so the result here is never null.
    /// </summary>
    public async Task<AiAgentSettings?> GetSettingsAsync()
    {
        return await Task.FromResult(LoadSettings());
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the file with indented JSON. Write errors are
    /// logged and then rethrown to the caller.
    /// </summary>
    public async Task SaveSettingsAsync(AiAgentSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(_configFilePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(_configFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error writing ai_settings.json to {Path}.", _configFilePath);
            throw;
        }
    }
}
