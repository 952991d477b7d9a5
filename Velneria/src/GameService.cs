/*
 * Starts the configured game executable, resolving it and the working directory against the
 * launcher root and passing arguments one by one through ArgumentList. If Windows reports that the
 * program needs elevation, it retries through the shell with the runas verb. A declined elevation
 * prompt becomes a readable error.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Velneria;

public static class GameService
{
    public static Process Start(Settings config, string root, Func<ProcessStartInfo, Process>? startProcess = null)
    {
        if (string.IsNullOrWhiteSpace(config.Executable)) throw new InvalidOperationException("Configure o executável do jogo.");
        var executable = Security.SafePath(root, config.Executable);
        if (!File.Exists(executable)) throw new FileNotFoundException("Executável não encontrado.");
        // An empty WorkingDirectory falls back to the root itself.
        var directory = string.IsNullOrEmpty(config.WorkingDirectory) ? Path.GetFullPath(root) : Security.SafePath(root, config.WorkingDirectory);
        var start = new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = false };
        foreach (var argument in config.Arguments) start.ArgumentList.Add(argument);
        // Callers may substitute process creation through this delegate; by default it is
        // Process.Start.
        startProcess ??= Process.Start;
        try
        {
            return startProcess(start) ?? throw new IOException("Não foi possível iniciar o jogo.");
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 740)
        {
            // The runas verb only works through the shell, so shell execution is switched on for
            // the retry.
            start.UseShellExecute = true;
            start.Verb = "runas";
            try { return startProcess(start) ?? throw new IOException("Não foi possível iniciar o jogo com permissão de administrador."); }
            catch (System.ComponentModel.Win32Exception retry) when (retry.NativeErrorCode == 1223)
            {
                throw new IOException("A abertura do jogo foi cancelada na solicitação de administrador do Windows.");
            }
        }
    }
}
