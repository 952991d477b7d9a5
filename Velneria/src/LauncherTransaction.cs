/*
 * Replaces the launcher executable with a staged copy under a backup-and-journal scheme. Apply
 * verifies the staged file and copies the current executable into .launcher-update/previous. It
 * then writes a journal holding that backup's SHA-256 and installs through a temporary copy and a
 * move, checking hashes at each step. Recover runs before each install and after any failure. It
 * restores the backup while a journal remains and deletes the journal only after the restore
 * succeeds.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Velneria;

public static class LauncherTransaction
{
    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static void Recover(string root)
    {
        var markerPath = Path.Combine(Security.SafePath(root, ".launcher-update"), "journal.json");
        if (!File.Exists(markerPath)) return;
        var marker = JsonSerializer.Deserialize<Journal>(File.ReadAllText(markerPath)) ?? throw new IOException("Registro de recuperação inválido.");
        var backup = Security.SafePath(root, ".launcher-update/previous/Mu Velneria Season6.exe");
        // A missing or altered backup aborts rather than overwrite the executable with bytes that
        // do not match the journal.
        if (!File.Exists(backup) || Hash(backup) != marker.BackupSha256) throw new IOException("Backup do launcher inválido. Restaure a cópia anterior manualmente.");
        var target = Security.SafePath(root, "Mu Velneria Season6.exe");
        // Copying beside the target and then moving over it leaves the current executable
        // untouched until the full copy exists.
        File.Copy(backup, target + ".restore", true);
        File.Move(target + ".restore", target, true);
        File.Delete(markerPath);
    }

    public static void Apply(string root, string stage, ClientFile file)
    {
        if (file.Path != "Mu Velneria Season6.exe") throw new IOException("Pacote de launcher inválido.");
        var next = Security.SafePath(stage, file.Path);
        if (!Security.Matches(next, file).GetAwaiter().GetResult()) throw new IOException("O launcher baixado foi alterado.");
        // Any earlier interrupted install is finished first, so the backup taken next comes from a
        // restored executable.
        Recover(root);
        var target = Security.SafePath(root, file.Path);
        if (!File.Exists(target)) throw new IOException("Launcher original ausente.");
        var backup = Security.SafePath(root, ".launcher-update/previous/Mu Velneria Season6.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.Copy(target, backup, true);
        var markerPath = Security.SafePath(root, ".launcher-update/journal.json");
        // Writing through a .tmp file and a move keeps Recover from reading a half-written
        // journal.
        File.WriteAllText(markerPath + ".tmp", JsonSerializer.Serialize(new Journal(Hash(backup))));
        File.Move(markerPath + ".tmp", markerPath, true);
        try
        {
            File.Copy(next, target + ".next", true);
            if (!Security.Matches(target + ".next", file).GetAwaiter().GetResult()) throw new IOException("A cópia da atualização falhou.");
            File.Move(target + ".next", target, true);
            if (!Security.Matches(target, file).GetAwaiter().GetResult()) throw new IOException("A validação do launcher instalado falhou.");
            File.Delete(markerPath);
        }
        catch
        {
            Recover(root);
            throw;
        }
    }

    public sealed record Journal(string BackupSha256);
}
