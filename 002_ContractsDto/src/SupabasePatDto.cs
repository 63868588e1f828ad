namespace Contracts.Dto;

public class SupabasePatDto
{
    public string Pat { get; set; } = string.Empty;
}

public class SaveSupabaseTokenConfigRequestDto
{
    public string Token { get; set; } = string.Empty;
}

public class CreateSupabaseOrganizationRequestDto
{
    public string Name { get; set; } = string.Empty;
}

public class CreateSupabaseOrganizationResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
