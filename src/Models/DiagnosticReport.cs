namespace PeldaTia.Models;

public record DiagnosticReport(string FileName, string FullPath, DateTime ModifiedAt, long SizeBytes);
