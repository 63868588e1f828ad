/*
 * Two string constants named as bucket keys for assignees.
 */
namespace Contracts.Domain.Database;

public static class ResponsibilityAssigneeBuckets
{
    public const string ZensaVexCorporate = "zensavex_corporate";
    public const string ZensaVexAi = "zensavex_ai";
}
