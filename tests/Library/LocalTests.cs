/*
 * Tests three local helpers. GameService.Start resolves the executable and working directory
 * against the install folder, quotes arguments and rejects bad paths, using an injected process
 * factory so nothing really launches. LocalState keeps a persisted cache of file hashes that
 * lookups must reject once a file changes. TransferRateMeter reports a rate from recent samples
 * only.
 */
using System.Diagnostics;

namespace Velneria.Tests.Library;

public class LocalTests
{
    [Fact]
    public void GameStartsWithItsArgumentsInTheWorkingDirectory()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder["bin"]);
        File.WriteAllText(folder["bin/main.exe"], "");
        ProcessStartInfo? started = null;
        var settings = new Settings { Executable = "bin\\main.exe", WorkingDirectory = "bin", Arguments = ["connect", "/u hero"] };
        // The factory records the ProcessStartInfo and returns the current process, so the test
        // can check exactly what Start would have launched.
        var process = GameService.Start(settings, folder.Path, info => { started = info; return Process.GetCurrentProcess(); });
        Assert.Equal(Process.GetCurrentProcess().Id, process.Id);
        Assert.Equal(folder["bin/main.exe"], started!.FileName);
        Assert.Equal(folder["bin"], started.WorkingDirectory);
        // Only the argument containing a space is wrapped in quotes.
        Assert.Equal("connect \"/u hero\"", started.Arguments);
        // "../main.exe" climbs out of the given folder and throws InvalidDataException; an
        // executable that is absent throws FileNotFoundException.
        Assert.Throws<InvalidDataException>(() => GameService.Start(new Settings { Executable = "../main.exe" }, folder["bin"], _ => null!));
        Assert.Throws<FileNotFoundException>(() => GameService.Start(new Settings { Executable = "other.exe" }, folder.Path, _ => null!));
    }

    [Fact]
    public async Task LocalStateProvesUntouchedFilesAndSurvivesDamage()
    {
        using var folder = new TempFolder();
        var file = folder["Data.pak"];
        File.WriteAllText(file, "x");
        var state = LocalState.Load(folder.Path);
        state.Set("Data.pak", new FileInfo(file), new string('a', 64));
        await state.Save();
        var loaded = LocalState.Load(folder.Path);
        // The lookup ignores path case, and the stored hash comes back upper-cased: 64 'a' become
        // 64 'A'.
        Assert.True(loaded.TryGet("data.PAK", new FileInfo(file), out var sha));
        Assert.Equal(new string('A', 64), sha);
        // Moving the write time forward one minute makes the cached entry stale.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        Assert.False(loaded.TryGet("Data.pak", new FileInfo(file), out _));
        // A corrupt state file loads as an empty state instead of throwing.
        File.WriteAllText(LocalState.PathOf(folder.Path), "{broken");
        Assert.Empty(LocalState.Load(folder.Path).Paths);
    }

    [Fact]
    public void TransferRateUsesTheRecentWindow()
    {
        var meter = new TransferRateMeter();
        meter.Record(TimeSpan.Zero, 0);
        meter.Record(TimeSpan.FromMilliseconds(50), 999);
        // 999 bytes over 50 ms still reports 0.
        Assert.Equal(0, meter.BytesPerSecond);
        meter.Record(TimeSpan.FromSeconds(2), 1_000_000);
        Assert.Equal(500_000, meter.BytesPerSecond);
        meter.Record(TimeSpan.FromSeconds(6), 1_000_000);
        meter.Record(TimeSpan.FromSeconds(8), 3_000_000);
        // Reading the second argument as a running byte total, only the last two samples give this
        // value: (3,000,000 − 1,000,000) / (8 − 6) s = 1,000,000. Counting from zero would give
        // 375,000.
        Assert.Equal(1_000_000, meter.BytesPerSecond);
    }
}
