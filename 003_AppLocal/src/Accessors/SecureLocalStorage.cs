/*
 * Keeps string values per user key and per value key in one JSON file of nested dictionaries. Each
 * read or write reloads the whole file inside one process-wide lock, so concurrent calls in this
 * process do not lose each other's changes. The Supabase and git password helpers are thin
 * wrappers over SetStringValue and GetStringValue. Saving writes a temporary file first, restricts
 * it to the owner on non-Windows systems, then moves it over the real file.
 */
using System.Text.Json;
using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// The local store of the user's secrets (Supabase token, git password, Azure refresh tokens), kept
/// per user key in one file under the local data folder setting, readable by the current OS user only.
/// </summary>
public static class SecureLocalStorage
{
    private const string SupabasePatKey = "SupabasePat";
    private const string GiteaPasswordKey = "GiteaPassword";
    /// <summary>
    /// This lock guards every load-modify-save cycle. Without it, two writers could each load the
    /// old file and the last save would drop the other's value.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// The path is read from the current configuration on every call. A change to LocalDataPath
    /// therefore points later calls at a different file.
    /// </summary>
    private static string StorePath => Path.Combine(LocalAppConfiguration.Current.LocalDataPath, "secure-storage.json");

    public static void SaveToken(string userKey, SupabasePatDto dto) => SetStringValue(userKey, SupabasePatKey, dto.Pat);

    public static SupabasePatDto? GetSupabaseToken(string userKey)
    {
        var pat = GetStringValue(userKey, SupabasePatKey);
        // A missing user or key gives null rather than an empty token.
        return pat is null ? null : new SupabasePatDto { Pat = pat };
    }

    public static void SaveGiteaPassword(string userKey, string password) => SetStringValue(userKey, GiteaPasswordKey, password);

    public static string? GetGiteaPassword(string userKey) => GetStringValue(userKey, GiteaPasswordKey);

    public static void SetStringValue(string userKey, string key, string value)
    {
        lock (Sync)
        {
            var store = Load();
            if (!store.TryGetValue(userKey, out var values))
            {
                // A user key seen for the first time gets its own inner dictionary before the
                // value is stored.
                store[userKey] = values = new Dictionary<string, string>();
            }
            values[key] = value;
            Save(store);
        }
    }

    public static string? GetStringValue(string userKey, string key)
    {
        lock (Sync)
        {
            return Load().TryGetValue(userKey, out var values) && values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>Forgets every value kept for one environment of a project.</summary>
    public static void RemoveProjectEnvironmentSecret(string userKey, Guid projectId, string environmentName)
    {
        lock (Sync)
        {
            var store = Load();
            // Keys are matched by prefix, ignoring case, under the form
            // ProjectEnvironmentSecret:{projectId}:{environmentName}. The file is rewritten only
            // when at least one key matched.
            if (store.TryGetValue(userKey, out var values)
                && values.Keys.Where(k => k.StartsWith($"ProjectEnvironmentSecret:{projectId}:{environmentName}", StringComparison.OrdinalIgnoreCase)).ToList() is { Count: > 0 } keys)
            {
                keys.ForEach(k => values.Remove(k));
                Save(store);
            }
        }
    }

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var path = StorePath;
        // A missing file, or one whose JSON is null, reads as an empty store.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    private static void Save(Dictionary<string, Dictionary<string, string>> store)
    {
        var path = StorePath;
        // The data folder is created on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(store));
        if (!OperatingSystem.IsWindows())
        {
            // The owner-only read/write mode is set on the temporary file before the move, so the
            // final file carries that mode. On Windows no permission change is made.
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        // The real file is replaced only after its full content has been written to the temporary
        // file.
        File.Move(temp, path, true);
    }
}
