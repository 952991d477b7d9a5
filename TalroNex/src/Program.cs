/*
 * Hands the player's account to the game through its settings INI file and erases it once the game
 * process ends, changes graphics options in two INI files through checked single values or named
 * presets with a one-time backup, and picks the launcher's start-up mode. GameLoginTransfer writes
 * the credentials together with a random token file, then starts a hidden copy of this executable
 * that waits for the game and clears the credentials only if the token still matches.
 * GraphicsOptions saves the current values to a JSON file for each client folder before its first
 * change, and Restore writes them back. Main handles the helper modes first, then keeps a single
 * instance with a named mutex and event before opening the main window.
 */
using System.Diagnostics;
using System.Threading;

namespace TalroNex;

sealed class GameLoginTransfer : IDisposable
{
    readonly string path;
    /// <summary>
    /// Written to a sidecar file next to Settings.ini; Clear erases credentials only while the
    /// sidecar still holds this value, so an older watcher cannot wipe a login that a newer launch
    /// wrote.
    /// </summary>
    readonly string token;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool WritePrivateProfileString(
        string section,
        string key,
        string value,
        string path);

    GameLoginTransfer(string path, string token)
    {
        this.path = path;
        this.token = token;
    }

    static void Write(string path, string key, string value)
    {
        // Every key goes into the AutoLogin section; a null value deletes the key, and a false
        // return becomes an IOException.
        if (!WritePrivateProfileString("AutoLogin", key, value, path))
            throw new System.IO.IOException("Não foi possível preparar o login automático do jogo.");
    }

    public static GameLoginTransfer Prepare(string directory, string username, string password)
    {
        foreach (string value in new[] { username, password })
        {
            // Each value must be 1 to 31 printable ASCII characters (0x20 to 0x7E) and must not
            // start with a quote, so "abc" passes while a 32-character value or one containing "é"
            // is rejected before anything is written.
            if (value.Length < 1 || value.Length > 31 ||
                value.Any(c => c < 0x20 || c > 0x7e) ||
                value[0] is '"' or '\'')
                throw new System.IO.IOException(
                    "O login automático deste client exige conta e senha de até 31 caracteres, sem acentos ou aspas no início.");
        }

        string path = System.IO.Path.Combine(
            System.IO.Path.GetFullPath(directory), "Settings.ini");
        string token = Guid.NewGuid().ToString("N");
        // The token file is written before the credentials so that, if a later write fails, the
        // catch can still match it and remove whatever was written.
        System.IO.File.WriteAllText(
            path + ".mu-launcher-login",
            token,
            System.Text.Encoding.ASCII);
        var transfer = new GameLoginTransfer(path, token);
        try
        {
            Write(path, "User", username);
            Write(path, "Password", password);
            // Calling with all arguments null flushes the cached profile data to disk.
            WritePrivateProfileString(null, null, null, path);
            return transfer;
        }
        catch
        {
            // Dispose runs Clear, which deletes any credential key already written and the token
            // file.
            transfer.Dispose();
            throw;
        }
    }

    public void StartWatcher(Process game)
    {
        // Starts this same executable with no window; the arguments after the flag are pid, start
        // ticks, path and token, which Watch reads as args[1] to args[4]. The using disposes only
        // the Process object, and the child keeps running.
        var info = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--watch-game-login" }
        };
        info.ArgumentList.Add(game.Id.ToString());
        // The start time lets Watch tell the game apart from an unrelated process that later
        // reuses the same pid.
        info.ArgumentList.Add(game.StartTime.ToUniversalTime().Ticks.ToString());
        info.ArgumentList.Add(path);
        info.ArgumentList.Add(token);
        using Process _ = Process.Start(info)
            ?? throw new System.IO.IOException("Não foi possível iniciar a limpeza do login automático.");
    }

    public static void Watch(string[] args)
    {
        // Anything other than exactly five arguments, or numbers that don't parse, returns without
        // clearing.
        if (args.Length != 5 ||
            !int.TryParse(args[1], out int pid) ||
            !long.TryParse(args[2], out long startedAt))
            return;
        try
        {
            // A pid that no longer exists throws and skips waiting. A mismatched start time also
            // skips waiting. In both cases the finally clears at once, and its errors are
            // swallowed because this mode has no window.
            using var process = Process.GetProcessById(pid);
            if (process.StartTime.ToUniversalTime().Ticks == startedAt)
                process.WaitForExit();
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        finally { try { Clear(args[3], args[4]); } catch { } }
    }

    public static void Clear(string path, string token)
    {
        string tokenPath = path + ".mu-launcher-login";
        if (!System.IO.File.Exists(tokenPath) ||
            System.IO.File.ReadAllText(tokenPath) != token)
            return;
        // Null values delete both keys rather than leaving them empty.
        Write(path, "User", null);
        Write(path, "Password", null);
        WritePrivateProfileString(null, null, null, path);
        // The token file is deleted last, so if either write throws, a later Clear with the same
        // token can try again.
        System.IO.File.Delete(tokenPath);
    }

    public void Dispose() => Clear(path, token);
}

sealed class GraphicsOptions
{
    /// <summary>
    /// Maps each option name to its file, section and key, plus the only values Set accepts; Read
    /// reports every entry, and presets set all eight.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Field> Fields = new()
    {
        [nameof(AppSettings.GraphicsEnabled)] = new("QeffectsGL.ini", "Generic", "Enabled", ["0", "1"]),
        [nameof(AppSettings.Bloom)] = new("QeffectsGL.ini", "Generic", "Bloom", ["0", "1"]),
        [nameof(AppSettings.Antialiasing)] = new("QeffectsGL.ini", "Generic", "Multisample", ["0", "2", "4", "8", "16"]),
        [nameof(AppSettings.Anisotropy)] = new("QeffectsGL.ini", "Generic", "Anisotropy", ["0", "2", "4", "8", "16"]),
        ["SSAO"] = new("QeffectsGL.ini", "Generic", "SSAO", ["0", "1"]),
        ["DOF"] = new("QeffectsGL.ini", "Generic", "DOF", ["0", "1"]),
        [nameof(AppSettings.SkyBox)] = new("Settings.ini", "SkyBoxConfig", "SkyBox", ["0", "1"]),
        [nameof(AppSettings.DayNight)] = new("Settings.ini", "SkyBoxConfig", "DayNight", ["0", "1"])
    };
    record Field(string File, string Section, string Key, string[] Values);
    /// <summary>
    /// Prefix for the backup path; Backup adds a suffix for each client folder.
    /// </summary>
    readonly string backupBase;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern uint GetPrivateProfileString(
        string section,
        string key,
        string fallback,
        System.Text.StringBuilder result,
        uint size,
        string path);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool WritePrivateProfileString(
        string section,
        string key,
        string? value,
        string path);

    public GraphicsOptions(string backupBase) => this.backupBase = backupBase;
    /// <summary>
    /// The suffix is the first 16 hex digits of the SHA-256 of the upper-cased full folder path, so
    /// each client folder gets its own backup, and paths that differ only in letter case share one.
    /// </summary>
    string Backup(string root) => backupBase + "." +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(root).ToUpperInvariant()))).Substring(0, 16) +
        ".graphics.json";
    public static bool Handles(string name) => Fields.ContainsKey(name) || name == nameof(AppSettings.PerformancePreset);

    public System.Collections.Generic.Dictionary<string, string?> Read(string root)
    {
        System.Collections.Generic.Dictionary<string, string?> result = [];
        foreach (var pair in Fields)
        {
            string path = System.IO.Path.Combine(root, pair.Value.File);
            var buffer = new System.Text.StringBuilder(256);
            // The sentinel fallback distinguishes a missing key (stored as null) from a key set to
            // an empty string.
            GetPrivateProfileString(pair.Value.Section, pair.Value.Key, "__unset__", buffer, 256, path);
            result[pair.Key] = buffer.ToString() == "__unset__" ? null : buffer.ToString();
        }
        // The reported preset is the first one whose eight values all match, otherwise "custom";
        // for example Antialiasing "2" and Anisotropy "4" with the other keys as listed for
        // "balanced" gives "balanced", while "4" and "8" gives "quality".
        result[nameof(AppSettings.PerformancePreset)] = "custom";
        foreach (string preset in new[] { "performance", "balanced", "quality" })
            if (Preset(preset).All(pair => result[pair.Key] == pair.Value))
            {
                result[nameof(AppSettings.PerformancePreset)] = preset;
                break;
            }
        return result;
    }

    static System.Collections.Generic.Dictionary<string, string> Preset(string value) => value switch
    {
        "performance" => new()
        {
            [nameof(AppSettings.GraphicsEnabled)] = "1", [nameof(AppSettings.Bloom)] = "0",
            [nameof(AppSettings.Antialiasing)] = "0", [nameof(AppSettings.Anisotropy)] = "2",
            ["SSAO"] = "0", ["DOF"] = "0",
            [nameof(AppSettings.SkyBox)] = "0", [nameof(AppSettings.DayNight)] = "0"
        },
        "balanced" => new()
        {
            [nameof(AppSettings.GraphicsEnabled)] = "1", [nameof(AppSettings.Bloom)] = "1",
            [nameof(AppSettings.Antialiasing)] = "2", [nameof(AppSettings.Anisotropy)] = "4",
            ["SSAO"] = "0", ["DOF"] = "0",
            [nameof(AppSettings.SkyBox)] = "1", [nameof(AppSettings.DayNight)] = "1"
        },
        "quality" => new()
        {
            [nameof(AppSettings.GraphicsEnabled)] = "1", [nameof(AppSettings.Bloom)] = "1",
            [nameof(AppSettings.Antialiasing)] = "4", [nameof(AppSettings.Anisotropy)] = "8",
            ["SSAO"] = "0", ["DOF"] = "0",
            [nameof(AppSettings.SkyBox)] = "1", [nameof(AppSettings.DayNight)] = "1"
        },
        _ => throw new ArgumentException("Perfil gráfico inválido.")
    };

    public System.Collections.Generic.Dictionary<string, string?> Set(string root, string name, string value)
    {
        // A preset name expands to all eight fields; any other name becomes a one-entry change,
        // and an unknown preset throws from Preset.
        var changes = name == nameof(AppSettings.PerformancePreset) ? Preset(value) : new System.Collections.Generic.Dictionary<string, string> { [name] = value };
        // Every value is checked against the allow-list before any file is touched, so one bad
        // entry changes nothing.
        foreach (var pair in changes)
            if (!Fields.TryGetValue(pair.Key, out var field) || !field.Values.Contains(pair.Value))
                throw new ArgumentException("Opção gráfica inválida.");
        // Both INI files must already exist, since the profile write would otherwise create a new
        // file in the wrong folder.
        foreach (string file in changes.Keys.Select(k => Fields[k].File).Distinct())
            if (!System.IO.File.Exists(System.IO.Path.Combine(root, file)))
                throw new System.IO.IOException("Arquivo do client não encontrado: " + file);
        string backup = Backup(root);
        // The backup is written only when none exists, so it keeps the values from before the
        // first change until Restore deletes it; it also holds the PerformancePreset entry, which
        // Apply skips.
        if (!System.IO.File.Exists(backup))
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(backup))!);
            System.IO.File.WriteAllText(backup, System.Text.Json.JsonSerializer.Serialize(Read(root)));
        }
        Apply(root, changes);
        return Read(root);
    }

    static void Apply(string root, System.Collections.Generic.Dictionary<string, string> changes)
    {
        // Current values of all affected keys are read first so a failed write can be rolled back.
        System.Collections.Generic.Dictionary<string, string?> previous = new();
        foreach (var change in changes)
        {
            if (change.Key == nameof(AppSettings.PerformancePreset)) continue;
            // Keys come from a backup file in Restore, so unknown names or odd values are rejected
            // here before any write.
            if (!Fields.TryGetValue(change.Key, out var oldField))
                throw new System.IO.IOException("Backup gráfico inválido.");
            // Null is allowed and means the key is deleted; values longer than 32 characters or
            // containing NUL, CR or LF are refused.
            if (change.Value is not null && (change.Value.Length > 32 || change.Value.Any(c => c is '\0' or '\n' or '\r')))
                throw new System.IO.IOException("Valor gráfico inválido.");
            var old = new System.Text.StringBuilder(256);
            GetPrivateProfileString(oldField.Section, oldField.Key, "__unset__", old, 256,
                System.IO.Path.Combine(root, oldField.File));
            previous[change.Key] = old.ToString() == "__unset__" ? null : old.ToString();
        }
        try
        {
            foreach (var change in changes) Write(root, change.Key, change.Value);
        }
        catch
        {
            // Rollback writes back the earlier values and ignores its own errors, so the first
            // failure is the one that gets rethrown.
            foreach (var original in previous)
            {
                try { Write(root, original.Key, original.Value); }
                catch { }
            }
            throw;
        }
    }

    static void Write(string root, string name, string? value)
    {
        // PerformancePreset is derived from the other values in Read and is never stored.
        if (name == nameof(AppSettings.PerformancePreset)) return;
        var field = Fields[name];
        string path = System.IO.Path.Combine(root, field.File);
        if (!WritePrivateProfileString(field.Section, field.Key, value, path))
            throw new System.IO.IOException("Não foi possível salvar " + field.Key +
                ". Confira se o arquivo permite escrita.");
    }

    /// <summary>
    /// With no backup this changes nothing and returns the current values. The backup is deleted
    /// only after Apply succeeds, so a failed restore can be tried again, and the next Set takes a
    /// fresh snapshot.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string?> Restore(string root)
    {
        string backup = Backup(root);
        if (!System.IO.File.Exists(backup)) return Read(root);
        var values = System.Text.Json.JsonSerializer
            .Deserialize<System.Collections.Generic.Dictionary<string, string?>>(
                System.IO.File.ReadAllText(backup)) ?? throw new System.IO.IOException("Backup gráfico inválido.");
        Apply(root, values!);
        System.IO.File.Delete(backup);
        return Read(root);
    }
}

static class Program
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "SYSLIB1054:Use 'LibraryImportAttribute' instead of 'DllImportAttribute' to generate P/Invoke marshalling code at compile time", Justification = "This is a Windows-only project")]
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    static void Main(string[] args)
    {
        // Helper modes run before the mutex is taken, so a watcher or updater never blocks the
        // single-instance check.
        if (args.Length != 0 && args[0] == "--watch-game-login")
        {
            GameLoginTransfer.Watch(args);
            return;
        }
        if (args.Length == 2 && args[0] == "--compat-check")
        {
            // Any failure in the check ends the process with exit code 2.
            try { CompatibilityCheck.Write(args[1]); }
            catch { Environment.ExitCode = 2; }
            return;
        }
        if (args.Length != 0 && args[0] == "--apply-launcher-update")
        {
            // A separate app user model ID keeps the updater's window apart from the launcher in
            // taskbar grouping.
            SetCurrentProcessExplicitAppUserModelID("MuVelneria.Updater");
            ApplicationConfiguration.Initialize();
            Application.Run(new SelfUpdateWindow(args));
            return;
        }
        if (args.Length >= 2 && args[0] == "--after-relocate" &&
            int.TryParse(args[1], out int launcherPid))
        {
            // Wait for the previous launcher process to close, bounded so
            // startup cannot be blocked indefinitely.
            try
            {
                using Process previous = Process.GetProcessById(launcherPid);
                previous.WaitForExit(15_000);
            }
            catch (ArgumentException) { /* already closed */ }
        }

        // The mutex is requested as initially owned; owner is false when another launcher in this
        // session already holds it, and the using keeps it held until Main returns.
        using var mutex = new Mutex(true, @"Local\MU.Velneria.Launcher", out bool owner);
        // The auto-reset event wakes the running window once for each Set.
        using var activation = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"Local\MU.Velneria.Activate");
        if (!owner)
        {
            // A manual second start is forwarded so the running instance
            // brings itself to the front; an automatic startup exits quietly.
            if (!args.Contains("--startup"))
                activation.Set();
            return;
        }
        // A true result ends the process before any window opens.
        if (StartupUpdate.Run())
            return;
        SetCurrentProcessExplicitAppUserModelID("MuVelneria.Launcher");
        ApplicationConfiguration.Initialize();
        try
        {
            // The startup flag and the activation event go to the window; any exception that
            // escapes the message loop is shown in a message box instead of crashing silently.
            Application.Run(new LauncherWindow(args.Contains("--startup"), activation));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MU Velneria: falha ao iniciar");
        }
    }
}
