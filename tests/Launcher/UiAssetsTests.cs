/*
 * Checks that UiAssets.Prepare extracts index.html and launcher.js into an Interface folder under
 * the root, and returns the same path when called again.
 */
using TalroNex;

namespace Velneria.Tests.Launcher;

public class UiAssetsTests
{
    [Fact]
    public void PrepareExtractsTheEmbeddedPage()
    {
        using var folder = new TempFolder();
        var output = UiAssets.Prepare(folder.Path);
        Assert.StartsWith(folder["Interface"], output);
        Assert.Contains("launcher.js", File.ReadAllText(Path.Combine(output, "index.html")));
        Assert.Contains("post('init')", File.ReadAllText(Path.Combine(output, "launcher.js")));
        Assert.Equal(output, UiAssets.Prepare(folder.Path));
    }
}
