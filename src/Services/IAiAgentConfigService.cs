/*
 * Contract for loading and saving the AI prompt, endpoint URL and key; loading may yield null.
 */
namespace PeldaTia.Services;

public interface IAiAgentConfigService
{
    Task<AiAgentSettings?> GetSettingsAsync();
    Task SaveSettingsAsync(AiAgentSettings settings);
}

public sealed class AiAgentSettings
{
    public string? Prompt { get; set; }
    public string? EndpointUrl { get; set; }
    public string? ApiKey { get; set; }
}
