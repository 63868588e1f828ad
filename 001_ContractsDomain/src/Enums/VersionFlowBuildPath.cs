/*
 * Build path for a version; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum VersionFlowBuildPath
{
    None,
    BuildItYourself,
    BuildItForMe
}
