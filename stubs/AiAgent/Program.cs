// Stand-in for the outside AI endpoint (an OpenAI-style chat-completions server), so that the
// program's AI analysis can run on this machine. It is no model: for POST /v1/chat/completions it
// reads the "Error Data" JSON of the user message, finds the URLs and e-mail addresses in each
// column's Data, and answers as a chat completion whose message content is the JSON text
// {"Status":"SUCCESS","BusinessData":{"<column>":[found values]}}.
using System.Text.Json;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();

var findings = new Regex("(?i)\\bhttps?://[^\\s\"'<>]+|\\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}\\b");

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    using var body = await JsonDocument.ParseAsync(request.Body);
    var user = body.RootElement.GetProperty("messages").EnumerateArray()
        .Last(m => m.GetProperty("role").GetString() == "user")
        .GetProperty("content").GetString() ?? string.Empty;

    const string marker = "Error Data:";
    var start = user.IndexOf(marker, StringComparison.Ordinal);
    if (start < 0)
    {
        return Results.BadRequest("The user message has no Error Data.");
    }

    using var errorData = JsonDocument.Parse(user[(start + marker.Length)..]);
    var businessData = new Dictionary<string, List<string>>();
    foreach (var column in errorData.RootElement.GetProperty("AgentResponseColumns").EnumerateArray())
    {
        var values = column.GetProperty("Data").EnumerateArray()
            .SelectMany(data => findings.Matches(data.GetString() ?? string.Empty))
            .Select(match => match.Value.TrimEnd('.', ',', ';', ':', ')'))
            .Distinct()
            .ToList();
        businessData[column.GetProperty("AgentResponseCl").GetString() ?? string.Empty] = values;
    }

    var content = JsonSerializer.Serialize(new { Status = "SUCCESS", BusinessData = businessData });
    return Results.Json(new { choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } } });
});

app.Run();
