/*
 * Configures and runs the web host. It registers the report, settings and AI services and protects
 * every Razor page with cookie authentication, except the login page. It also maps minimal
 * endpoints for logout, raw report download, report listing and report upload. Uploads go into a
 * folder named after today's date under the reports root, which is the same layout
 * DiagnosticReportService reads. Each upload also removes dated folders that fall outside the
 * retention window.
 */
using System.Globalization;
using PeldaTia.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHttpClient();
builder.Services.AddControllers();
builder.Services.AddSingleton<IAiAgentConfigService, AiAgentConfigService>();
builder.Services.AddSingleton<IHtmlDiagnosticTextExtractor, HtmlDiagnosticTextExtractor>();
builder.Services.AddScoped<IAiDiagnosticAnalysisService, AiDiagnosticAnalysisService>();
builder.Services.Configure<MonitorOptions>(builder.Configuration.GetSection("MonitorOptions"));
builder.Services.AddSingleton<IDiagnosticReportService, DiagnosticReportService>();
// Uses a cookie scheme named Cookies. Unauthenticated page requests are sent to /Login, scripts
// cannot read the cookie, and it is sent only on same-site requests.
builder.Services.AddAuthentication("Cookies")
    .AddCookie(options =>
    {
        options.LoginPath = "/Login";
        options.Cookie.Name = "GalnonorMonitorAuth";
        options.Cookie.HttpOnly = true;
        options.Cookie.SameSite = SameSiteMode.Strict;
    });

builder.Services.AddRazorPages(options =>
{
    // Every page needs a signed-in user except Login, and Index can also be reached at /Dashboard.
    options.Conventions.AuthorizeFolder("/");
    options.Conventions.AllowAnonymousToPage("/Login");
    options.Conventions.AddPageRoute("/Index", "Dashboard");
});

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}

app.UseStaticFiles();
app.UseRouting();
// Authentication must run before authorization so the cookie identity exists when policies are
// checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapRazorPages();

app.MapPost("/logout", async (HttpContext ctx) =>
{
    await ctx.SignOutAsync("Cookies");
    // PathBase is put in front of the target so the redirect still works when the app is hosted
    // under a sub-path.
    var pathBase = ctx.Request.PathBase.HasValue ? ctx.Request.PathBase.Value : string.Empty;
    return Results.Redirect($"{pathBase}/Login");
}).AllowAnonymous();

// The service resolves the name: it keeps only the file name and searches every day folder. The
// file is then streamed with range support.
app.MapGet("/raw-report", ([FromQuery] string file, IDiagnosticReportService service) =>
{
    var report = service.GetByFileName(file);
    return report is null
        ? Results.NotFound("Reporte no encontrado.")
        : Results.File(report.FullPath, "text/html; charset=utf-8", enableRangeProcessing: true);
}).RequireAuthorization();

app.MapGet("/api/reports", ([FromQuery] DateOnly? date, IDiagnosticReportService service) =>
    Results.Ok(service.GetReports(date))).RequireAuthorization();

app.MapPost("/api/upload-report", async (
    HttpRequest request,
    [FromQuery] string fileName,
    IWebHostEnvironment env,
    IOptions<MonitorOptions> options,
    ILogger<Program> logger,
    CancellationToken ct) =>
{
    // A blank UploadToken disables uploads with a 503 response. Otherwise the X-Upload-Token
    // header must equal it exactly, or the request gets a 401.
    var expectedToken = options.Value.UploadToken;
    if (string.IsNullOrWhiteSpace(expectedToken))
        return Results.Problem("Endpoint de carga no habilitado: configure UploadToken en appsettings.", statusCode: 503);

    var providedToken = request.Headers["X-Upload-Token"].FirstOrDefault();
    if (providedToken != expectedToken)
        return Results.Unauthorized();

    // Directory parts in fileName are discarded and only .html names are accepted. A file with the
    // same name uploaded again on the same day overwrites the earlier one.
    var safeName = Path.GetFileName(fileName);
    if (string.IsNullOrWhiteSpace(safeName) || !safeName.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest("El archivo debe tener extensión .html.");

    var root = Path.IsPathRooted(options.Value.ReportsRoot)
        ? options.Value.ReportsRoot
        : Path.Combine(env.ContentRootPath, options.Value.ReportsRoot);

    var dateFolder = Path.Combine(root, DateTime.Today.ToString("yyyyMMdd"));
    Directory.CreateDirectory(dateFolder);
    var destPath = Path.Combine(dateFolder, safeName);

    await using var fs = File.Create(destPath);
    await request.Body.CopyToAsync(fs, ct);

    logger.LogInformation("Reporte recibido: {FileName} ({Bytes} bytes)", safeName, fs.Length);

    // Runs after every successful upload. Folders whose yyyyMMdd name is strictly older than today
    // minus RetentionDays are deleted with their contents. With RetentionDays 7, a folder eight
    // days old is removed and one seven days old is kept. Folders with other names are left alone.
    var cutoff = DateTime.Today.AddDays(-options.Value.RetentionDays);
    foreach (var dir in Directory.EnumerateDirectories(root))
    {
        var name = Path.GetFileName(dir);
        if (DateTime.TryParseExact(name, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var folderDate)
            && folderDate < cutoff)
        {
            Directory.Delete(dir, recursive: true);
            logger.LogInformation("Carpeta eliminada por retención: {Dir}", name);
        }
    }

    return Results.Ok(new { fileName = safeName, receivedAt = DateTime.Now, folder = DateTime.Today.ToString("yyyyMMdd") });
});

app.Run();
