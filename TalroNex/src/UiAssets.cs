/*
 * Extracts embedded resources whose names start with "ui/" (after backslashes become slashes) into
 * a folder under userDirectory named after the module version id, so each build gets its own
 * folder. It returns that folder and throws if no index.html resulted.
 */
using Velneria;

namespace TalroNex;

internal static class UiAssets
{
    public static string Prepare(string userDirectory)
    {
        var assembly = typeof(UiAssets).Assembly;
        var output = Path.Combine(userDirectory, "Interface", assembly.ManifestModule.ModuleVersionId.ToString("N"));
        Directory.CreateDirectory(output);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            var logical = name.Replace('\\', '/');
            if (!logical.StartsWith("ui/", StringComparison.Ordinal)) continue;
            // The "ui/" prefix is stripped, so "ui/index.html" lands at output/index.html.
            var destination = Security.SafePath(output, logical[3..]);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var source = assembly.GetManifestResourceStream(name) ?? throw new IOException("Interface indisponível.");
            // Stage then rename over any existing file, so the destination is
            // never left partially copied.
            var stage = destination + ".tmp";
            using (var target = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None)) source.CopyTo(target);
            File.Move(stage, destination, true);
        }
        if (!File.Exists(Path.Combine(output, "index.html"))) throw new IOException("A interface do launcher não foi incluída no pacote.");
        return output;
    }
}
