/*
 * Drives Updater against an in-memory UpdateServer whose handler records every request, so tests
 * can count downloads and inspect headers. The tests cover several paths. Check followed by
 * Install fills a folder and reports progress states. A staged .part file resumes with a Range
 * request. A manifest signed with the wrong key, or one listing a path outside the folder, is
 * refused. A later version prunes files it no longer lists but keeps Settings.ini. Content that
 * changes after Check yields a FriendlyException. A client with no published update counts as
 * ready only once its executable exists. Security.SafePath is tested directly at the end.
 */
using System.Text;

namespace Velneria.Tests.Library;

public class UpdaterTests
{
    static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task CheckAndInstallFillAnEmptyFolderDownloadingEachHashOnce()
    {
        using var folder = new TempFolder();
        // a.bin and b.bin share content and therefore a hash, so three entries need only two
        // downloads, as the assertion under /files/ checks.
        var server = new UpdateServer { Files = { ["main.exe"] = Bytes("game"), ["Data/a.bin"] = Bytes("shared"), ["Data/b.bin"] = Bytes("shared") } };
        using var updater = server.Updater(folder.Path);
        var states = new List<string>();
        updater.Progress = p => states.Add(p.State);
        // Check alone only reports "available" and leaves Ready false; files arrive only with
        // Install.
        await updater.Check(default);
        Assert.False(updater.Ready);
        Assert.Equal("available", states.Last());
        await updater.Install(default);
        Assert.True(updater.Ready);
        Assert.Equal("ready", states.Last());
        Assert.Equal("shared", File.ReadAllText(folder["Data/b.bin"]));
        Assert.Equal("game", File.ReadAllText(folder["main.exe"]));
        // The installed record stores the server's version, "1" by default.
        Assert.Contains("\"Version\":\"1\"", File.ReadAllText(folder[".velneria/installed.json"]));
        Assert.Equal(2, server.Handler.Requests.Count(r => r.RequestUri!.AbsolutePath.StartsWith("/files/")));
        // Finished downloads leave no .part files behind in the staging folder.
        Assert.Empty(Directory.GetFiles(folder[".velneria"], "*.part"));
    }

    [Fact]
    public async Task InstallResumesAStagedPart()
    {
        using var folder = new TempFolder();
        var content = Bytes("0123456789abcdef");
        var server = new UpdateServer { Files = { ["main.exe"] = content } };
        Directory.CreateDirectory(folder[".velneria"]);
        // The part file is named by the hash of the full content but holds only its first 10
        // bytes.
        File.WriteAllBytes(folder[".velneria/" + Signing.Hash(content) + ".part"], content.Take(10).ToArray());
        using var updater = server.Updater(folder.Path);
        await updater.Install(default);
        Assert.Equal(content, File.ReadAllBytes(folder["main.exe"]));
        // The single file request asks for the remaining bytes starting at offset 10.
        Assert.Equal(10, server.Handler.Requests.Single(r => r.RequestUri!.AbsolutePath.StartsWith("/files/")).Headers.Range!.Ranges.First().From);
    }

    [Fact]
    public async Task AManifestSignedByAnotherKeyIsRefused()
    {
        using var folder = new TempFolder();
        // The server signs with a newly generated key, so Check throws InvalidDataException and
        // writes nothing.
        var server = new UpdateServer { Files = { ["main.exe"] = Bytes("game") }, SigningKey = new System.Security.Cryptography.RSACryptoServiceProvider(1024) };
        using var updater = server.Updater(folder.Path);
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.Check(default));
        Assert.False(File.Exists(folder["main.exe"]));
    }

    [Fact]
    public async Task ASignedListWithAPathOutsideTheFolderIsRefused()
    {
        using var folder = new TempFolder();
        var server = new UpdateServer { Files = { ["../evil.exe"] = Bytes("x") } };
        // The updater is rooted in the "game" subfolder, so "../evil.exe" would land next to it.
        using var updater = server.Updater(folder["game"]);
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.Check(default));
    }

    [Fact]
    public async Task ANewListPrunesStaleFilesButKeepsPersonalOnes()
    {
        using var folder = new TempFolder();
        var server = new UpdateServer { Files = { ["main.exe"] = Bytes("game"), ["Data/old.bin"] = Bytes("old"), ["Settings.ini"] = Bytes("[x]"), ["keep.bin"] = Bytes("k") } };
        using (var first = server.Updater(folder.Path)) await first.Install(default);
        server.Files.Remove("Data/old.bin");
        server.Files.Remove("Settings.ini");
        server.Version = "2";
        using var second = server.Updater(folder.Path);
        await second.Check(default);
        await second.Install(default);
        // Only Data/old.bin counts as removed, and the emptied Data folder goes with it;
        // Settings.ini stays on disk even though version 2 no longer lists it.
        Assert.Equal(1, second.RemovedFiles);
        Assert.False(Directory.Exists(folder["Data"]));
        Assert.True(File.Exists(folder["Settings.ini"]));
    }

    [Fact]
    public async Task AFileMissingOnTheServerEndsWithAFriendlyMessage()
    {
        using var folder = new TempFolder();
        var server = new UpdateServer { Files = { ["main.exe"] = Bytes("game") } };
        using var updater = server.Updater(folder.Path);
        await updater.Check(default);
        // The served content no longer matches what Check listed, so Install must fail with a
        // message naming the file.
        server.Files["main.exe"] = Bytes("changed");
        var error = await Assert.ThrowsAsync<FriendlyException>(() => updater.Install(default));
        Assert.Contains("main.exe não está disponível", error.Message);
    }

    [Fact]
    public async Task AnUnpublishedClientIsReadyOnlyWithItsExecutable()
    {
        using var folder = new TempFolder();
        // Every request gets a 404, as if nothing had been published.
        var handler = new FakeHandler(_ => new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
        var settings = new UpdateServer().Settings;
        using var updater = new Updater(settings, folder.Path, handler) { AllowUnpublishedClient = true };
        // Even with AllowUnpublishedClient, a 404 throws IOException while main.exe is missing.
        await Assert.ThrowsAsync<IOException>(() => updater.Check(default));
        File.WriteAllText(folder["main.exe"], "x");
        await updater.Check(default);
        // Once main.exe exists, the same 404 leaves the updater both Ready and marked as having no
        // published update.
        Assert.True(updater.Ready && updater.NoUpdatePublished);
    }

    [Fact]
    public void SafePathKeepsPathsInsideTheRoot()
    {
        using var folder = new TempFolder();
        // A backslash separator is accepted and mapped onto the platform's path.
        Assert.Equal(Path.Combine(folder.Path, "a", "b.txt"), Security.SafePath(folder.Path, "a\\b.txt"));
        Assert.Throws<InvalidDataException>(() => Security.SafePath(folder.Path, "a/../../x"));
        Assert.Throws<InvalidDataException>(() => Security.SafePath(folder.Path, "/etc/passwd"));
        // A sibling folder named after the root plus "-x" is refused even though its full path
        // begins with the root's text.
        Assert.Throws<InvalidDataException>(() => Security.SafePath(folder.Path, "../" + Path.GetFileName(folder.Path) + "-x/y"));
    }
}
