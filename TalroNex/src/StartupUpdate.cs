/*
 * Runs at launcher start to decide whether this launcher must hand over to an update helper. Run
 * returns true only when the signed package differs from this executable, a copy has been started
 * as the helper, and that helper has signalled through a named event that this process should
 * exit. Every failure returns false, so startup continues normally.
 */
using Velneria;
using System.Diagnostics;
using System.Text.Json;

namespace TalroNex;

internal static class StartupUpdate
{
    public const string AutoArg = "--auto";

    /// <summary>
    /// The Local\ prefix scopes the event to the current session. The pid suffix ties it to one
    /// launcher process, and SelfUpdateWindow opens it by the same name.
    /// </summary>
    public static string CloseEventName(int pid) => @"Local\MU.Velneria.CloseForUpdate." + pid;

    public static bool Run()
    {
        try
        {
            var exe = Environment.ProcessPath;
            var dir = AppContext.BaseDirectory;
            if (exe is null || !string.Equals(Path.GetFileName(exe), "Mu Velneria Season6.exe", StringComparison.OrdinalIgnoreCase)) return false;
            var configPath = Path.Combine(dir, "launcher.json");
            if (!File.Exists(configPath)) return false;
            var config = JsonSerializer.Deserialize<Settings>(File.ReadAllText(configPath));
            if (config is null || !config.CheckLauncherUpdateOnStart || config.LocalClientMode ||
                string.IsNullOrWhiteSpace(config.LauncherManifestUrl) || !NeedsUpdate(config, exe).GetAwaiter().GetResult()) return false;
            // Created before the helper starts, so it already exists when the helper opens it.
            // Manual reset keeps a Set visible to every later WaitOne.
            using var closeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, CloseEventName(Environment.ProcessId));
            var helperRoot = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuVelneria"), "update-helper", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(helperRoot);
            var helper = Path.Combine(helperRoot, "MU.Velneria.Update.exe");
            // The helper runs from a copy in a fresh folder, so the original executable is free to
            // be replaced.
            File.Copy(exe, helper, true);
            using var process = Process.Start(new ProcessStartInfo(helper)
            {
                UseShellExecute = false,
                WorkingDirectory = helperRoot,
                ArgumentList = { "--apply-launcher-update", dir, Environment.ProcessId.ToString(), AutoArg }
            });
            if (process is null) return false;
            // Polls every 250 ms. If the helper exits first, a final zero-wait check still catches
            // a signal sent just before it exited.
            while (!process.HasExited)
                if (closeEvent.WaitOne(250)) return true;
            return closeEvent.WaitOne(0);
        }
        catch { return false; }
    }

    private static async Task<bool> NeedsUpdate(Settings config, string self)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var stage = Path.Combine(Path.GetTempPath(), "MuVelneria-launcher-check", Guid.NewGuid().ToString("N"));
        try
        {
            using var updater = new Updater(new Settings { ManifestUrl = config.LauncherManifestUrl, PublicKeyPem = config.PublicKeyPem }, stage);
            await updater.Check(timeout.Token);
            // Any package other than the single launcher executable counts as "no update". A
            // timeout after 8 seconds throws, and Run turns that into false.
            if (updater.ManagedFiles.Count != 1 || !string.Equals(updater.ManagedFiles[0].Path, "Mu Velneria Season6.exe", StringComparison.Ordinal)) return false;
            return !await Security.Matches(self, updater.ManagedFiles[0], timeout.Token);
        }
        finally
        {
            try { Directory.Delete(stage, true); } catch { }
        }
    }
}
