/*
 * Work unit states; None is zero and comes before New.
 */
namespace Contracts.Domain.Enums;

public enum ZensaVexWorkUnitState
{
    None,
    New,
    Approved,
    Cancelled,
    WorkUnderway,
    CustomerReview,
    FixInProgress,
    Completed
}
