/*
 * Runs the Node.js script analyze.js through Jering's StaticNodeJSService, passing the source path
 * and repository root, and deserializes the JSON string it returns into a call graph. In that
 * graph, files contain functions and functions contain calls. Each call has a callee, an optional
 * import source, and a line and character location. The lowercase property names are what
 * System.Text.Json's default case-sensitive matching binds to.
 */
using System.Text.Json;
using Jering.Javascript.NodeJS;

#nullable enable

namespace App.Local.Engines;

public static class TypeScriptAnalysisInvoker
{
    public static async Task<FrontendCallGraph> RunFrontendAnalysisAsync(string srcPath, string repoRoot)
    {
        var result = await StaticNodeJSService.InvokeFromFileAsync<string>(
            "../../Javascript/analyze.js",
            args: new object[] { srcPath, repoRoot });

        return JsonSerializer.Deserialize<FrontendCallGraph>(result!)!;
    }
}

public class FrontendCallGraph
{
    public List<FrontendFile> files { get; set; } = null!;
}

public class FrontendFile
{
    public string file { get; set; } = null!;
    public string description { get; set; } = null!;
    public List<FrontendFunction> functions { get; set; } = null!;
}

public class FrontendFunction
{
    public string name { get; set; } = null!;
    public string description { get; set; } = null!;
    public List<FrontendCall> calls { get; set; } = null!;
}

public class FrontendCall
{
    public string callee { get; set; } = null!;
    public string? importSource { get; set; }
    public Location location { get; set; } = null!;
}

public class Location
{
    public int line { get; set; }
    public int character { get; set; }
}
