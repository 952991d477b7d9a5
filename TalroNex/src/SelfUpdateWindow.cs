/*
 * Runs as a separate helper process that replaces the launcher executable in a given folder.
 * Update checks the arguments and the parent process, then checks the signed single-file package
 * through Updater. If the installed file already matches, it stops; otherwise it installs the
 * download, closes the parent, waits for it to exit, applies the file with LauncherTransaction and
 * reopens it. While work runs, the button and the window close only cancel the shared
 * CancellationTokenSource; once working is false they close the form. After the parent has exited,
 * every outcome tries to start the launcher again.
 */
using Velneria;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace TalroNex;

internal sealed class SelfUpdateWindow : Form
{
    private readonly Label status = new()
    {
        Dock = DockStyle.Fill,
        Text = "Validando a atualização…", Padding = new Padding(20)
    };
    private readonly ProgressBar bar = new() { Dock = DockStyle.Bottom, Height = 12 };
    private readonly Button close = new() { Text = "Cancelar", Dock = DockStyle.Bottom, Height = 40 };
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Stays true until Update finishes, so the FormClosing handler turns every close attempt
    /// during the update into a cancellation.
    /// </summary>
    private bool working = true;

    public SelfUpdateWindow(string[] args)
    {
        Text = "MU VELNERIA • Atualização do launcher";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Size = new Size(620, 240);
        MinimumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 9, 29);
        Font = new Font("Segoe UI", 11F);
        status.ForeColor = Color.White;
        Controls.Add(status); Controls.Add(bar); Controls.Add(close);
        close.Click += (_, _) =>
        {
            if (working) cancel.Cancel();
            else Close();
        };
        FormClosing += (_, e) =>
        {
            if (!working) return;
            e.Cancel = true;
            cancel.Cancel();
        };
        // Update starts only after the window is shown, so the progress callbacks' BeginInvoke has
        // a window handle to post to.
        Shown += async (_, _) => await Update(args);
    }

    /// <summary>
    /// Returns true when a process named after the configured game executable runs from inside
    /// root. A process whose module path cannot be read (Win32Exception) counts as running, so an
    /// unreadable match blocks the update rather than letting it through.
    /// </summary>
    private static bool GameRunning(Settings config, string root)
    {
        if (string.IsNullOrWhiteSpace(config.Executable)) return false;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(config.Executable)))
        {
            using (process)
            {
                try { if (string.Equals(process.MainModule?.FileName, Security.SafePath(root, config.Executable), StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Win32Exception) { return true; }
            }
        }
        return false;
    }

    private async Task Update(string[] args)
    {
        var parentClosed = false;
        string? exe = null;
        try
        {
            // Expected arguments: args[1] is the launcher folder, args[2] the parent pid, and an
            // optional args[3] of "--auto" as passed by StartupUpdate.Run. Four arguments without
            // "--auto" are rejected on the next line.
            var auto = args.Length == 4 && args[3] == StartupUpdate.AutoArg;
            if ((args.Length != 3 && !auto) || !int.TryParse(args[2], out var pid)) throw new IOException("Inicialização de atualização inválida.");
            var root = Path.GetFullPath(args[1]);
            exe = Security.SafePath(root, "Mu Velneria Season6.exe");
            using var parent = Process.GetProcessById(pid);
            // The pid must belong to the launcher executable inside root, so the helper never
            // closes or waits on an unrelated process.
            if (!string.Equals(parent.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) throw new IOException("Processo original inesperado.");
            var configPath = Security.SafePath(root, "launcher.json");
            var json = await File.ReadAllTextAsync(configPath);
            var config = JsonSerializer.Deserialize<Settings>(json) ?? throw new IOException("Configuração ausente.");
            if (string.IsNullOrWhiteSpace(config.LauncherManifestUrl)) throw new IOException("Endereço de atualização do launcher ainda não configurado.");
            // The staging folder is named from the first 16 hex characters of the SHA-256 of the
            // root path, so launchers installed in different folders never share staged downloads.
            var stage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MU Velneria", "LauncherUpdates", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root)))[..16]);
            using var updater = new Updater(new Settings { ManifestUrl = config.LauncherManifestUrl, PublicKeyPem = config.PublicKeyPem }, stage)
            {
                GameRunning = () => GameRunning(config, root),
                Progress = p => BeginInvoke(() =>
                {
                    status.Text = (p.State == "checking" ? "Verificando atualização…" : "Baixando launcher…") + "\n" + p.File;
                    // Example: Done 512 of Total 2048 gives 25. A zero Total leaves the bar at 0
                    // instead of dividing by zero.
                    bar.Value = p.Total > 0 ? (int)Math.Clamp(p.Done * 100 / p.Total, 0, 100) : 0;
                })
            };
            await updater.Check(cancel.Token);
            // The launcher package must hold exactly one entry with this name; anything else is
            // rejected before Install runs.
            if (updater.ManagedFiles.Count != 1 || updater.ManagedFiles[0].Path != "Mu Velneria Season6.exe")
                throw new IOException("O pacote deve conter somente Mu Velneria Season6.exe. Gere-o pelo painel administrativo.");
            var file = updater.ManagedFiles[0];
            if (await Security.Matches(exe, file, cancel.Token))
            {
                status.Text = "Seu launcher já está atualizado.";
                // Automatic runs close silently when nothing changed; a manual run keeps the
                // message on screen until the user closes it.
                if (auto) { working = false; Close(); }
                return;
            }
            await updater.Install(cancel.Token);
            cancel.Token.ThrowIfCancellationRequested();
            // Checked again after the download, because the game may have been started while it
            // ran.
            if (GameRunning(config, root)) throw new IOException("Feche o jogo antes de atualizar o launcher.");
            status.Text = "Pacote assinado e validado. Fechando o launcher para aplicar…";
            close.Enabled = false;
            // CloseMainWindow returns false when the window does not accept the close message, so
            // that case also falls back to the named event.
            if (parent.MainWindowHandle == IntPtr.Zero || !parent.CloseMainWindow())
            {
                // A hidden tray instance has no main window. The startup hook
                // creates this event before launching us, letting it close.
                try
                {
                    using var closeEvent = EventWaitHandle.OpenExisting(StartupUpdate.CloseEventName(pid));
                    closeEvent.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { throw new IOException("Não foi possível fechar o launcher. Feche-o e tente novamente."); }
            }
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // If the parent has not exited within 20 seconds, this throws
            // OperationCanceledException while parentClosed is still false, and the installed
            // launcher is left untouched.
            await parent.WaitForExitAsync(deadline.Token);
            // From here the old launcher is gone, so the error path below must start an executable
            // again.
            parentClosed = true;
            // Apply runs on a worker thread so the window keeps painting during the file swap.
            await Task.Run(() => LauncherTransaction.Apply(root, stage, file));
            status.Text = "Launcher atualizado. Reabrindo…";
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = root });
            working = false;
            Close();
        }
        catch (OperationCanceledException)
        {
            status.Text = parentClosed
                ? "Atualização interrompida. Abra o launcher novamente."
                : "Atualização cancelada. O launcher instalado foi preservado.";
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            // Never abandon the normal launcher after its original process has
            // exited. Reopen the current executable so startup/tray settings
            // remain available even if this helper hit an unexpected error.
            if (parentClosed && exe is not null && File.Exists(exe))
            {
                try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! }); }
                catch { }
            }
        }
        finally
        {
            working = false;
            // After a successful Close() the form may already be disposed, so its controls are not
            // touched then.
            if (!IsDisposed)
            {
                close.Enabled = true;
                close.Text = "Fechar";
            }
        }
    }
}
