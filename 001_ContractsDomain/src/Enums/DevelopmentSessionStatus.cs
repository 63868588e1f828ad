namespace Contracts.Domain.Enums;

/// <summary>
/// Members are listed in the order a session advances; InProgress is zero and is the default for a
/// new session.
/// </summary>
public enum DevelopmentSessionStatus
{
    InProgress, // git on feature branch, not merged
    MergedToDevelop, // sandbox view shows changes from development branch
    DeployedToTest, // sandbox view shows changes from production branch
    DeployedToProduction // sandbox view shows changes from production branch
}
