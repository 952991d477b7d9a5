/*
 * What .NET 6+ generates as ApplicationConfiguration and net48 lacks, and the members of newer
 * frameworks that the launcher uses: visual styles with GDI+ text rendering off, a 64-bit tick
 * count, and the FolderBrowserDialog properties of .NET Core 3+.
 */
using System.Diagnostics;

namespace TalroNex;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class FrameworkExtensions
{
    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock, like Environment.TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The net48 dialog opens at SelectedPath.</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        /// <summary>The net48 dialog always shows Description above the tree and has no title of its own.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
