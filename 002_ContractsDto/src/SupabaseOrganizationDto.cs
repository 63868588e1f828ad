namespace Contracts.Dto;

public class SupabaseOrganizationDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
