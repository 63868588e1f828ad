/*
 * Holds one compile-time integer constant, which is copied into callers when they compile.
 */
namespace Contracts.Domain;

public static class RideConstants
{
	public const int LatestMigrationVersion = 28;
}
