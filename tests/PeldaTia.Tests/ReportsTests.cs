/*
 * Tests of login, upload, the reports API, the raw report endpoint and the HTML parser behind
 * IDiagnosticReportService. Parser tests write files straight into ReportsRoot and query the
 * service from the host's container. The other tests go over HTTP with clients that do not follow
 * redirects, so status codes, Location and cookies can be asserted.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PeldaTia.Services;

namespace PeldaTia.Tests;

public class ReportsTests
{
    [Fact]
    public async Task Login_RejectsWrongPassword_AndSignsInToLocalReturnUrlOnly()
    {
        // With an empty access password, login answers 200 rather than the redirect a successful
        // sign-in gives, whatever is typed.
        using (var unset = new TestApp(accessPassword: ""))
        {
            Assert.Equal(HttpStatusCode.OK, (await TestApp.PostLoginAsync(unset.CreateNoRedirectClient(), "cualquiera")).StatusCode);
        }

        using var app = new TestApp();
        var client = app.CreateNoRedirectClient();

        var wrong = await TestApp.PostLoginAsync(client, "otra");
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("Contraseña incorrecta.", await wrong.Content.ReadAsStringAsync());
        // Without the cookie, the API redirects instead of serving data.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/api/reports")).StatusCode);

        // A local ReturnUrl is honoured once the password matches.
        var right = await TestApp.PostLoginAsync(client, TestApp.Password, "?ReturnUrl=%2FKpis");
        Assert.Equal("/Kpis", right.Headers.Location?.OriginalString);
        Assert.Contains(right.Headers.GetValues("Set-Cookie"), c => c.StartsWith("GalnonorMonitorAuth="));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/reports")).StatusCode);

        // An absolute URL pointing at another host falls back to /.
        var foreign = await TestApp.PostLoginAsync(app.CreateNoRedirectClient(), TestApp.Password, "?ReturnUrl=http%3A%2F%2Fevil.example%2F");
        Assert.Equal("/", foreign.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Upload_ChecksTokenAndName_SavesUnderToday_AndAppliesRetention()
    {
        // An empty upload token turns uploads off with 503.
        using (var closed = new TestApp(uploadToken: ""))
        {
            var response = await closed.CreateClient().PostAsync("/api/upload-report?fileName=a.html", new StringContent("x"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        }

        using var app = new TestApp();
        var client = app.CreateClient();
        // 20 days exceeds the 7-day retention TestApp configures, so an accepted upload deletes
        // this day folder.
        var old = app.WriteReport(DateTime.Today.AddDays(-20).ToString("yyyyMMdd"), "viejo.html", "x");

        async Task<HttpStatusCode> Upload(string name, string token) => (await TestApp.UploadAsync(client, name, token)).StatusCode;

        Assert.Equal(HttpStatusCode.Unauthorized, await Upload("a.html", "mal"));
        // A .txt name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Upload("a.txt", "tok"));
        // The directory part is dropped, and the file lands as srv01.html in today's folder.
        Assert.Equal(HttpStatusCode.OK, await Upload("../srv01.html", "tok"));

        Assert.Equal(TestApp.ReportHtml(), File.ReadAllText(Path.Combine(app.ReportsRoot, TestApp.Today, "srv01.html")));
        Assert.False(Directory.Exists(Path.GetDirectoryName(old)));
    }

    [Fact]
    public async Task ApiReports_ReturnsParsedReportsOfTheDay()
    {
        using var app = new TestApp();
        app.WriteReport(TestApp.Today, "srv01.html", TestApp.ReportHtml());
        app.WriteReport("20200101", "srv02.html", TestApp.ReportHtml("SRV02"));
        var client = await app.SignedInClientAsync();

        var json = await client.GetStringAsync($"/api/reports?date={DateTime.Today:yyyy-MM-dd}");
        var report = Assert.Single(JsonDocument.Parse(json).RootElement.EnumerateArray());
        Assert.Equal("SRV01", report.GetProperty("server").GetString());
        Assert.Equal("WARNING", report.GetProperty("severity").GetString());
        // 51.5 is the total of 64 minus the free 12.5.
        Assert.Equal(51.5, report.GetProperty("usedRamGb").GetDouble());
        Assert.Equal("C:", report.GetProperty("disks")[0].GetProperty("deviceId").GetString());

        // Without a date, reports from both day folders are returned.
        Assert.Equal(2, JsonDocument.Parse(await client.GetStringAsync("/api/reports")).RootElement.GetArrayLength());
    }

    [Fact]
    public async Task RawReport_ServesTheFile_And404ForUnknownName()
    {
        using var app = new TestApp();
        app.WriteReport(TestApp.Today, "srv01.html", TestApp.ReportHtml());
        var client = await app.SignedInClientAsync();

        var response = await client.GetAsync("/raw-report?file=srv01.html");
        // The file is served as text/html with its exact contents.
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(TestApp.ReportHtml(), await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/raw-report?file=nada.html")).StatusCode);
    }

    [Fact]
    public void Parser_SeverityFollowsBadClassThresholdsAndAlerts()
    {
        using var app = new TestApp();
        var service = app.Services.GetRequiredService<IDiagnosticReportService>();
        // Each file differs in one thing: an alerts list, CPU at 80 %, free RAM at 8 GB, or a bad
        // class. The OK file has none of them.
        app.WriteReport(TestApp.Today, "ok.html", TestApp.ReportHtml("OK1", alerts: "<ul></ul>"));
        app.WriteReport(TestApp.Today, "alert.html", TestApp.ReportHtml("AL1"));
        app.WriteReport(TestApp.Today, "cpu.html", TestApp.ReportHtml("CPU1", cpu: "80 %", alerts: "<ul></ul>"));
        app.WriteReport(TestApp.Today, "ram.html", TestApp.ReportHtml("RAM1", freeRam: "8 GB", alerts: "<ul></ul>"));
        app.WriteReport(TestApp.Today, "bad.html", TestApp.ReportHtml("BAD1", alerts: "<ul></ul>", extra: "<span class=\"bad\">x</span>"));

        string Severity(string file) => service.GetByFileName(file)!.Severity;
        Assert.Equal("OK", Severity("ok.html"));
        Assert.Equal("WARNING", Severity("alert.html"));
        Assert.Equal("WARNING", Severity("cpu.html"));
        Assert.Equal("WARNING", Severity("ram.html"));
        Assert.Equal("CRITICAL", Severity("bad.html"));
        // BAD1's file is written last, yet it comes first in the list without a date.
        Assert.Equal("BAD1", service.GetReports(null)[0].Server);
    }

    [Fact]
    public void Parser_ReadsFiguresDisksAndLists()
    {
        using var app = new TestApp();
        var service = app.Services.GetRequiredService<IDiagnosticReportService>();
        // With the title and the Servidor line removed, the server name is taken from the file
        // name, so diagnostico_SRV09_1.html gives SRV09.
        app.WriteReport(TestApp.Today, "diagnostico_SRV09_1.html", TestApp.ReportHtml().Replace("<h1>Diagnóstico - SRV01</h1>", "").Replace("<strong>Servidor:</strong> SRV01", ""));

        // The directory part of the name is ignored by the lookup.
        var report = service.GetByFileName("../x/diagnostico_SRV09_1.html")!;
        Assert.Equal("SRV09", report.Server);
        Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), report.GeneratedAt);
        // The free 12.5 comes from the 12,5 GB card with its comma decimal, and used is 64 − 12.5
        // = 51.5.
        Assert.Equal((64, 12.5, 51.5), (report.TotalRamGb, report.FreeRamGb, report.UsedRamGb));
        // Units are dropped, and 1,5 is read as 1.5.
        Assert.Equal((4, 2048d, 35d, 2d, 1.5), (report.W3wpProcesses, report.W3wpMemoryMb, report.CpuAveragePercent, report.ProcessorQueueLength, report.DiskQueueLength));
        Assert.Equal("IIS, SQL", report.Roles);
        // The D: row has only four cells and is not kept as a disk.
        var disk = Assert.Single(report.Disks);
        Assert.Equal(("C:", "Sistema", 100, 20, 20), (disk.DeviceId, disk.VolumeName, disk.SizeGb, disk.FreeGb, disk.FreePercent));
        Assert.Equal(["Disco C: con poco espacio"], report.Alerts);
        Assert.Equal(["Liberar espacio en C:"], report.Recommendations);
        Assert.Equal(["PoolVentas 1024 MB"], report.TopAppPools);
    }

    [Fact]
    public void DayFilter_AndAvailableDates_IgnoreFoldersThatAreNotDates()
    {
        using var app = new TestApp();
        var service = app.Services.GetRequiredService<IDiagnosticReportService>();
        app.WriteReport("20261201", "a.html", TestApp.ReportHtml("A"));
        app.WriteReport("20261202", "b.html", TestApp.ReportHtml("B"));
        app.WriteReport("archivo", "c.html", TestApp.ReportHtml("C"));

        // Dates come newest first, and the archivo folder is skipped because it does not parse as
        // a date.
        Assert.Equal([new DateOnly(2026, 12, 2), new DateOnly(2026, 12, 1)], service.GetAvailableDates());
        Assert.Equal("A", Assert.Single(service.GetReports(new DateOnly(2026, 12, 1))).Server);
        // A date with no folder yields no reports.
        Assert.Empty(service.GetReports(new DateOnly(2026, 12, 3)));
    }
}
