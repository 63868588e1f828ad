using System.Diagnostics;

namespace App.Local.Utilities;

/// <summary>
/// Helpers for child processes the app starts (node, npm, dotnet, electron).
/// </summary>
public static class ProcessUtilities
{
    /// <summary>
    /// Ties the process tree to the returned handle: disposing the handle kills whatever of the tree
    /// is still running, as a kill-on-close job does. Null when the process is gone already.
    /// </summary>
    public static IDisposable? AttachJobIfSupported(Process process)
    {
        try
        {
            return process.HasExited ? null : new ProcessTreeJob(process);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Kills the process and all of its children; a process that has already exited is left alone.
    /// </summary>
    public static void KillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Exited between the check and the kill, or not ours to kill.
        }
    }

    private sealed class ProcessTreeJob(Process process) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                KillProcessTree(process);
        }
    }
}
