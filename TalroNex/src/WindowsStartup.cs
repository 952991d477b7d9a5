/*
 * Keeps the current user's Run registry value and a JSON preference file in the given directory in
 * step. Apply writes both and restores the earlier registry value if saving fails. Enabled reads
 * the preference, and Registered checks that the registry holds exactly the current Command.
 */
using Microsoft.Win32;
using System.Text.Json;
using System;

namespace TalroNex;

internal sealed class WindowsStartup
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Entry = "MU Velneria";
    private readonly string preference;

    public WindowsStartup(string directory) => preference = Path.Combine(directory, "windows-startup.json");

    public bool Enabled
    {
        get
        {
            // A missing or unreadable preference file counts as enabled.
            try { return JsonSerializer.Deserialize<bool>(File.ReadAllText(preference)); }
            catch { return true; }
        }
    }

    /// <summary>
    /// Quoting keeps a path with spaces as one argument; --startup marks launches made by Windows
    /// at sign-in.
    /// </summary>
    public string Command => "\"" + Application.ExecutablePath + "\" --startup";

    public void Apply(bool enabled)
    {
        // Keep the previous Run value so it can be restored if saving the
        // preference fails.
        using var key = Registry.CurrentUser.CreateSubKey(RunPath)!;
        var previous = key.GetValue(Entry);
        try
        {
            if (enabled) key.SetValue(Entry, Command, RegistryValueKind.String);
            else key.DeleteValue(Entry, false);
            File.WriteAllText(preference + ".tmp", JsonSerializer.Serialize(enabled));
            File.Move(preference + ".tmp", preference, true);
        }
        catch
        {
            // Only a previous string value is written back; otherwise the entry is removed. The
            // original exception is then rethrown.
            if (previous is string old) key.SetValue(Entry, old, RegistryValueKind.String);
            else key.DeleteValue(Entry, false);
            throw;
        }
    }

    public bool Registered
    {
        get
        {
            try { using var key = Registry.CurrentUser.OpenSubKey(RunPath); return string.Equals(key?.GetValue(Entry) as string, Command, StringComparison.Ordinal); }
            catch { return false; }
        }
    }
}
