using System.Net;
using System.Web;
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using StandIn;

namespace App.Local.Tests;

/// <summary>The account jobs of LocalUserManager: sign-up, Azure sign-in and access, Supabase token and organizations.</summary>
[Collection("App")]
public class AccountsTests(AppFixture fixture)
{
    /// <summary>
    /// The manager name passed to CallAsync, and also the name the cloud records in its invocation
    /// log, which Logged looks for.
    /// </summary>
    private const string Manager = "LocalUserManager";
    /// <summary>
    /// Builds expected messages from their keys, so assertions do not hard-code the localized text.
    /// </summary>
    private static readonly Localizer English = new(LanguagePreference.English);

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each call yields an address like u
    /// followed by 32 hex digits at example.com that no other test uses.
    /// </summary>
    private static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    private Guid UserIdOf(string email)
    {
        // Single throws if no user or more than one user has this exact email, and that fails the
        // test.
        lock (fixture.Cloud.Lock) return fixture.Cloud.Users.Values.Single(u => u.Email == email).Id;
    }

    /// <summary>Opens the sign-in URL at the stand-in as a browser would and returns the redirect it answers.</summary>
    internal static async Task<string> FollowSignInAsync(string authUrl)
    {
        // With redirects off, the 302 stays visible and its Location header, which holds the app's
        // callback with code and state, is returned instead of followed.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await browser.GetAsync(authUrl);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!.ToString();
    }

    /// <summary>
    /// Connects Azure through the common authorize URL and returns the callback as well, so a test
    /// can replay it. A null requiredSubscriptionId asks for no particular subscription.
    /// </summary>
    private async Task<(string Callback, AuthenticateAzureResponseDto Result)> ConnectAzureAsync(string token, string? requiredSubscriptionId = null)
    {
        var url = (await fixture.CallAsync<GetAzureAuthUrlResponseDto>(Manager, "GetAzureAuthUrlAsync", null, token)).Url;
        var callback = await FollowSignInAsync(url);
        var result = await fixture.CallAsync<AuthenticateAzureResponseDto>(Manager, "ExchangeAzureOAuthCallbackAsync",
            new AzureOAuthCallbackRequestDto { CallbackUrl = callback, RequiredSubscriptionId = requiredSubscriptionId }, token);
        return (callback, result);
    }

    [Fact]
    public async Task NewUserSignUp_CreatesTheCloudUserKeepsItsGitPasswordAndIsLogged()
    {
        var email = NewEmail();

        // This call passes no token, because sign-up comes before the user exists.
        var result = await fixture.CallAsync<OperationResultDto>(Manager, "NewUserSignUp", new NewUserSignUpRequestDto { Email = email, Name = "Grace" });

        Assert.True(result.Success, result.Message);
        var userId = UserIdOf(email);
        lock (fixture.Cloud.Lock)
        {
            var user = fixture.Cloud.Users[userId];
            // The Gitea password kept in local secure storage under the new user's id must match
            // the one the cloud recorded for that user's Gitea username.
            Assert.Equal(fixture.Cloud.GitPasswords[user.GiteaUsername], SecureLocalStorage.GetGiteaPassword(userId.ToString()));
            Assert.Contains(fixture.Cloud.WorkspaceOwners, w => w.Value == userId);
        }
        // The log is polled because the test allows the record to arrive after the call returns:
        // up to 50 tries 100 ms apart, about five seconds.
        for (var i = 0; i < 50 && !Logged(); i++) await Task.Delay(100);
        Assert.True(Logged());

        // Matches a successful NewUserSignUp record by this manager whose parameter JSON contains
        // this email. A null ParameterJson would throw here.
        bool Logged()
        {
            lock (fixture.Cloud.Lock)
                return fixture.Cloud.Invocations.Any(r => r.ManagerName == Manager && r.MethodName == "NewUserSignUp" && r.Success && r.ParameterJson!.Contains(email));
        }
    }

    [Fact]
    public async Task NewUserSignUp_EmailTaken_ReportsTheCloudError()
    {
        var email = NewEmail();
        // Signing in first puts this email in the cloud, so the sign-up after it must fail and
        // pass on the cloud's message.
        await fixture.SignInAsync(email);

        var result = await fixture.CallAsync<OperationResultDto>(Manager, "NewUserSignUp", new NewUserSignUpRequestDto { Email = email, Name = "Again" });

        Assert.False(result.Success);
        Assert.Contains("already exists", result.Message);
    }

    [Fact]
    public async Task GetAzureAuthUrl_PointsAtTheSignInSettingWithPkceStateAndLocale()
    {
        var token = await fixture.SignInAsync(NewEmail());

        var common = new Uri((await fixture.CallAsync<GetAzureAuthUrlResponseDto>(Manager, "GetAzureAuthUrlAsync", null, token)).Url);
        var forTenant = new Uri((await fixture.CallAsync<GetAzureAuthUrlResponseDto>(Manager, "GetAzureAuthUrlForTenantAsync",
            new GetAzureAuthUrlForTenantRequestDto { TenantId = "tenant-42" }, token)).Url);

        var standIn = new Uri(fixture.StandIn.Urls.First());
        Assert.Equal(standIn.Authority, common.Authority);
        Assert.Equal("/azure-login/common/oauth2/v2.0/authorize", common.AbsolutePath);
        Assert.Equal("/azure-login/tenant-42/oauth2/v2.0/authorize", forTenant.AbsolutePath);
        var query = HttpUtility.ParseQueryString(common.Query);
        Assert.Equal(fixture.App.Services.GetRequiredService<LocalAppConfiguration>().AzureOAuthClientId, query["client_id"]);
        Assert.Equal("S256", query["code_challenge_method"]);
        // A PKCE S256 challenge is the base64url SHA-256 of the verifier without padding: 32 bytes
        // encode to 43 characters.
        Assert.Equal(43, query["code_challenge"]!.Length);
        Assert.Equal(32, query["state"]!.Length);
        Assert.Equal(("en", "en-US"), (query["ui_locales"], query["mkt"]));
        // Each authorize URL gets its own state, so two sign-ins in progress cannot be confused
        // with each other.
        Assert.NotEqual(query["state"], HttpUtility.ParseQueryString(forTenant.Query)["state"]);
    }

    [Fact]
    public async Task ExchangeAzureOAuthCallback_ConnectsAndListsEveryTenantsSubscriptions()
    {
        var email = NewEmail();
        var token = await fixture.SignInAsync(email);

        var (_, result) = await ConnectAzureAsync(token);

        Assert.True(result.Success, result.Message);
        Assert.Equal(English.T(LocalStringKey.User_AzureAccountConnected), result.Message);
        var directory = fixture.StandIn.Services.GetRequiredService<AzureDirectory>();
        var account = directory.Accounts.Single();
        // Tenant ids are compared after sorting, so the order in which the app lists tenants does
        // not matter.
        Assert.Equal(account.TenantIds.Order(), result.TenantSubscriptions.Select(t => t.Tenant.TenantId).Order());
        foreach (var entry in result.TenantSubscriptions)
        {
            Assert.Null(entry.ErrorMessage);
            Assert.Equal(directory.Subscriptions.Values.Where(s => s.TenantId == entry.Tenant.TenantId).Select(s => s.SubscriptionId),
                entry.Subscriptions.Select(s => s.SubscriptionId));
            // The refresh token is stored per tenant under the key AzureRefreshToken followed by
            // the tenant id, which is what EnsureAzureAccess reads later.
            Assert.NotNull(SecureLocalStorage.GetStringValue(UserIdOf(email).ToString(), $"AzureRefreshToken:{entry.Tenant.TenantId}"));
        }
        // The flat Subscriptions list holds every tenant's subscriptions together, so its count
        // equals the directory's total.
        Assert.Equal(directory.Subscriptions.Count, result.Subscriptions.Count);
        // Connecting also records the Azure account's Oid as the cloud user's MicrosoftId.
        lock (fixture.Cloud.Lock) Assert.Equal(account.Oid, fixture.Cloud.Users[UserIdOf(email)].MicrosoftId);
    }

    [Fact]
    public async Task ExchangeAzureOAuthCallback_SignedInForOneTenant_ListsOnlyThatTenant()
    {
        var token = await fixture.SignInAsync(NewEmail());
        // Takes the last tenant of the directory's single account. The test expects exactly one
        // subscription for it below.
        var tenantId = fixture.StandIn.Services.GetRequiredService<AzureDirectory>().Accounts.Single().TenantIds.Last();
        var url = (await fixture.CallAsync<GetAzureAuthUrlResponseDto>(Manager, "GetAzureAuthUrlForTenantAsync",
            new GetAzureAuthUrlForTenantRequestDto { TenantId = tenantId }, token)).Url;

        var result = await fixture.CallAsync<AuthenticateAzureResponseDto>(Manager, "ExchangeAzureOAuthCallbackAsync",
            new AzureOAuthCallbackRequestDto { CallbackUrl = await FollowSignInAsync(url) }, token);

        Assert.True(result.Success, result.Message);
        Assert.Equal(tenantId, result.TenantSubscriptions.Single().Tenant.TenantId);
        Assert.Single(result.Subscriptions);
    }

    [Fact]
    public async Task ExchangeAzureOAuthCallback_ReusedOrUnknownState_IsRejected()
    {
        var token = await fixture.SignInAsync(NewEmail());
        var (callback, first) = await ConnectAzureAsync(token);
        Assert.True(first.Success, first.Message);

        // The first URL replays a state that was already used, and the second prefixes it with x
        // so it is unknown. Both must give the same invalid-or-expired message.
        foreach (var url in new[] { callback, callback.Replace("state=", "state=x") })
        {
            var again = await fixture.CallAsync<AuthenticateAzureResponseDto>(Manager, "ExchangeAzureOAuthCallbackAsync",
                new AzureOAuthCallbackRequestDto { CallbackUrl = url }, token);

            Assert.False(again.Success);
            Assert.Equal(English.T(LocalStringKey.User_AuthorizationStateInvalidOrExpired), again.Message);
        }
    }

    [Fact]
    public async Task ExchangeAzureOAuthCallback_RequiredSubscriptionMissing_Fails()
    {
        var token = await fixture.SignInAsync(NewEmail());

        // A new random GUID matches no subscription in the directory, so the required subscription
        // is never found.
        var (_, result) = await ConnectAzureAsync(token, Guid.NewGuid().ToString());

        Assert.False(result.Success);
        Assert.Equal(English.T(LocalStringKey.User_RequiredAzureSubscriptionNotAvailable), result.Message);
        // Even when it fails, the result still lists every subscription the directory holds.
        Assert.Equal(fixture.StandIn.Services.GetRequiredService<AzureDirectory>().Subscriptions.Count, result.Subscriptions.Count);
    }

    [Fact]
    public async Task EnsureAzureAccess_UsesTheStoredRefreshTokenOfTheTenant()
    {
        var token = await fixture.SignInAsync(NewEmail());
        var (_, connected) = await ConnectAzureAsync(token);
        // Single also checks that the chosen tenant has exactly one subscription.
        var tenant = connected.TenantSubscriptions.Last();
        var subscriptionId = tenant.Subscriptions.Single().SubscriptionId;

        var ensured = await fixture.CallAsync<AuthenticateAzureResponseDto>(Manager, "EnsureAzureAccessAsync",
            new EnsureAzureAccessRequestDto { TenantId = tenant.Tenant.TenantId, RequiredSubscriptionId = subscriptionId }, token);
        // A second user who never connected Azure has no stored refresh token for that tenant, so
        // re-authentication is required.
        var otherUser = await fixture.SignInAsync(NewEmail());
        var notConnected = await fixture.CallAsync<AuthenticateAzureResponseDto>(Manager, "EnsureAzureAccessAsync",
            new EnsureAzureAccessRequestDto { TenantId = tenant.Tenant.TenantId }, otherUser);

        Assert.True(ensured.Success, ensured.Message);
        Assert.Equal(English.T(LocalStringKey.User_AzureTenantAccessEnsuredFromExistingTokens), ensured.Message);
        Assert.Equal(tenant.Tenant.DisplayName, ensured.TenantSubscriptions.Single().Tenant.DisplayName);
        Assert.Equal([subscriptionId], ensured.Subscriptions.Select(s => s.SubscriptionId));
        Assert.False(notConnected.Success);
        Assert.Equal(English.T(LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired), notConnected.Message);
    }

    [Fact]
    public async Task SupabaseToken_SavedThenOrganizationsCreatedAndListed()
    {
        var token = await fixture.SignInAsync(NewEmail());

        var saved = await fixture.CallAsync<OperationResultDto>(Manager, "SaveSupabaseTokenConfig", new SaveSupabaseTokenConfigRequestDto { Token = "sbp_" + Guid.NewGuid().ToString("N") }, token);
        var created = await fixture.CallAsync<CreateSupabaseOrganizationResponseDto>(Manager, "CreateSupabaseOrganizationAsync", new CreateSupabaseOrganizationRequestDto { Name = "Acme" }, token);
        var listed = await fixture.CallAsync<ListSupabaseOrganizationsResponseDto>(Manager, "ListSupabaseOrganizationsAsync", new ListSupabaseOrganizationsRequestDto(), token);

        Assert.True(saved.Success, saved.Message);
        Assert.True(created.Success, created.ErrorMessage);
        Assert.Equal("Acme", created.Name);
        Assert.True(listed.Success, listed.ErrorMessage);
        // Exactly one organization is listed, and it has the id and name that the create call
        // returned.
        Assert.Equal([(created.Id, "Acme")], listed.Organizations.Select(o => (o.Id, o.Name)));
    }

    [Fact]
    public async Task SupabaseOrganizations_EmptyOrMissingToken_AreReportedNotFound()
    {
        var withEmpty = await fixture.SignInAsync(NewEmail());
        var withNone = await fixture.SignInAsync(NewEmail());
        // An empty saved token gets the same not-found message as a user who never saved one; the
        // first user covers listing and the second covers creating.
        await fixture.CallAsync<OperationResultDto>(Manager, "SaveSupabaseTokenConfig", new SaveSupabaseTokenConfigRequestDto { Token = "" }, withEmpty);

        var listed = await fixture.CallAsync<ListSupabaseOrganizationsResponseDto>(Manager, "ListSupabaseOrganizationsAsync", new ListSupabaseOrganizationsRequestDto(), withEmpty);
        var created = await fixture.CallAsync<CreateSupabaseOrganizationResponseDto>(Manager, "CreateSupabaseOrganizationAsync", new CreateSupabaseOrganizationRequestDto { Name = "Acme" }, withNone);

        Assert.False(listed.Success);
        Assert.Equal(English.T(LocalStringKey.User_SupabaseTokenNotFoundForUser), listed.ErrorMessage);
        Assert.False(created.Success);
        Assert.Equal(English.T(LocalStringKey.User_SupabaseTokenNotFoundForUser), created.ErrorMessage);
    }
}
