/*
 * Writes, adds or deletes config keys in a project's appsettings JSON files or its .env files.
 * Edit picks the target from the value's type and name and runs the matching JSON or line
 * callback. ApplyProjectAndTaskConfigOverlay builds the final value list from project values and
 * task diffs. Removals are deleted from the files at once, and every remaining value is written
 * afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;

namespace App.Local.Engines;

/// <summary>
/// Writes config values into the project's files. Back-end values are keys of every
/// Services/**/appsettings*.json (":" separates nested keys); the others are lines NAME=value of
/// react-app/.env (names starting with VITE_) or of the root .env. Secrets are written without their value.
/// </summary>
public class ConfigEngine
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Writes the project's values, then the task's diffs over them (added/updated values written,
    /// removed ones deleted). A locked file surfaces as IOException.
    /// </summary>
    public void ApplyProjectAndTaskConfigOverlay(string projectRoot, List<ConfigValueDto> projectValues, List<ConfigDiffDto>? taskDiffs)
    {
        var values = (projectValues ?? []).Select(ToMeta).ToList();
        foreach (var diff in taskDiffs ?? [])
        {
            var meta = ToMeta(diff.Value);
            // Any project value with the same type and name (name compared ignoring case) is
            // dropped before the diff is applied. For example, a project value Api:Key=1 followed
            // by an Update diff Api:Key=2 leaves only 2 to write.
            values.RemoveAll(v => v.Type == meta.Type && string.Equals(v.Name, meta.Name, StringComparison.OrdinalIgnoreCase));
            if (diff.Operation is ConfigDiffOperation.Add or ConfigDiffOperation.Update)
            {
                values.Add(meta);
            }
            else
            {
                // Removed keys are deleted from the files right away, inside the diff loop, before
                // any value is written.
                DeleteConfigKeyFromFiles(projectRoot, meta);
            }
        }

        foreach (var value in values)
        {
            // For secrets, null is passed. JSON files then get a null value and .env files get
            // "NAME=" with nothing after it.
            SetConfigValueInFiles(projectRoot, value, value.IsSecret ? null : value.Value);
        }
    }

    /// <summary>
    /// This overwrites an existing key. In .env files only the first line with that key is
    /// replaced; a missing key is appended.
    /// </summary>
    public void SetConfigValueInFiles(string projectRoot, ConfigValue meta, string? value)
        => Edit(projectRoot, meta, (json, key) => json[key] = value, lines => Upsert(lines, meta.Name, value ?? string.Empty, overwrite: true));

    /// <summary>Adds the key (empty) where it is missing; an existing value stays.</summary>
    public void UpsertConfigKeyInFiles(string projectRoot, ConfigValue meta)
        => Edit(projectRoot, meta, (json, key) => { if (!json.ContainsKey(key)) json[key] = null; },
            lines => Upsert(lines, meta.Name, string.Empty, overwrite: false));

    public void DeleteConfigKeyFromFiles(string projectRoot, ConfigValue meta)
        => Edit(projectRoot, meta, (json, key) => json.Remove(key),
            lines => lines.RemoveAll(l => KeyOf(l) == meta.Name));

    private static void Edit(string projectRoot, ConfigValue meta, Action<JsonObject, string> editJson, Action<List<string>> editEnv)
    {
        // AppSetting and BackEnd values go into every appsettings*.json under Services. All other
        // types go into an .env file. No Services folder means nothing is written.
        if (meta.Type is ConfigType.AppSetting or ConfigType.BackEnd)
        {
            var services = Path.Combine(projectRoot, "Services");
            if (!Directory.Exists(services)) return;
            var files = Directory.EnumerateFiles(services, "appsettings*.json", SearchOption.AllDirectories)
                .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(s => s is "bin" or "obj" or "node_modules"));
            foreach (var file in files)
            {
                // Comments and trailing commas are accepted on read. A file whose root is not an
                // object is treated as an empty object.
                var root = JsonNode.Parse(File.ReadAllText(file), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject ?? new JsonObject();
                var parts = meta.Name.Split(':');
                var parent = root;
                // Every part but the last is a nested object, created when missing or not an
                // object. For example, Logging:LogLevel:Default edits key Default inside
                // Logging.LogLevel.
                foreach (var part in parts[..^1])
                {
                    parent = parent[part] as JsonObject ?? (JsonObject)(parent[part] = new JsonObject());
                }
                editJson(parent, parts[^1]);
                // Each matching file is rewritten as indented JSON even if the callback changed
                // nothing.
                File.WriteAllText(file, root.ToJsonString(Indented));
            }
            return;
        }

        // Names starting with VITE_ (any case) go to react-app/.env; all others go to the root
        // .env.
        var envFile = meta.Name.StartsWith("VITE_", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(projectRoot, "react-app", ".env")
            : Path.Combine(projectRoot, ".env");
        // A missing .env starts empty and is created, along with its folder, when the lines are
        // written.
        var lines = File.Exists(envFile) ? File.ReadAllLines(envFile).ToList() : [];
        editEnv(lines);
        Directory.CreateDirectory(Path.GetDirectoryName(envFile)!);
        File.WriteAllLines(envFile, lines);
    }

    private static void Upsert(List<string> lines, string name, string value, bool overwrite)
    {
        var index = lines.FindIndex(l => KeyOf(l) == name);
        if (index < 0) lines.Add($"{name}={value}");
        else if (overwrite) lines[index] = $"{name}={value}";
    }

    private static string? KeyOf(string line)
    {
        var eq = line.IndexOf('=');
        // A line has no key when it has no '=', starts with '=', or is a # comment. Otherwise the
        // key is the trimmed text before the first '='; for example "  API_URL = x" gives
        // "API_URL".
        return eq <= 0 || line.TrimStart().StartsWith('#') ? null : line[..eq].Trim();
    }

    private static ConfigValue ToMeta(ConfigValueDto v) => new(v.Name, v.Type, v.Value, v.IsSecret, v.SecretId, v.Description);
}
