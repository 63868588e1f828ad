namespace App.Local.Engines;

/// <summary>Deletes a local clone; git writes its object files read-only, so those flags are cleared first.</summary>
public static class RepositoryCleanupEngine
{
    public static void DeleteRepository(string path)
    {
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }
        Directory.Delete(path, true);
    }
}
