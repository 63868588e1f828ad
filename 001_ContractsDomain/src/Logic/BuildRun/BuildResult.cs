/*
 * BuildResult and LogEntry share the empty CliOutputEntry base; a build result carries a success
 * flag and an error list.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.BuildRun;

public class BuildResult : CliOutputEntry
{
    public bool Succeeded { get; set; }
    public List<BuildError> Errors { get; set; } = new();
}

public abstract class CliOutputEntry
{
    protected CliOutputEntry()
    {
    }
}
