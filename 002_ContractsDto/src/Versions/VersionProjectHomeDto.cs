/*
 * Summary for a project's home view. It covers planning and design-brief completion, whether any
 * version exists and whether a next one can begin, and the next version number. It also holds the
 * build path, the development environment state, and the active and latest completed versions with
 * their quotes.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto.Versions;

public class VersionProjectHomeDto
{
    public bool InitialPlanningComplete { get; set; }
    public bool IsDesignBriefComplete { get; set; }
    public bool HasAnyVersion { get; set; }
    public bool CanBeginNextVersion { get; set; }
    public int NextVersionNumber { get; set; }
    public VersionFlowBuildPath BuildPath { get; set; }
    public VersionDto? ActiveVersion { get; set; }
    public string? DevelopmentEnvironmentName { get; set; }
    public bool RequiresDevelopmentEnvironmentSetup { get; set; }
    public bool IsDevelopmentEnvironmentSetupComplete { get; set; }
    public VersionQuoteDto? ActiveVersionQuote { get; set; }
    public VersionDto? LatestCompletedVersion { get; set; }
    public VersionQuoteDto? LatestCompletedVersionQuote { get; set; }
}
