/*
 * Tests the launcher replacement transaction in a temporary folder. A staged copy of the
 * executable is described by its length and hash, applied over the current launcher, and then
 * checked three ways: the new content is in place, the old copy is kept as a backup, and the
 * journal is gone. The second test changes the staged bytes after hashing to show that Apply
 * refuses the file. It then writes a journal by hand to drive Recover through a matching backup
 * hash and a mismatching one.
 */
using System.Text;

namespace Velneria.Tests.Library;

public class LauncherTransactionTests
{
    const string Exe = "Mu Velneria Season6.exe";

    /// <summary>
    /// Writes the content into the stage folder and builds the descriptor from that same text;
    /// content.Length counts chars, which equals the UTF-8 byte count for the ASCII strings used
    /// here.
    /// </summary>
    static ClientFile Stage(TempFolder folder, string content)
    {
        Directory.CreateDirectory(folder["stage"]);
        File.WriteAllText(folder["stage/" + Exe], content);
        return new ClientFile(Exe, content.Length, Signing.Hash(Encoding.UTF8.GetBytes(content)));
    }

    [Fact]
    public void ApplyReplacesTheLauncherAndKeepsABackup()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder[Exe], "old");
        LauncherTransaction.Apply(folder.Path, folder["stage"], Stage(folder, "new"));
        Assert.Equal("new", File.ReadAllText(folder[Exe]));
        Assert.Equal("old", File.ReadAllText(folder[".launcher-update/previous/" + Exe]));
        Assert.False(File.Exists(folder[".launcher-update/journal.json"]));
    }

    [Fact]
    public void AnAlteredDownloadIsRefusedAndAnInterruptedInstallIsRolledBack()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder[Exe], "old");
        var file = Stage(folder, "new");
        // The descriptor still carries the hash of "new". "bad" has the same length, 3, so only
        // the hash check can catch the swap.
        File.WriteAllText(folder["stage/" + Exe], "bad");
        Assert.Throws<IOException>(() => LauncherTransaction.Apply(folder.Path, folder["stage"], file));
        Assert.Equal("old", File.ReadAllText(folder[Exe]));

        // A journal left by an install cut off midway restores the backup it names.
        Directory.CreateDirectory(folder[".launcher-update/previous"]);
        File.WriteAllText(folder[".launcher-update/previous/" + Exe], "old");
        // The journal names the hash of "old", the exact bytes of the backup written just above.
        File.WriteAllText(folder[".launcher-update/journal.json"], "{\"BackupSha256\":\"" + Signing.Hash(Encoding.UTF8.GetBytes("old")) + "\"}");
        // "half" stands in for a launcher left partly written.
        File.WriteAllText(folder[Exe], "half");
        LauncherTransaction.Recover(folder.Path);
        Assert.Equal("old", File.ReadAllText(folder[Exe]));
        Assert.False(File.Exists(folder[".launcher-update/journal.json"]));

        // A backup that does not match its journal is never copied over the launcher.
        File.WriteAllText(folder[".launcher-update/journal.json"], "{\"BackupSha256\":\"00\"}");
        // "00" cannot equal the backup's hash, so Recover must throw, and the journal has to
        // survive for the case to stay recoverable.
        Assert.Throws<IOException>(() => LauncherTransaction.Recover(folder.Path));
        Assert.True(File.Exists(folder[".launcher-update/journal.json"]));
    }
}
