namespace Contracts.Domain.Enums;

public enum ProblemKind
{
    /// <summary>
    /// BuildError is zero and is the default kind.
    /// </summary>
    BuildError, // Compilation/build failures
    RuntimeError, // Runtime errors (e.g., crashes during execution)
    SetupEnvironment, // Project/workspace setup issues (e.g., missing dependencies, invalid config)
    AppCrash, // Process execution issues (e.g., failed task, server-not-running-app etc.)
}
