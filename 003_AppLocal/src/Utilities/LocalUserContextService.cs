using Contracts.Domain.Enums;

namespace App.Local.Utilities;

/// <summary>
/// The signed-in user of this one-user desktop backend (one shared instance). The invoker fills it
/// for each call from the claims of the cloud's bearer token, which the cloud calls forward.
/// </summary>
public class LocalUserContextService
{
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public LanguagePreference? LanguagePreference { get; set; }
    public string? AccessToken { get; set; }
}
