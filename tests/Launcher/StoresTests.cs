/*
 * Checks small on-disk stores and the compatibility report. Damaged or missing files are expected
 * to fall back to defaults rather than throw, while writes to a bad path do throw.
 */
using TalroNex;

namespace Velneria.Tests.Launcher;

public class StoresTests
{
    [Fact]
    public void RememberedSessionRoundTripsAndDropsADamagedFile()
    {
        using var folder = new TempFolder();
        // The saved file must not contain the plain JSON. Load must still return it exactly, while
        // three junk bytes yield null and remove the file.
        RememberedSession.Save(folder["session.bin"], "{\"a\":1}");
        Assert.DoesNotContain("\"a\"", File.ReadAllText(folder["session.bin"]));
        Assert.Equal("{\"a\":1}", RememberedSession.Load(folder["session.bin"]));
        File.WriteAllBytes(folder["session.bin"], [1, 2, 3]);
        Assert.Null(RememberedSession.Load(folder["session.bin"]));
        Assert.False(File.Exists(folder["session.bin"]));
    }

    [Fact]
    public void WindowsStartupKeepsTheRunEntryAndThePreferenceInStep()
    {
        using var folder = new TempFolder();
        // Starts enabled by default. Apply(true) registers the run entry and Apply(false) turns
        // off both the preference and the entry. An unreadable preference file reads back as
        // enabled.
        var startup = new WindowsStartup(folder.Path);
        Assert.True(startup.Enabled);
        startup.Apply(true);
        Assert.True(startup.Registered);
        startup.Apply(false);
        Assert.False(startup.Enabled);
        Assert.False(startup.Registered);
        File.WriteAllText(folder["windows-startup.json"], "{oops");
        Assert.True(startup.Enabled);
    }

    [Fact]
    public void EventNotificationPreferencesFallBackToDefaults()
    {
        using var folder = new TempFolder();
        // A missing file gives Enabled, Sound and KeepInTray all true.
        var preferences = EventNotificationPreferences.Load(folder["missing.json"]);
        Assert.True(preferences.Enabled && preferences.Sound && preferences.KeepInTray);
        preferences.Sound = false;
        preferences.Excluded.Add("Blood Castle");
        // The exclusion survives a Save and Load round trip. Truncated JSON then falls back to
        // defaults, so Sound reads true even though false was saved.
        preferences.Save(folder["prefs.json"]);
        Assert.Equal(["Blood Castle"], EventNotificationPreferences.Load(folder["prefs.json"]).Excluded);
        File.WriteAllText(folder["prefs.json"], "[1,2");
        Assert.True(EventNotificationPreferences.Load(folder["prefs.json"]).Sound);
    }
}

public class CompatibilityTests
{
    [Fact]
    public void TheReportDescribesTheGameFolderAndWriteFailsOnABadPath()
    {
        using var folder = new TempFolder();
        // The existing temp folder should report as present and writable, with a known free-space
        // figure. A missing folder is reported rather than thrown.
        var report = CompatibilityCheck.Capture(folder.Path);
        Assert.True(report.FolderExists && report.FolderWritable);
        Assert.NotNull(report.FreeBytes);
        Assert.False(CompatibilityCheck.Capture(folder["missing"]).FolderExists);
        CompatibilityCheck.Write(folder["report.json"]);
        Assert.Contains("\"FolderWritable\"", File.ReadAllText(folder["report.json"]));
        // ThrowsAny also accepts subclasses such as DirectoryNotFoundException.
        Assert.ThrowsAny<IOException>(() => CompatibilityCheck.Write(folder["no/such/dir/report.json"]));
    }
}
