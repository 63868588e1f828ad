namespace Contracts.Domain.Enums;

public enum OrganizationContextSectionType
{
    /// <summary>
    /// Shares its first four names with the checklist item type, but the two enums are separate
    /// types.
    /// </summary>
    About,
    GetWork,
    DoWork,
    GetPaid,
    PeopleAndRoles,
    BusinessConcepts,
    Systems
}
