/*
 * Integration tests for the AI endpoints and DiagnosticSanitizer, each run on its own TestApp with
 * a signed-in client. The analysis test swaps the primary handler of the default named HttpClient
 * for RecordingHandler. That handler keeps the last outgoing body and returns a canned
 * chat-completions answer. SentColumns parses the body back to reach the columns that were sent,
 * so the test checks both the outgoing request and what the program makes of the reply.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PeldaTia.Services;

namespace PeldaTia.Tests;

public class AiTests
{
    [Fact]
    public async Task Settings_PutThenGet_ReturnsSavedPrompt()
    {
        // The settings file sits under the test binary's folder, outside the root TestApp deletes,
        // so the finally block removes it to keep other runs from seeing this prompt.
        var settingsFile = Path.Combine(AppContext.BaseDirectory, "GalnonorMonitor", "ai_settings.json");
        using var app = new TestApp();
        var client = await app.SignedInClientAsync();
        try
        {
            // The endpoint is only stored and read back here, never called, and ApiKey is left
            // out.
            var put = await client.PutAsJsonAsync("/api/ai/settings", new { Prompt = "Buscar correos", EndpointUrl = "http://127.0.0.1:9/x" });
            Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);

            var settings = JsonDocument.Parse(await client.GetStringAsync("/api/ai/settings")).RootElement;
            // The names come back in camelCase, although they were sent in PascalCase.
            Assert.Equal("Buscar correos", settings.GetProperty("prompt").GetString());
            Assert.Equal("http://127.0.0.1:9/x", settings.GetProperty("endpointUrl").GetString());
        }
        finally
        {
            File.Delete(settingsFile);
        }
    }

    [Fact]
    public async Task Summary_ListsMetricCards_Sanitized_Or404()
    {
        using var app = new TestApp();
        // Adds a metric card holding a host name, which shows that extra cards reach the summary
        // and that the domain inside them is redacted.
        app.WriteReport(TestApp.Today, "srv01.html", TestApp.ReportHtml(extra: "<div class='metric-card'>Host<strong>srv01.contoso.local</strong></div>"));
        var client = await app.SignedInClientAsync();

        var summary = await client.GetStringAsync("/api/ai/summary?file=srv01.html");
        Assert.Contains("RAM libre: 12,5 GB", summary);
        Assert.Contains("Host: DOMINIO_REDACTADO", summary);
        Assert.DoesNotContain("contoso", summary);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/ai/summary?file=nada.html")).StatusCode);
    }

    [Fact]
    public async Task Analysis_SendsReportTextAsColumnZero_AndReturnsBusinessDataFromTheReply()
    {
        using var app = new TestApp();
        var html = TestApp.ReportHtml();
        app.WriteReport(TestApp.Today, "srv01.html", html);
        app.WriteReport(TestApp.Today, "srv02.html", TestApp.ReportHtml(extra: """<pre>PXP to AP: r -> LIST<LGMR<GMR<LEMR<EMR<"2"!<LGMR "2"> LCBR<CBR<"b1">> LFKBB<FKBB<"k1">> LFKAB<FKAB<"a1">> </LGMR>; >>>>></pre>"""));
        // The reply's message content is itself JSON text, whose BusinessData is an object keyed
        // by column number.
        var endpoint = new RecordingHandler("""{"choices":[{"message":{"role":"assistant","content":"{\"Status\":\"SUCCESS\",\"BusinessData\":{\"0\":[\"ops@contoso.com\"]}}"}}]}""");
        // WithWebHostBuilder builds a separate host, so the client and the login below must come
        // from it rather than from app.
        using var withEndpoint = app.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => endpoint)));
        var client = withEndpoint.CreateClient(new() { AllowAutoRedirect = false });
        await TestApp.PostLoginAsync(client, TestApp.Password);

        var response = await client.PostAsync("/api/ai/analysis?file=srv01.html", null);
        var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("SUCCESS", result.GetProperty("Status").GetString());
        // The returned BusinessData is an array of entries with ColumnNo and Data, built from the
        // keyed object in the canned reply.
        var item = Assert.Single(result.GetProperty("BusinessData").EnumerateArray());
        Assert.Equal("0", item.GetProperty("ColumnNo").GetString());
        Assert.Equal("ops@contoso.com", item.GetProperty("Data")[0].GetString());

        var column = Assert.Single(SentColumns().EnumerateArray());
        Assert.Equal("0", column.GetProperty("AgentResponseCl").GetString());
        // Column 0 carries the whole report HTML unchanged, not the sanitized summary.
        Assert.Equal(html, column.GetProperty("Data")[0].GetString());
        // Running the analysis also leaves a JSON file named after the report in the monitor
        // folder under the content root.
        Assert.True(File.Exists(Path.Combine(app.Root, "monitor", "srv01.json")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/ai/analysis?file=nada.html", null)).StatusCode);

        // The srv02 report holds a preformatted text block. Only the RepeatingRows that the
        // request for it carried are checked.
        await client.PostAsync("/api/ai/analysis?file=srv02.html", null);
        var rows = SentColumns()[0].GetProperty("RepeatingRows");
        Assert.Equal(["b1"], rows.GetProperty("CustomerBankRowContent").EnumerateArray().Select(v => v.GetString()));
        Assert.Equal(["k1"], rows.GetProperty("FilterKeyWordPairBRowContent").EnumerateArray().Select(v => v.GetString()));

        // The data columns of the last request that reached the endpoint.
        JsonElement SentColumns()
        {
            // messages[1] is the user message, and 11 is the length of the Error Data: marker that
            // precedes the columns JSON.
            var content = JsonDocument.Parse(endpoint.Body!).RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
            return JsonDocument.Parse(content[(content.IndexOf("Error Data:") + 11)..]).RootElement.GetProperty("AgentResponseColumns");
        }
    }

    [Fact]
    public void Sanitizer_RedactsInOrder_AndKeepsNamespacesFilesAndKeys()
    {
        // The expected text has the URL, the e-mail, the host name, the IP with its port and the
        // domain-qualified user each replaced by its own placeholder. The exception type,
        // web.config and the Server and pwd keys stay, and only the pwd value is replaced.
        var text = DiagnosticSanitizer.Sanitize(
            "Ver https://api.contoso.com/x y ops@contoso.com en db.contoso.com 10.1.2.3:8080 por CORP\\juan; " +
            "System.NullReferenceException en web.config\nServer=sql1;pwd=abc123;");

        Assert.Equal(
            "Ver URL_REDACTADA y CORREO_REDACTADO en DOMINIO_REDACTADO IP_REDACTADA por USUARIO_REDACTADO; " +
            "System.NullReferenceException en web.config\nServer=sql1;pwd=VALOR_REDACTADO;", text);
        // Input made only of whitespace comes back as an empty string.
        Assert.Equal(string.Empty, DiagnosticSanitizer.Sanitize("  "));
    }

    private sealed class RecordingHandler(string answer) : HttpMessageHandler
    {
        /// <summary>
        /// It is overwritten on each request, so it holds the latest body.
        /// </summary>
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
        }
    }
}
