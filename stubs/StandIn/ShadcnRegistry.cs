// Stands in for the shadcn components registry (the CLI's @shadcn registry, whose base URL the CLI reads
// from REGISTRY_URL): serves the items in the ShadcnRegistry folder beside this file.
//   GET /shadcn/r/styles/{style}/registry.json   the registry index: every item without its files (the CLI
//                                                 filters and pages a search itself)
//   GET /shadcn/r/styles/{style}/{name}.json      one item, from ShadcnRegistry/{name}.json
//   GET /shadcn/r/colors/{name}.json              a base color, from ShadcnRegistry/colors/{name}.json
using System.Text.Json.Nodes;

namespace StandIn;

public static class ShadcnRegistry
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "ShadcnRegistry");

    public static void MapShadcnRegistry(this WebApplication app)
    {
        app.MapGet("/shadcn/r/styles/{style}/{name}.json", (string style, string name) =>
        {
            if (name == "registry")
            {
                var items = new JsonArray();
                foreach (var file in Directory.GetFiles(Folder, "*.json").Order())
                {
                    var item = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                    item.Remove("files");
                    items.Add(item);
                }

                return Results.Text(new JsonObject { ["name"] = "shadcn", ["homepage"] = "http://127.0.0.1:5180/shadcn", ["items"] = items }.ToJsonString(), "application/json");
            }

            return ServeFile(Path.Combine(Folder, Path.GetFileName(name) + ".json"));
        });
        app.MapGet("/shadcn/r/colors/{name}.json", (string name) => ServeFile(Path.Combine(Folder, "colors", Path.GetFileName(name) + ".json")));
    }

    private static IResult ServeFile(string path) =>
        File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/json") : Results.NotFound();
}
