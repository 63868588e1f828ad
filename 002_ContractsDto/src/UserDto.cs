/*
 * UserDto copies five fields from the database User through its second constructor. Its
 * parameterless constructor leaves empty-string defaults, so it can be built empty and filled
 * property by property. UserInfoDto is a lighter shape whose Gitea username may be null.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class UserDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string MicrosoftId { get; set; } = string.Empty;
    public string GiteaUsername { get; set; } = string.Empty;

    public UserDto()
    {
    }

    /// <summary>
    /// Copies Id, Email, Name, MicrosoftId and GiteaUsername from the entity; passing a null user
    /// throws NullReferenceException.
    /// </summary>
    public UserDto(User user)
    {
        Email = user.Email;
        Name = user.Name;
        Id = user.Id;
        MicrosoftId = user.MicrosoftId;
        GiteaUsername = user.GiteaUsername;
    }
}

public class UserInfoDto
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public string? GiteaUserName { get; set; }
}
