/*
 * Test host for the program. Each instance gets its own temporary root, which holds both the
 * content root and the reports folder. MonitorOptions are fed from memory, so each test can set
 * the token, the password and the retention. Helpers sign in through the real login form, upload
 * the sample report, or write a file straight into a day folder. ReportHtml builds the sample, and
 * its parameters let a test vary one figure at a time. Disposing stops the host and then removes
 * the root.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace PeldaTia.Tests;

/// <summary>
/// The program as Program.cs joins it, with its reports and content root in a temporary folder.
/// </summary>
public sealed class TestApp(string? uploadToken = "tok", string? accessPassword = TestApp.Password) : WebApplicationFactory<Program>
{
    public const string Password = "clave-secreta";
    /// <summary>
    /// Matches the yyyyMMdd day-folder names the program reads.
    /// </summary>
    public static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

    public string Root { get; } = Directory.CreateTempSubdirectory("peldatia-").FullName;
    public string ReportsRoot => Path.Combine(Root, "reports");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Files the program writes relative to its content root, such as the monitor folder, stay
        // inside Root.
        builder.UseContentRoot(Root);
        // Token and password values are passed on as given, so tests pass empty strings to reach
        // the disabled cases.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MonitorOptions:ReportsRoot"] = ReportsRoot,
            ["MonitorOptions:UploadToken"] = uploadToken,
            ["MonitorOptions:AccessPassword"] = accessPassword,
            ["MonitorOptions:RetentionDays"] = "7",
        }));
    }

    /// <summary>
    /// Redirects come back as responses, so tests can check the 302, Location and Set-Cookie.
    /// </summary>
    public HttpClient CreateNoRedirectClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts the password through the real login form, antiforgery token included.</summary>
    public static async Task<HttpResponseMessage> PostLoginAsync(HttpClient client, string password, string query = "")
    {
        // The GET also leaves the antiforgery cookie in the client, and the post needs it along
        // with the token.
        var form = await client.GetStringAsync("/Login" + query);
        // The pattern expects the attributes in this exact order. If the form renders them
        // differently, the token is empty and antiforgery validation rejects the post.
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync("/Login" + query, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Password"] = password,
            ["__RequestVerificationToken"] = token,
        }));
    }

    public async Task<HttpClient> SignedInClientAsync()
    {
        var client = CreateNoRedirectClient();
        var response = await PostLoginAsync(client, Password);
        // A successful sign-in redirects, and anything else fails the calling test here.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>Uploads <see cref="ReportHtml"/> under the given name with the given token.</summary>
    public static Task<HttpResponseMessage> UploadAsync(HttpClient client, string fileName, string token)
    {
        // The name goes into the query without encoding, so values like ../srv01.html arrive as
        // written.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/upload-report?fileName={fileName}") { Content = new StringContent(ReportHtml()) };
        request.Headers.Add("X-Upload-Token", token);
        return client.SendAsync(request);
    }

    public string WriteReport(string day, string fileName, string html)
    {
        var folder = Path.Combine(ReportsRoot, day);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        File.WriteAllText(path, html);
        return path;
    }

    /// <summary>
    /// The free-RAM card uses a comma decimal while the table says 12.5, and the D: row lacks its
    /// percent cell. The extra markup is inserted right after the metric cards.
    /// </summary>
    public static string ReportHtml(string server = "SRV01", string freeRam = "12,5 GB", string cpu = "35 %", string alerts = "<ul><li>Disco C: con poco espacio</li></ul>", string generated = "2026-12-13 08:30:00", string extra = "") => $"""
        <html><body>
        <h1>Diagnóstico - {server}</h1>
        <p><strong>Servidor:</strong> {server}</p>
        <p><strong>Fecha generación:</strong> {generated}</p>
        <div class='metric-card'>RAM libre<strong>{freeRam}</strong></div>
        <div class='metric-card'>CPU promedio<strong>{cpu}</strong></div>
        <div class='metric-card'>Procesos w3wp<strong>4</strong></div>
        <div class='metric-card'>Memoria w3wp<strong>2048 MB</strong></div>
        <div class='metric-card'>Roles detectados<strong>IIS, SQL</strong></div>
        {extra}
        <p><strong>Processor Queue Length promedio:</strong> 2</p>
        <p><strong>Disk Queue Length promedio:</strong> 1,5</p>
        <h2>Información del sistema</h2>
        <table><tr><th>TotalRAMGB</th><th>FreeRAMGB</th></tr><tr><td>64</td><td>12.5</td></tr></table>
        <h2>Discos</h2>
        <table><tr><th>DeviceID</th><th>Nombre</th><th>Tamaño</th><th>Libre</th><th>%</th></tr>
        <tr><td>C:</td><td>Sistema</td><td>100</td><td>20</td><td>20</td></tr>
        <tr><td>D:</td><td>Datos</td><td>500</td><td>400</td></tr></table>
        <h3>Alertas</h3>
        {alerts}
        <h3>Recomendaciones automáticas</h3>
        <ul><li>Liberar espacio en C:</li></ul>
        <h3>Top 5 AppPools por memoria</h3>
        <ul><li>PoolVentas 1024 MB</li></ul>
        </body></html>
        """;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The host is disposed first. An IOException then leaves the folder behind rather than
        // failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
