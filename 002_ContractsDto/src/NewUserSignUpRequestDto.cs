namespace Contracts.Dto;

/// <summary>
/// Forwarded as is to the cloud, which creates the user.
/// </summary>
public class NewUserSignUpRequestDto
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class CreateUserResponseDto
{
    public UserDto? User { get; set; }
    public string GiteaPassword { get; set; } = string.Empty;
}
