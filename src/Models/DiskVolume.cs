/*
 * One disk row of a report, set once at creation; every figure besides the device id may be null.
 */
namespace PeldaTia.Models;

public sealed class DiskVolume
{
    public string DeviceId { get; init; } = string.Empty;
    public string? VolumeName { get; init; }
    public double? SizeGb { get; init; }
    public double? FreeGb { get; init; }
    public double? FreePercent { get; init; }
}
