/*
 * Encrypts a session JSON string with DPAPI for the current Windows user and writes it through a
 * temp file and rename. Load decrypts it again, and on any read or decrypt failure it deletes the
 * file and returns null.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalroNex;

internal static class RememberedSession
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MuVelneria.Launcher.Session.v1");

    public static void Save(string path, string json)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path + ".tmp", encrypted);
        File.Move(path + ".tmp", path, true);
    }

    public static string? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(path);
            // Files over 128,000 bytes count as damaged, so they fall into the catch and are
            // removed like any file that fails to decrypt.
            if (encrypted.Length > 128_000) throw new IOException();
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { Clear(path); return null; }
    }

    public static void Clear(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
