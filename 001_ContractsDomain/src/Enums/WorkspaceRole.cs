/*
 * Workspace roles; Owner is zero, so an unset role reads as Owner.
 */
namespace Contracts.Domain.Enums;

public enum WorkspaceRole
{
	Owner,
	Member
}
