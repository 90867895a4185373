/*
 * Redacts sensitive fragments from diagnostic text by running a fixed sequence of source-generated
 * regular expressions, each replacing its matches with a placeholder token. Order matters: URLs
 * and emails are replaced before the generic domain pass, so their host names are already gone by
 * then. Domain-like matches that start with a listed library namespace or end in a known file
 * extension are left intact. Secret assignments keep their key and lose only the value.
 */
using System.Text.RegularExpressions;

namespace PeldaTia.Services;

public static partial class DiagnosticSanitizer
{
    /// <summary>
    /// Compared case-insensitively against the text after the last dot, so "web.config" or
    /// "REPORT.PDF" survive the domain pass.
    /// </summary>
    private static readonly HashSet<string> KnownFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "dll", "config", "json", "log", "xml", "zip", "txt", "csv", "pdf", "bat", "ps1", "cmd", "sql", "bak", "mdf", "ldf", "ndf",
        "aspx", "cshtml", "css", "js", "ts", "html", "htm", "ini", "yaml", "yml", "env", "pfx", "cer", "crt", "pem", "key", "rdl", "rdlc", "resx", "settings"
    };

    public static string Sanitize(string text)
    {
        // Whitespace-only input comes back empty, not as the original whitespace.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        text = UrlRegex().Replace(text, "URL_REDACTADA");
        text = EmailRegex().Replace(text, "CORREO_REDACTADO");
        text = GuidRegex().Replace(text, "GUID_REDACTADO");
        text = IpRegex().Replace(text, "IP_REDACTADA");
        text = DomainUserRegex().Replace(text, "USUARIO_REDACTADO");
        // Example: "Newtonsoft.Json.JsonReader" is kept by its prefix, "app.json" by its
        // extension, and "db01.corp.local" becomes DOMINIO_REDACTADO.
        text = DomainRegex().Replace(text, m => IsNetNamespace(m.Value) || IsFileExtension(m.Value) ? m.Value : "DOMINIO_REDACTADO");
        // UNC paths run before drive paths, and both consume up to a line break, quote or angle
        // bracket, so text after the path on the same line is redacted too.
        text = UncPathRegex().Replace(text, "RUTA_RED_REDACTADA");
        text = WindowsPathRegex().Replace(text, "RUTA_WINDOWS_REDACTADA");
        // "$1" restores the captured key as written. Example: "Password=abc;Server=x" becomes
        // "Password=VALOR_REDACTADO;Server=x".
        text = SecretRegex().Replace(text, "$1=VALOR_REDACTADO");
        return text;
    }

    private static bool IsFileExtension(string value)
    {
        var dot = value.LastIndexOf('.');
        // Example: "data.json" slices to "json", which is in the set.
        return dot >= 0 && KnownFileExtensions.Contains(value[(dot + 1)..]);
    }

    private static bool IsNetNamespace(string value)
    {
        // Prefixes are case-sensitive, so "system.io" is not kept here.
        return value.StartsWith("System.", StringComparison.Ordinal)
            || value.StartsWith("Microsoft.", StringComparison.Ordinal)
            || value.StartsWith("Newtonsoft.", StringComparison.Ordinal)
            || value.StartsWith("Azure.", StringComparison.Ordinal)
            || value.StartsWith("Serilog.", StringComparison.Ordinal)
            || value.StartsWith("NLog.", StringComparison.Ordinal)
            || value.StartsWith("log4net.", StringComparison.Ordinal)
            || value.StartsWith("Autofac.", StringComparison.Ordinal)
            || value.StartsWith("AutoMapper.", StringComparison.Ordinal)
            || value.StartsWith("Dapper.", StringComparison.Ordinal)
            || value.StartsWith("Castle.", StringComparison.Ordinal)
            || value.StartsWith("FluentValidation.", StringComparison.Ordinal)
            || value.StartsWith("MediatR.", StringComparison.Ordinal)
            || value.StartsWith("Polly.", StringComparison.Ordinal)
            || value.StartsWith("StackExchange.", StringComparison.Ordinal)
            || value.StartsWith("RabbitMQ.", StringComparison.Ordinal)
            || value.StartsWith("MongoDB.", StringComparison.Ordinal)
            || value.StartsWith("Npgsql.", StringComparison.Ordinal)
            || value.StartsWith("MySql.", StringComparison.Ordinal)
            || value.StartsWith("Oracle.", StringComparison.Ordinal)
            || value.StartsWith("EntityFramework.", StringComparison.Ordinal)
            || value.StartsWith("Hangfire.", StringComparison.Ordinal)
            || value.StartsWith("Quartz.", StringComparison.Ordinal);
    }

    [GeneratedRegex("(?i)\\bhttps?://[^\\s\"'<>]+")]
    private static partial Regex UrlRegex();

    [GeneratedRegex("(?i)\\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}\\b")]
    private static partial Regex EmailRegex();

    /// <summary>
    /// Optional braces or parentheses are matched, so "{...}" is replaced as a whole.
    /// </summary>
    [GeneratedRegex("[{(]?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}[)}]?")]
    private static partial Regex GuidRegex();

    [GeneratedRegex("\\b(25[0-5]|2[0-4]\\d|1\\d{2}|[1-9]?\\d)\\.(25[0-5]|2[0-4]\\d|1\\d{2}|[1-9]?\\d)\\.(25[0-5]|2[0-4]\\d|1\\d{2}|[1-9]?\\d)\\.(25[0-5]|2[0-4]\\d|1\\d{2}|[1-9]?\\d)(:\\d{1,5})?\\b")]
    private static partial Regex IpRegex();

    [GeneratedRegex("(?i)\\b[A-Z0-9][A-Z0-9_-]*\\\\[A-Z0-9][A-Z0-9._-]*\\b")]
    private static partial Regex DomainUserRegex();

    [GeneratedRegex("(?i)\\b([a-z0-9-]+\\.)+[a-z]{2,}\\b")]
    private static partial Regex DomainRegex();

    [GeneratedRegex("\\\\\\\\[^\\\\\\s]+\\\\[^\\r\\n<>\"']+")]
    private static partial Regex UncPathRegex();

    [GeneratedRegex("[a-zA-Z]:\\\\[^\\r\\n<>\"']+")]
    private static partial Regex WindowsPathRegex();

    /// <summary>
    /// Matches keys such as "user id" with a space, and the value runs up to a semicolon or line
    /// end.
    /// </summary>
    [GeneratedRegex("(?i)(password|pwd|secret|token|api[_-]?key|connectionstring|user id|uid)\\s*=\\s*[^;\\r\\n]+")]
    private static partial Regex SecretRegex();
}
