/*
 * Interview checklist item kinds: About, GetWork, DoWork, GetPaid and Review.
 */
namespace Contracts.Domain.Enums;

public enum OrganizationContextInterviewChecklistItemType
{
    About,
    GetWork,
    DoWork,
    GetPaid,
    Review
}
