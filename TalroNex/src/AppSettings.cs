/*
 * The names of the client's graphics options; GraphicsOptions reads them through nameof.
 */
namespace TalroNex;

internal sealed class AppSettings
{
    public string? GraphicsEnabled { get; set; }
    public string? Bloom { get; set; }
    public string? Antialiasing { get; set; }
    public string? Anisotropy { get; set; }
    public string? SkyBox { get; set; }
    public string? DayNight { get; set; }
    public string? PerformancePreset { get; set; }
}
