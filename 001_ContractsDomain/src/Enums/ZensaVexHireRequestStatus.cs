/*
 * Hire request states, from New, the zero default, to Completed.
 */
namespace Contracts.Domain.Enums;

public enum ZensaVexHireRequestStatus
{
    New,
    Quoted,
    CustomerApproved,
    Declined,
    WorkInProgress,
    Completed
}
