/*
 * Artifact lifecycle states, with explicit values from 0 to 6.
 */
namespace Contracts.Domain.Enums;

public enum ArtifactStatus
{
	Pending = 0,
	InProgress = 1,
	AwaitingApproval = 2,
	Approved = 3,
	Rejected = 4,
	Completed = 5,
	Failed = 6
}
