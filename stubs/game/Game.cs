/*
 * Stand-in for the game client (main.exe), which these machines lack. It appends to
 * game-record.txt in its working folder the arguments it was started with and the AutoLogin
 * values of the Settings.ini there; then, as the game does on its first run, it adds to
 * Settings.ini and QeffectsGL.ini each section or key of its defaults (the two files beside this
 * one, embedded) that they lack, keeping what is there. It stays running for
 * VELNERIA_GAME_SECONDS seconds (5 when unset) and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        foreach (var name in new[] { "Settings.ini", "QeffectsGL.ini" })
        {
            var lines = File.Exists(name) ? File.ReadAllLines(name).ToList() : new List<string>();
            using var defaults = new StreamReader(typeof(Game).Assembly.GetManifestResourceStream(name));
            int start = -1, count = lines.Count;
            string line;
            while ((line = defaults.ReadLine()?.Trim()) is not null)
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    start = lines.FindIndex(x => x.Trim().Equals(line, StringComparison.OrdinalIgnoreCase));
                    if (start < 0) { lines.Add(line); start = lines.Count - 1; }
                }
                else if (equals > 0 && start >= 0)
                {
                    var end = start + 1;
                    while (end < lines.Count && !lines[end].TrimStart().StartsWith("[")) end++;
                    var key = line.Substring(0, equals).Trim();
                    if (!lines.Skip(start + 1).Take(end - start - 1).Any(x => x.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))) lines.Insert(end, line);
                }
            }
            if (lines.Count != count) File.WriteAllLines(name, lines);
        }
        Thread.Sleep(TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("VELNERIA_GAME_SECONDS"), out var seconds) ? seconds : 5));
    }
}
