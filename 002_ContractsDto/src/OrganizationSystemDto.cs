namespace Contracts.Dto;

/// <summary>
/// An external system the organization relies on.
/// </summary>
public class OrganizationSystemDto
{
}
