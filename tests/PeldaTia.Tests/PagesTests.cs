/*
 * Tests of the Razor pages and the KPI model. Logout, the dashboard and the report page are
 * checked through a signed-in client, along with the KPI page's counts. KpisModel's arithmetic is
 * checked directly against reports written to disk.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using PeldaTia.Pages;
using PeldaTia.Services;

namespace PeldaTia.Tests;

public class PagesTests
{
    [Fact]
    public async Task Logout_ClearsCookie_AndRedirectsToLogin()
    {
        using var app = new TestApp();
        var client = await app.SignedInClientAsync();
        // The home page of a signed-in user shows the logout form.
        Assert.Contains("action=\"logout\"", await client.GetStringAsync("/"));

        var response = await client.PostAsync("/logout", null);
        Assert.Equal("/Login", response.Headers.Location?.OriginalString);
        // The auth cookie is cleared by sending it back with an empty value.
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("GalnonorMonitorAuth=;"));
        // The old session no longer grants access, so the home page now redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_ListsUploadedReport_WithItsLinks()
    {
        using var app = new TestApp();
        // The upload works from a client that is not signed in, because it is checked by token,
        // not by the login cookie.
        await TestApp.UploadAsync(app.CreateClient(), "srv01.html", "tok");
        var client = await app.SignedInClientAsync();

        var html = await client.GetStringAsync($"/Dashboard?date={DateTime.Today:yyyy-MM-dd}");
        Assert.Contains("<td>SRV01</td>", html);
        Assert.Contains("<td>WARNING</td>", html);
        Assert.Contains("href=\"/Report?file=srv01.html\"", html);
        // The raw link is relative, unlike the Report link.
        Assert.Contains("href=\"raw-report?file=srv01.html\"", html);
        // Links carry the selected date back in yyyy-MM-dd form.
        Assert.Contains($"date={DateTime.Today:yyyy-MM-dd}\">", html);
    }

    [Fact]
    public async Task ReportPage_ShowsParsedFields_OrNotFound()
    {
        using var app = new TestApp();
        app.WriteReport(TestApp.Today, "srv01.html", TestApp.ReportHtml());
        var client = await app.SignedInClientAsync();

        var html = await client.GetStringAsync("/Report?file=srv01.html");
        Assert.Contains("<h1>SRV01 (WARNING)</h1>", html);
        Assert.Contains("<li>Disco C: con poco espacio</li>", html);
        Assert.Contains("<td>51.5</td>", html);
        Assert.Contains("action=\"api/ai/analysis?file=srv01.html\"", html);
        // GetStringAsync throws on error codes, so an unknown file renders the page with this
        // message rather than failing the request.
        Assert.Contains("Reporte no encontrado.", await client.GetStringAsync("/Report?file=nada.html"));
    }

    [Fact]
    public async Task KpisPage_CountsServersAndCriticals()
    {
        using var app = new TestApp();
        app.WriteReport(TestApp.Today, "a.html", TestApp.ReportHtml("SRV01"));
        app.WriteReport(TestApp.Today, "b.html", TestApp.ReportHtml("SRV02", extra: "<td class='bad'>x</td>"));
        var client = await app.SignedInClientAsync();

        var html = await client.GetStringAsync("/Kpis");
        Assert.Contains("<th>Servidores</th><td>2</td>", html);
        Assert.Contains("<th>Con advertencia</th><td>2</td>", html);
        // The bad class makes b.html critical, yet it still counts among the two with a warning.
        Assert.Contains("<th>Críticos</th><td>1</td>", html);
        Assert.Contains($"<option value=\"{DateTime.Today:yyyy-MM-dd}\" selected=\"selected\">", html);
    }

    [Fact]
    public void Kpis_OneReportPerServer_CountsAndRamPercentFromSums()
    {
        using var app = new TestApp();
        var ok = TestApp.ReportHtml(alerts: "<ul></ul>");
        // old.html names the same server in lower case, is generated earlier and is marked bad. It
        // stays in Reports, but LatestReports keeps only the newer SRV01, so CriticalCount is 0.
        app.WriteReport(TestApp.Today, "old.html", TestApp.ReportHtml("srv01", freeRam: "6 GB", generated: "2026-12-13 07:00:00", extra: "<p class='bad'>x</p>"));
        // new.html changes total RAM to 16 and the free-RAM card to 6 GB.
        app.WriteReport(TestApp.Today, "new.html", ok.Replace("<td>64</td>", "<td>16</td>").Replace("12,5 GB", "6 GB"));
        app.WriteReport(TestApp.Today, "other.html", ok.Replace("SRV01", "SRV02").Replace("12,5 GB", "62 GB"));

        var model = new KpisModel(app.Services.GetRequiredService<IDiagnosticReportService>());
        model.OnGet();

        Assert.Equal(3, model.Reports.Count);
        Assert.Equal(["SRV01", "SRV02"], model.LatestReports.Select(r => r.Server));
        Assert.Equal((1, 0), (model.WarningCount, model.CriticalCount));
        // 16 + 64 = 80 GB over the two latest reports.
        Assert.Equal(80, model.TotalRamGb);
        // Used RAM is summed before dividing, with free RAM read from the cards rather than the
        // table: (16 − 6) + (64 − 62) = 12 GB of 80 GB gives 15%.
        Assert.Equal(15, model.TotalRamUsedPercent, 6);
        Assert.Equal("SRV01", model.LowestFreeRamReport?.Server);
    }

    [Fact]
    public void BarWidth_ClampsAndRounds()
    {
        // BarWidth does not use the service, so null! is enough to build the model.
        var model = new KpisModel(null!);
        // 3 of 8 is 37.5%, and 1 of 3 is shown with two decimals. Results are clamped to 0–100%,
        // and a null value or a zero maximum gives 0%.
        Assert.Equal("37.5%", model.BarWidth(3, 8));
        Assert.Equal("33.33%", model.BarWidth(1, 3));
        Assert.Equal("100%", model.BarWidth(250, 100));
        Assert.Equal("0%", model.BarWidth(-5, 10));
        Assert.Equal("0%", model.BarWidth(null, 10));
        Assert.Equal("0%", model.BarWidth(5, 0));
    }
}
