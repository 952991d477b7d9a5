/*
 * The model of launcher.json, read with default System.Text.Json options, so the JSON names match
 * the property names as written. Every text defaults to empty and Links and Arguments to empty
 * collections, so a key missing from the file never reaches a caller as null.
 */
namespace Velneria;

public sealed class Settings
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public Dictionary<string, string> Links { get; set; } = new();
    public string Executable { get; set; } = "";
    public List<string> Arguments { get; set; } = new();
    public string WorkingDirectory { get; set; } = "";
    public bool LocalClientMode { get; set; }
    public string AccountApiUrl { get; set; } = "";
    public string ManifestUrl { get; set; } = "";
    public string PublicKeyPem { get; set; } = "";
    public string LauncherManifestUrl { get; set; } = "";
    public bool CheckLauncherUpdateOnStart { get; set; }
    public string DefaultInstallDirectory { get; set; } = "";
    public bool InstallInLauncherFolder { get; set; }
    public bool AutoUpdateClient { get; set; }
    /// <summary>
    /// "minimize" or "close"; anything else leaves the window as it is after the game starts.
    /// </summary>
    public string AfterLaunch { get; set; } = "";
}
