/*
 * Builds a throwaway game folder with two INI files, then checks GraphicsOptions and
 * GameLoginTransfer against it. GraphicsOptions is expected to read a preset from the current
 * values, change one key or a whole preset, restore from its backup folder, and throw on unknown
 * keys, values or missing files. GameLoginTransfer is expected to write credentials into
 * Settings.ini, clear them only when given the token kept in the sidecar file, and refuse
 * credentials it cannot write.
 */
using TalroNex;

namespace Velneria.Tests.Launcher;

public class ClientFilesTests
{
    /// <summary>
    /// All effects are off, anisotropy is 2, and SkyBox and DayNight are 0. The first test expects
    /// this combination to read as the "performance" preset.
    /// </summary>
    static TempFolder Client()
    {
        var folder = new TempFolder();
        File.WriteAllText(folder["QeffectsGL.ini"], "[Generic]\r\nEnabled=1\r\nBloom=0\r\nMultisample=0\r\nAnisotropy=2\r\nSSAO=0\r\nDOF=0\r\n");
        File.WriteAllText(folder["Settings.ini"], "[Game]\r\nFull=1\r\n[SkyBoxConfig]\r\nSkyBox=0\r\nDayNight=0\r\n");
        return folder;
    }

    [Fact]
    public void GraphicsOptionsReadSetPresetAndRestore()
    {
        using var folder = Client();
        var options = new GraphicsOptions(folder["backup"]);
        Assert.Equal("performance", options.Read(folder.Path)["PerformancePreset"]);
        // Moving one effect away from the preset's values turns the reported preset into "custom".
        var values = options.Set(folder.Path, "Bloom", "1");
        Assert.Equal("1", values["Bloom"]);
        Assert.Equal("custom", values["PerformancePreset"]);
        // A preset write also reaches Settings.ini, setting DayNight=1 there, while unrelated keys
        // such as Full=1 stay untouched.
        values = options.Set(folder.Path, "PerformancePreset", "quality");
        Assert.Equal("quality", values["PerformancePreset"]);
        Assert.Contains("DayNight=1", File.ReadAllText(folder["Settings.ini"]));
        Assert.Contains("Full=1", File.ReadAllText(folder["Settings.ini"]));
        // Restore is expected to bring back the values saved before the first change: performance
        // with Bloom 0.
        values = options.Restore(folder.Path);
        Assert.Equal("performance", values["PerformancePreset"]);
        Assert.Equal("0", values["Bloom"]);
    }

    [Fact]
    public void GraphicsOptionsRefuseUnknownValuesAndMissingFiles()
    {
        using var folder = Client();
        var options = new GraphicsOptions(folder["backup"]);
        // Each of these key and value pairs is expected to be refused with ArgumentException,
        // before any file is touched.
        Assert.Throws<ArgumentException>(() => options.Set(folder.Path, "Antialiasing", "3"));
        Assert.Throws<ArgumentException>(() => options.Set(folder.Path, "Gamma", "1"));
        Assert.Throws<ArgumentException>(() => options.Set(folder.Path, "PerformancePreset", "ultra"));
        File.Delete(folder["Settings.ini"]);
        // With Settings.ini gone, a key stored there fails with IOException. Read still returns
        // the QeffectsGL.ini values and null for the missing file's keys.
        Assert.Throws<IOException>(() => options.Set(folder.Path, "SkyBox", "1"));
        Assert.Equal("0", options.Read(folder.Path)["Bloom"]);
        Assert.Null(options.Read(folder.Path)["SkyBox"]);
    }

    [Fact]
    public void GameLoginIsHandedOverAndClearedOnlyWithItsToken()
    {
        using var folder = Client();
        var transfer = GameLoginTransfer.Prepare(folder.Path, "hero", "secret");
        Assert.Contains("[AutoLogin]\r\nUser=hero\r\nPassword=secret", File.ReadAllText(folder["Settings.ini"]));
        // A token that doesn't match leaves the credentials in place.
        GameLoginTransfer.Clear(folder["Settings.ini"], "other");
        Assert.Contains("User=hero", File.ReadAllText(folder["Settings.ini"]));
        // An ended game process: the watcher clears at once.
        GameLoginTransfer.Watch(["--watch-game-login", "999999", "0", folder["Settings.ini"], File.ReadAllText(folder["Settings.ini.mu-launcher-login"])]);
        Assert.DoesNotContain("hero", File.ReadAllText(folder["Settings.ini"]));
        Assert.Contains("Full=1", File.ReadAllText(folder["Settings.ini"]));
        Assert.False(File.Exists(folder["Settings.ini.mu-launcher-login"]));
        transfer.Dispose();
        // The password with accented characters and the user name with a quote are both refused
        // with IOException.
        Assert.Throws<IOException>(() => GameLoginTransfer.Prepare(folder.Path, "hero", "senhaçã"));
        Assert.Throws<IOException>(() => GameLoginTransfer.Prepare(folder.Path, "\"hero", "secret"));
    }
}
