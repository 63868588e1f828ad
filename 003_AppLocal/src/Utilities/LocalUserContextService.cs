using Contracts.Domain.Enums;

namespace App.Local.Utilities;

/// <summary>
/// The signed-in user of this one-user desktop backend (one shared instance). The invoker fills it
/// for each call from the claims of the cloud's bearer token, which the cloud calls forward. The values
/// belong to the call's async flow, so concurrent calls (and the work they start) each keep their own.
/// </summary>
public class LocalUserContextService
{
    private readonly AsyncLocal<Guid?> _userId = new();
    private readonly AsyncLocal<string?> _userName = new(), _userEmail = new(), _accessToken = new();
    private readonly AsyncLocal<LanguagePreference?> _languagePreference = new();

    public Guid? UserId { get => _userId.Value; set => _userId.Value = value; }
    public string UserName { get => _userName.Value ?? ""; set => _userName.Value = value; }
    public string UserEmail { get => _userEmail.Value ?? ""; set => _userEmail.Value = value; }
    public LanguagePreference? LanguagePreference { get => _languagePreference.Value; set => _languagePreference.Value = value; }
    public string? AccessToken { get => _accessToken.Value; set => _accessToken.Value = value; }
}
