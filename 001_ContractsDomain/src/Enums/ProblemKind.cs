namespace Contracts.Domain.Enums;

public enum ProblemKind
{
    /// <summary>
    /// Build is zero and is the default kind.
    /// </summary>
    Build, // Compilation/build failures
    Runtime, // Runtime errors (e.g., crashes during execution)
    Setup, // Project/workspace setup issues (e.g., missing dependencies, invalid config)
    Process, // Process execution issues (e.g., failed task, server-not-running-app etc.)
}
