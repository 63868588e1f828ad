/*
 * A stored user holding an email, a name and two external account identifiers, each defaulting to
 * an empty string.
 */
namespace Contracts.Domain.Database;

public class User : BaseEntity
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string MicrosoftId { get; set; } = string.Empty;
    public string GiteaUsername { get; set; } = string.Empty;
}
