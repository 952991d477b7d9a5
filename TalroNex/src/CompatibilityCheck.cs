/*
 * What support needs to know of this computer and the game folder: the system and its bitness,
 * the runtime, whether the folder exists and can be written, its free space and whether the
 * configured game executable is there. Write saves it as JSON for --compat-check.
 */
using System.Text.Json;
using Velneria;

namespace TalroNex;

internal static class CompatibilityCheck
{
    internal sealed record Report(string System, bool System64Bit, bool Process64Bit, string Runtime, string Folder, bool FolderExists, bool FolderWritable, long? FreeBytes, string Executable, bool ExecutableFound);

    public static Report Capture(string install)
    {
        var folder = string.IsNullOrWhiteSpace(install) ? "" : Path.GetFullPath(install);
        var exists = folder.Length > 0 && Directory.Exists(folder);
        var writable = exists && LauncherWindow.CanWrite(folder);
        long? free = null;
        var executable = "";
        var found = false;
        if (exists)
            try { free = new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace; }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        try
        {
            executable = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")))?.Executable ?? "";
            found = exists && executable.Length > 0 && File.Exists(Security.SafePath(folder, executable));
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException) { }
        return new Report(Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem, Environment.Is64BitProcess, Environment.Version.ToString(), folder, exists, writable, free, executable, found);
    }

    /// <summary>The folder is the one the launcher saved, else the launcher's own.</summary>
    public static void Write(string path)
    {
        var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuVelneria", "installation.txt");
        var install = File.Exists(saved) ? File.ReadAllText(saved) : AppContext.BaseDirectory;
        File.WriteAllText(path, JsonSerializer.Serialize(Capture(install), new JsonSerializerOptions { WriteIndented = true }));
    }
}
