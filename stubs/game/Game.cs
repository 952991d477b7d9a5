/*
 * Stand-in for the game client (main.exe), which these machines lack. It appends to
 * game-record.txt in its working folder the arguments it was started with and the AutoLogin
 * values of the Settings.ini there, stays running for VELNERIA_GAME_SECONDS seconds (5 when
 * unset) and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class Game
{
    static void Main(string[] args)
    {
        string section = "", user = "(ausente)", password = "(ausente)";
        foreach (var raw in File.Exists("Settings.ini") ? File.ReadAllLines("Settings.ini") : new string[0])
        {
            var line = raw.Trim();
            var equals = line.IndexOf('=');
            if (line.StartsWith("[")) section = line.Trim('[', ']').Trim();
            else if (equals > 0 && section.Equals("AutoLogin", StringComparison.OrdinalIgnoreCase))
            {
                var key = line.Substring(0, equals).Trim();
                if (key.Equals("User", StringComparison.OrdinalIgnoreCase)) user = line.Substring(equals + 1).Trim();
                if (key.Equals("Password", StringComparison.OrdinalIgnoreCase)) password = line.Substring(equals + 1).Trim();
            }
        }
        var record = $"{DateTime.Now:s} pid={Process.GetCurrentProcess().Id} args=[{string.Join(" ", args)}] AutoLogin.User={user} AutoLogin.Password={password}";
        File.AppendAllText("game-record.txt", record + Environment.NewLine);
        Console.WriteLine(record);
        Thread.Sleep(TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("VELNERIA_GAME_SECONDS"), out var seconds) ? seconds : 5));
    }
}
