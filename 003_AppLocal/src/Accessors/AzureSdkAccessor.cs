using System;
using System.Collections.Generic;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Azure;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Resources;
using Azure.Core;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;
using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// Accessor for Azure SDK operations (Resource Groups, Static Web Apps, App Service)
/// </summary>
public class AzureSdkAccessor
{
    /// <summary>
    /// Supplies the OAuth client id, the redirect URI, the login base URL and the ARM base URL;
    /// every endpoint below is built by trimming a trailing slash from these base URLs and
    /// appending a path.
    /// </summary>
    private readonly LocalAppConfiguration _config;
    /// <summary>
    /// Its UserId is the per-user storage key for refresh tokens. It is read both as a nullable
    /// value, with .Value, and through ToString().
    /// </summary>
    private readonly LocalUserContextService _localUserContextService;
    /// <summary>
    /// Hands out the named "Arm" client for the raw ARM REST calls and default unnamed clients for
    /// the token endpoint on the login host.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Passed unchanged to every ArmClient this class builds, so SDK-level retry and diagnostics
    /// settings come from the caller's registration.
    /// </summary>
    private readonly ArmClientOptions _armClientOptions;
    private readonly ILogger<AzureSdkAccessor> _logger;
    /// <summary>
    /// Most public methods create a fresh localizer per call through this factory and turn
    /// LocalStringKey values into user-facing error text.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;

    /// <summary>
    /// All dependencies are injected and stored. The class keeps no per-call state in fields, so
    /// tokens and clients are created anew for each operation.
    /// </summary>
    public AzureSdkAccessor(
        LocalAppConfiguration config,
        LocalUserContextService localUserContextService,
        IHttpClientFactory httpClientFactory,
        ArmClientOptions armClientOptions,
        ILogger<AzureSdkAccessor> logger,
        LocalizerFactory localizerFactory)
    {
        _config = config;
        _localUserContextService = localUserContextService;
        _httpClientFactory = httpClientFactory;
        _armClientOptions = armClientOptions;
        _logger = logger;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Returns the client registered under the name "Arm", so any handlers or options configured
    /// for that name apply to the permissions, quota, tenants and app-settings REST calls.
    /// </summary>
    private HttpClient CreateArmHttpClient()
    {
        return _httpClientFactory.CreateClient("Arm");
    }

    /// <summary>
    /// Ensures the Microsoft.Web resource provider is registered in the target Azure subscription.
    /// </summary>
    public async Task EnsureMicrosoftWebResourceProviderRegisteredAsync(string subscriptionId, bool waitForCompletion = true, string? tenantId = null)
    {
        // The localizer is created outside the retry wrapper, so its text is reused across
        // attempts and only the timeout message needs it.
        var localizer = await _localizerFactory.CreateAsync();
        // The whole read-register-poll sequence sits inside the retry wrapper, so a transient
        // socket failure restarts it with a new ArmClient and token, and the registration state is
        // read again from scratch.
        await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var providers = subscription.GetResourceProviders();
            var provider = (await providers.GetAsync("Microsoft.Web")).Value;

            // The comparison ignores case. Any other state, such as one where registration is
            // still in progress, leads to a RegisterAsync call.
            if (!string.Equals(provider.Data.RegistrationState, "Registered", StringComparison.OrdinalIgnoreCase))
            {
                await provider.RegisterAsync();

                // With waitForCompletion set to false, the method returns as soon as the register
                // request is accepted and never reads the state again.
                if (waitForCompletion)
                {
                    // Polls every 2 seconds against a 2-minute wall-clock deadline, so there are
                    // at most about 60 reads; each read's own latency lowers that count.
                    var timeout = DateTime.UtcNow.AddMinutes(2);
                    while (DateTime.UtcNow < timeout)
                    {
                        provider = (await providers.GetAsync("Microsoft.Web")).Value;
                        if (string.Equals(provider.Data.RegistrationState, "Registered", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                        await Task.Delay(2000);
                    }

                    // A plain Exception is not transient, so the retry wrapper logs it once, tags
                    // it and rethrows it to the caller without another attempt.
                    throw new Exception(localizer.T(Utilities.I18n.LocalStringKey.Azure_ProviderRegistrationTimedOut));
                }
            }
        });
    }

    /// <summary>
    /// Exchange authorization code for Azure management token (and refresh token)
    /// </summary>
    public async Task<(bool success, string errorMessage, string idToken, string accessToken, string refreshToken)> ExchangeOAuthCodeForTokenAsync(string callbackUrl, string codeVerifier, string? tenantId = null)
    {
        // Finishes an authorization-code flow with PKCE. codeVerifier must be the verifier whose
        // challenge went out with the authorize request, and callbackUrl is the full redirect URL.
        // Every failure path returns success=false with null tokens and a localized message
        // instead of throwing.
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            // Extract authorization code from callback URL
            var uri = new Uri(callbackUrl);
            // ParseQueryString URL-decodes the query. A missing "code" parameter yields null,
            // which the check below rejects. A malformed callbackUrl makes the Uri constructor
            // throw, and the outer catch turns that into an error tuple.
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var code = query["code"];

            if (string.IsNullOrWhiteSpace(code))
            {
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthCallbackMissingCode), null, null, null);
            }

            // Read OAuth configuration (no hardcoded values in public repo)
            var clientId = _config.AzureOAuthClientId;
            var redirectUri = _config.AzureOAuthRedirectUri;

            // Both values are required because the token endpoint checks that client_id and
            // redirect_uri match the ones used in the authorize request.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            {
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthConfigMissing), null, null, null);
            }

            // For OpenID Connect (ID token), use the organizations authority, but for
            // management access with a Service Principal, prefer tenant-specific endpoints.
            var authority = string.IsNullOrWhiteSpace(tenantId) ? "organizations" : tenantId;
            // With no tenantId the authority is "organizations", giving
            // {base}/organizations/oauth2/v2.0/token. With a tenantId it becomes
            // {base}/{tenantId}/oauth2/v2.0/token. TrimEnd prevents a double slash when the
            // configured base ends with '/'.
            var tokenEndpoint = $"{_config.AzureLoginBaseUrl.TrimEnd('/')}/{authority}/oauth2/v2.0/token";

            // A default client is used here rather than the "Arm" client because this request goes
            // to the login host, not to ARM.
            var httpClient = _httpClientFactory.CreateClient();
            // ".default" on the management resource asks for an ARM access token, offline_access
            // asks for a refresh token, and openid/profile/email ask for an id_token. The
            // refresh-token grants below reuse the same scope string.
            var formFields = new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", redirectUri },
                { "code_verifier", codeVerifier },
                { "scope", "https://management.azure.com/.default offline_access openid profile email" }
            };

            HttpResponseMessage httpResponse;
            try
            {
                // The 60-second token source is created once, before the retries start, so the
                // budget covers every attempt and the backoff delays between them.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // A new FormUrlEncodedContent is built on each attempt, so a retried POST never
                // reuses the content object of an earlier attempt.
                httpResponse = await ExecuteWithNetworkRetryAsync(
                    () => httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(formFields), cts.Token),
                    3,
                    nameof(ExchangeOAuthCodeForTokenAsync));
            }
            catch (TaskCanceledException)
            {
                // Any cancellation ends up here, including the 60-second timer firing, because the
                // retry wrapper rethrows TaskCanceledException at once. It is reported as a
                // timeout rather than through the generic exception path.
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthTokenExchangeTimedOut), null, null, null);
            }

            // The full response body: the error text on failure, and the token JSON on success.
            var responseBody = await httpResponse.Content.ReadAsStringAsync();

            // Error responses are not parsed; the raw body is passed as the format argument of the
            // localized message so the caller can see the identity platform's error text.
            if (!httpResponse.IsSuccessStatusCode)
            {
                return (false, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthError), responseBody), null, null, null);
            }

            // A success body that is not valid JSON throws here, and the outer catch turns that
            // into an error tuple.
            using var jsonDoc = JsonDocument.Parse(responseBody);
            var root = jsonDoc.RootElement;

            // Each token is optional and becomes null when absent. Success does not depend on
            // which of the three tokens the response actually contains.
            var idToken = root.TryGetProperty("id_token", out var idTokenEl) ? idTokenEl.GetString() : null;
            var accessToken = root.TryGetProperty("access_token", out var accessTokenEl) ? accessTokenEl.GetString() : null;
            var refreshToken = root.TryGetProperty("refresh_token", out var refreshTokenEl) ? refreshTokenEl.GetString() : null;

            // Store refresh token securely in the local storage for this user
            var userKey = _localUserContextService.UserId.ToString();
            // The refresh token is stored only when one came back. It can be written under two
            // keys, one for the caller's tenant and one for the id_token's tenant.
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                // Store a tenant-scoped copy for robust retrieval when client cannot provide tenant
                if (!string.IsNullOrWhiteSpace(tenantId))
                {
                    // The same key format is later read by GenerateAccessTokenForTenant. For
                    // example, tenantId "contoso-tid" stores under
                    // "AzureRefreshToken:contoso-tid".
                    SecureLocalStorage.SetStringValue(userKey, $"AzureRefreshToken:{tenantId}", refreshToken);
                }

                // Also attempt to derive the actual tenant from the id_token, which is more reliable
                // than relying on client-supplied tenant values (e.g. home tenant vs effective tenant)
                try
                {
                    // If the id_token names tenant B while the caller passed tenant A, the same
                    // refresh token ends up under both keys. If they match, the second write
                    // stores an identical value.
                    var tenantFromIdToken = GetTenantIdFromIdToken(idToken);
                    if (!string.IsNullOrWhiteSpace(tenantFromIdToken))
                    {
                        SecureLocalStorage.SetStringValue(userKey, $"AzureRefreshToken:{tenantFromIdToken}", refreshToken);
                    }
                }
                catch
                {
                    // Ignore id_token parsing errors; this is a best-effort enhancement
                }
            }

            // On success errorMessage is null, not an empty string, unlike the access-token
            // methods below, which return string.Empty.
            return (true, null, idToken, accessToken, refreshToken);
        }
        catch (Exception ex)
        {
            // Transient failures and exceptions already logged by the retry wrapper are skipped.
            // That leaves failures thrown outside the wrapper, such as Uri or JSON parsing errors,
            // to be logged here.
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception during OAuth code exchange for tenant {TenantId}", tenantId ?? "organizations");
            }
            return (false, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthExchangeException), ex.Message), null, null, null);
        }
    }

    /// <summary>
    /// Reads the "tid" claim from an id_token. ReadJwtToken only decodes the payload; it does not
    /// check the signature or lifetime.
    /// </summary>
    private static string? GetTenantIdFromIdToken(string? idToken)
    {
        if (string.IsNullOrWhiteSpace(idToken)) return null;

        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        // Non-JWT input returns null. A string that passes CanReadToken but fails to decode can
        // still throw, and the only caller swallows that.
        if (!handler.CanReadToken(idToken)) return null;

        var token = handler.ReadJwtToken(idToken);
        // "tid" is the tenant id claim in Microsoft identity platform tokens. The first matching
        // claim is used.
        var tidClaim = token.Claims.FirstOrDefault(c => c.Type == "tid");

        return tidClaim?.Value;
    }

    /// <summary>
    /// Persist a freshly rotated Azure refresh token for the given tenant, scoped to the specified local user.
    /// This MUST be called whenever a new refresh_token is issued (for example, after a refresh_token grant),
    /// otherwise subsequent GenerateAccessTokenForTenant calls may fail due to stale stored tokens.
    /// </summary>
    public void SaveAzureRefreshTokenForTenant(Guid userId, string tenantId, string refreshToken)
    {
        // Empty or whitespace inputs are ignored without any error, so a caller cannot tell a
        // skipped save from a stored one.
        if (userId == Guid.Empty || string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(refreshToken))
        {
            return;
        }

        var userKey = userId.ToString();
        // Overwrites any earlier token for this user and tenant, using the key that
        // GenerateAccessTokenForTenant reads.
        SecureLocalStorage.SetStringValue(userKey, $"AzureRefreshToken:{tenantId}", refreshToken);
    }

    /// <summary>
    /// Get subscriptions that the signed-in user has access to within the specified tenant
    /// </summary>
    public async Task<List<SubscriptionDto>> GetSubscriptionsAsync(string tenantId, string? accessToken = null)
    {
        // The retry wrapper reruns the whole lambda, and each attempt builds a new list, so a
        // retried enumeration never produces duplicate entries.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            // Use tenant-scoped ARM client so results reflect the tenant of the access token.
            // If an access token is provided, use it directly to avoid re-minting
            // a token that may place Azure Policy under the wrong principal.
            var armClient = await CreateArmClientWithRefreshAsync(tenantId, accessToken);

            // Only the id and display name are copied. A subscription's tenant is whatever tenant
            // the ArmClient's token belongs to.
            var subscriptionDtos = new List<SubscriptionDto>();

            // The async enumeration fetches further pages of subscriptions from ARM as the loop
            // advances, so a transient failure can happen midway and trigger a full retry.
            await foreach (var subscription in armClient.GetSubscriptions())
            {
                subscriptionDtos.Add(new SubscriptionDto
                {
                    SubscriptionId = subscription.Data.SubscriptionId,
                    DisplayName = subscription.Data.DisplayName
                });
            }

            return subscriptionDtos;
        });
    }

    /// <summary>
    /// Generate a fresh Azure access token for a specific tenant using the stored OAuth refresh token
    /// </summary>
    public async Task<(string accessToken, string errorMessage)> GenerateAccessTokenForTenant(Guid userId, string tenantId)
    {
        // Reads the stored refresh token for (userId, tenantId), posts a refresh_token grant to
        // the tenant-specific endpoint, stores any rotated refresh token, and returns the access
        // token. CreateArmClientWithRefreshAsync and SetWebAppSettingAsync depend on it. On
        // failure accessToken is string.Empty and errorMessage holds localized text.
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_TenantIdRequired));
            }

            // Look up the latest refresh token for this user/tenant from local client storage
            var userKey = userId.ToString();
            // A missing or blank stored token returns the re-authentication message without any
            // network call, so a user who never finished ExchangeOAuthCodeForTokenAsync for this
            // tenant stops here.
            var storedRefresh = SecureLocalStorage.GetStringValue(userKey, $"AzureRefreshToken:{tenantId}");

            if (string.IsNullOrWhiteSpace(storedRefresh))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired));
            }

            // The refresh grant checks the same client id and redirect URI as the original code
            // exchange, so both are required again.
            var clientId = _config.AzureOAuthClientId;
            var redirectUri = _config.AzureOAuthRedirectUri;

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthConfigMissing));
            }

            // Always tenant-specific here, unlike the code exchange, which may fall back to
            // "organizations"; the stored token was saved under this tenant's key.
            var tokenEndpoint = $"{_config.AzureLoginBaseUrl.TrimEnd('/')}/{tenantId}/oauth2/v2.0/token";

            var httpClient = _httpClientFactory.CreateClient();
            var formFields = new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "grant_type", "refresh_token" },
                { "refresh_token", storedRefresh },
                { "redirect_uri", redirectUri },
                { "scope", "https://management.azure.com/.default offline_access openid profile email" }
            };

            HttpResponseMessage httpResponse;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // As in the code exchange, one 60-second token covers all three attempts.
                httpResponse = await ExecuteWithNetworkRetryAsync(
                    () => httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(formFields), cts.Token),
                    3,
                    nameof(GenerateAccessTokenForTenant));
            }
            catch (TaskCanceledException)
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthRefreshTimedOut));
            }

            var responseBody = await httpResponse.Content.ReadAsStringAsync();

            // A rejected or expired refresh token ends up here. The stored token is left as it is,
            // and the response body goes into the message.
            if (!httpResponse.IsSuccessStatusCode)
            {
                return (string.Empty, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthRefreshError), responseBody));
            }

            using var jsonDoc = JsonDocument.Parse(responseBody);
            var root = jsonDoc.RootElement;

            var accessToken = root.TryGetProperty("access_token", out var accessTokenEl) ? accessTokenEl.GetString() : null;
            // When the response has no refresh_token, the stored one is kept, so the write below
            // stores the same value again. When a rotated one is present it replaces the old one.
            var newRefreshToken = root.TryGetProperty("refresh_token", out var refreshTokenEl) ? refreshTokenEl.GetString() : storedRefresh;

            // This check runs before the write, so a response with a new refresh token but no
            // access token leaves the old refresh token stored.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_AccessTokenMissing));
            }

            // Persist rotated refresh token if provided
            if (!string.IsNullOrWhiteSpace(newRefreshToken))
            {
                // Stores the rotated token under the same per-tenant key, so the next call on this
                // tenant starts from the newest refresh token.
                SecureLocalStorage.SetStringValue(userKey, $"AzureRefreshToken:{tenantId}", newRefreshToken);
            }

            return (accessToken, string.Empty);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception generating Azure access token for tenant {TenantId}", tenantId);
            }
            return (string.Empty, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_GenerateAccessTokenException), ex.Message));
        }
    }

    /// <summary>
    /// Generate a fresh Azure access token for a specific tenant using an explicit OAuth refresh token
    /// (typically the latest refresh token returned up from the client).
    ///
    /// IMPORTANT:
    /// This method does NOT read or write any cached refresh tokens. It is intended for
    /// pass-through scenarios where the server is acting as a short-lived mediator and
    /// should not own long-term secrets.
    /// </summary>
    public async Task<(string accessToken, string errorMessage)> GenerateAccessTokenForTenantFromRefreshTokenAsync(
        string refreshToken,
        string tenantId)
    {
        // The same refresh_token grant as GenerateAccessTokenForTenant, but the refresh token
        // comes from the argument and only access_token is read from the response. Any rotated
        // refresh_token in the reply is neither stored nor returned.
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_TenantIdRequired));
            }

            // An empty refresh token reuses the "not found, re-authenticate" message even though
            // nothing was looked up.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_RefreshTokenNotFoundReauthRequired));
            }

            var clientId = _config.AzureOAuthClientId;
            var redirectUri = _config.AzureOAuthRedirectUri;

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthConfigMissing));
            }

            var tokenEndpoint = $"{_config.AzureLoginBaseUrl.TrimEnd('/')}/{tenantId}/oauth2/v2.0/token";

            var httpClient = _httpClientFactory.CreateClient();
            var formFields = new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
                { "redirect_uri", redirectUri },
                { "scope", "https://management.azure.com/.default offline_access openid profile email" }
            };

            HttpResponseMessage httpResponse;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                httpResponse = await ExecuteWithNetworkRetryAsync(
                    () => httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(formFields), cts.Token),
                    3,
                    nameof(GenerateAccessTokenForTenantFromRefreshTokenAsync));
            }
            catch (TaskCanceledException)
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthRefreshTimedOut));
            }

            var responseBody = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
            {
                return (string.Empty, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_OAuthRefreshError), responseBody));
            }

            using var jsonDoc = JsonDocument.Parse(responseBody);
            var root = jsonDoc.RootElement;

            // Only access_token is extracted. The result has the same shape as
            // GenerateAccessTokenForTenant: an empty string plus a message on failure.
            var accessToken = root.TryGetProperty("access_token", out var accessTokenEl) ? accessTokenEl.GetString() : null;

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (string.Empty, localizer.T(Utilities.I18n.LocalStringKey.Azure_AccessTokenMissing));
            }

            return (accessToken, string.Empty);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception generating Azure access token from OAuth refresh token for tenant {TenantId}", tenantId);
            }
            return (string.Empty, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_GenerateAccessTokenException), ex.Message));
        }
    }

    /// <summary>
    /// Check whether the signed-in user has Azure subscription-level CRUD permissions
    /// required to manage environment resources (resource group and service plan).
    /// </summary>
    public async Task<(bool ok, string errorMessage)> CheckSubscriptionCrudPermissions(string subscriptionId, string accessToken)
    {
        // Asks the ARM permissions endpoint which actions the caller's token has on the
        // subscription, reduces the reply to an effective action set, and reports ok only when
        // that set contains some write action and some delete action.
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            if (string.IsNullOrWhiteSpace(subscriptionId))
            {
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_SubscriptionIdRequired));
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_AccessTokenRequired));
            }

            // The permissions endpoint is queried with api-version 2015-07-01, and its reply is a
            // "value" array of entries, each with "actions" and "notActions" lists.
            var url = $"{_config.AzureResourceManagerUrl.TrimEnd('/')}/subscriptions/{subscriptionId}/providers/Microsoft.Authorization/permissions?api-version=2015-07-01";

            using var armHttpClient = CreateArmHttpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            HttpResponseMessage response;
            try
            {
                // Up to 5 attempts here, against 3 elsewhere, so transient backoff can reach about
                // 2+4+8+16 seconds, all inside the one 60-second budget. A new HttpRequestMessage
                // is built per attempt because HttpClient refuses to send the same request message
                // twice.
                response = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, cts.Token);
                }, 5, nameof(CheckSubscriptionCrudPermissions));
            }
            catch (TaskCanceledException)
            {
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_PermissionsEndpointTimedOut));
            }

            var responseBody = await response.Content.ReadAsStringAsync();

            // An HTTP error, such as 403 when the token lacks read access to the subscription,
            // becomes a failure tuple that includes the response body.
            if (!response.IsSuccessStatusCode)
            {
                return (false, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_PermissionsEvaluationFailed), responseBody));
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            // A missing "value" property yields a default JsonElement whose ValueKind is
            // Undefined, so it fails the array check below.
            var valueEl = root.TryGetProperty("value", out var val) ? val : default;

            if (valueEl.ValueKind != JsonValueKind.Array)
            {
                return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_PermissionsResponseUnexpected));
            }

            // Azure-style effective set:
            // - Start with all allowed actions.
            // - Remove any denies that apply (supports both literal names and simple wildcard names).
            var effectiveActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Entries are processed in order. Each entry's notActions remove matches from
            // everything collected so far, so an action added by a later entry survives an earlier
            // entry's notActions.
            foreach (var permissions in valueEl.EnumerateArray())
            {
                if (permissions.TryGetProperty("actions", out var actionsEl) && actionsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var actionEl in actionsEl.EnumerateArray())
                    {
                        // A null action string becomes "", which never satisfies the write/delete
                        // checks below.
                        effectiveActions.Add(actionEl.GetString() ?? string.Empty);
                    }
                }

                if (permissions.TryGetProperty("notActions", out var notActionsEl) && notActionsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var notActionEl in notActionsEl.EnumerateArray())
                    {
                        var toRemove = notActionEl.GetString() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(toRemove))
                        {
                            continue;
                        }

                        effectiveActions.RemoveWhere(a => MatchesActionPattern(a, toRemove));
                    }
                }
            }

            // "*" counts as both write and delete. Without it, the checks below accept an action
            // on any provider that ends in "/write" or "/delete".
            var hasSubscriptionWildcard = effectiveActions.Contains("*");
            var hasSubscriptionWrite = hasSubscriptionWildcard || effectiveActions.Any(a => a.EndsWith("/write", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "*/write", StringComparison.OrdinalIgnoreCase));
            var hasSubscriptionDelete = hasSubscriptionWildcard || effectiveActions.Any(a => a.EndsWith("/delete", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "*/delete", StringComparison.OrdinalIgnoreCase));

            if (hasSubscriptionWrite && hasSubscriptionDelete)
            {
                return (true, string.Empty);
            }

            return (false, localizer.T(Utilities.I18n.LocalStringKey.Azure_MissingSubscriptionWritePermissions));
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception while checking permissions for subscription {SubscriptionId}", subscriptionId);
            }
            return (false, string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_CheckPermissionsException), ex.Message));
        }
    }

    /// <summary>
    /// Case-insensitive match of an action against a notActions pattern: an exact match, a bare
    /// "*", or a pattern containing '*' compared as a regex. Empty patterns match nothing.
    /// </summary>
    private static bool MatchesActionPattern(string action, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        // Handles literal patterns first, so a pattern without '*' matches only the identical
        // action name.
        if (string.Equals(pattern, action, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A bare "*" matches every action, so a notAction of "*" empties the whole set collected
        // so far.
        if (pattern == "*")
        {
            return true;
        }

        // ARM permission patterns use a single "*" segment wildcard (e.g. "Microsoft.Web/sites/*/write").
        // Convert to a conservative regex that only treats '*' as a wildcard.
        if (pattern.Contains('*'))
        {
            var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(action, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Check whether the signed-in user has Azure subscription quota/usage availability
    /// required to create an environment in the current region.
    /// </summary>
    public async Task<(IDictionary<string, bool> availability, string errorMessage)> CheckSubscriptionQuotaAvailability(
        string subscriptionId,
        IList<string> quotaTypes,
        string accessToken)
    {
        // Reads App Service and Compute usage for the "Central US" region, merges both into one
        // name-to-(current, limit) table, and answers each requested quota type with true or
        // false. The error messages in this method are fixed English strings, not localized, and
        // every failure returns an empty dictionary.
        try
        {
            if (string.IsNullOrWhiteSpace(subscriptionId))
            {
                return (new Dictionary<string, bool>(), "Azure subscription id is required.");
            }

            if (quotaTypes is null)
            {
                // A null list is treated as empty. If both usage calls succeed, the result is then
                // an empty dictionary with an empty error message.
                quotaTypes = Array.Empty<string>();
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (new Dictionary<string, bool>(), "Azure access token is required.");
            }

            // One "Arm" client serves both usage requests, one after the other.
            using var armHttpClient = CreateArmHttpClient();

            // App Service (web apps, app service plans)
            var webUrl = $"{_config.AzureResourceManagerUrl.TrimEnd('/')}/subscriptions/{subscriptionId}/providers/Microsoft.Web/locations/{Uri.EscapeDataString("Central US")}/usages?api-version=2022-03-01";
            // Each usage call gets its own 60-second budget, so the two calls together can take up
            // to about two minutes.
            using var webCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            HttpResponseMessage webResp;
            try
            {
                webResp = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, webUrl);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, webCts.Token);
                }, 3, nameof(CheckSubscriptionQuotaAvailability));
            }
            catch (TaskCanceledException)
            {
                return (new Dictionary<string, bool>(), "Timed out querying App Service usage after 60 seconds.");
            }
            // The body is read even for error responses. A failed call only leaves its usage names
            // missing, which maps the matching quota types to false without reporting an error.
            var webContent = await webResp.Content.ReadAsStringAsync();

            // Compute (cores)
            var computeUrl = $"{_config.AzureResourceManagerUrl.TrimEnd('/')}/subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{Uri.EscapeDataString("Central US")}/usages?api-version=2022-03-01";
            using var computeCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            HttpResponseMessage computeResp;
            try
            {
                computeResp = await ExecuteWithNetworkRetryAsync(async () =>
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, computeUrl);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return await armHttpClient.SendAsync(request, computeCts.Token);
                }, 3, nameof(CheckSubscriptionQuotaAvailability));
            }
            catch (TaskCanceledException)
            {
                return (new Dictionary<string, bool>(), "Timed out querying compute usage after 60 seconds.");
            }
            var computeContent = await computeResp.Content.ReadAsStringAsync();

            // Parse both responses into a shared dictionary of normalized usage names
            var parsed = new Dictionary<string, (int currentValue, int limit)>(StringComparer.OrdinalIgnoreCase);

            // GetProperty throws when a field is absent, and GetInt32 throws when a value is not
            // an integer or does not fit in an int. Either one sends the whole method to the
            // catch, which returns an empty result.
            if (webResp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(webContent);
                var valueEl = doc.RootElement.GetProperty("value");
                foreach (var item in valueEl.EnumerateArray())
                {
                    var name = item.GetProperty("name").GetProperty("value").GetString();
                    var current = item.GetProperty("currentValue").GetInt32();
                    var limit = item.GetProperty("limit").GetInt32();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // The indexer overwrites, so if both providers report the same usage name,
                        // the Compute figure, parsed second, wins.
                        parsed[name] = (current, limit);
                    }
                }
            }

            if (computeResp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(computeContent);
                var valueEl = doc.RootElement.GetProperty("value");
                foreach (var item in valueEl.EnumerateArray())
                {
                    var name = item.GetProperty("name").GetProperty("value").GetString();
                    var current = item.GetProperty("currentValue").GetInt32();
                    var limit = item.GetProperty("limit").GetInt32();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        parsed[name] = (current, limit);
                    }
                }
            }

            // Map well-known Azure usage keys to the quota types we care about
            var availability = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in quotaTypes)
            {
                // The string switch is case-sensitive even though the result dictionary is not.
                // "webapps" falls to the default case and reports false, while the usage-name
                // lookups ("sites", "serverFarms", "cores") ignore case.
                switch (q)
                {
                    case "WebApps":
                        availability[q] = HasAvailability(parsed, "sites");
                        break;
                    case "AppServicePlans":
                        availability[q] = HasAvailability(parsed, "serverFarms");
                        break;
                    case "Cores":
                        availability[q] = HasAvailability(parsed, "cores");
                        break;
                    default:
                        // An unrecognized quota type is reported as unavailable rather than as an
                        // error, so callers cannot tell it apart from exhausted quota.
                        availability[q] = false;
                        break;
                }
            }

            return (availability, string.Empty);
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Exception while checking quotas for subscription {SubscriptionId}", subscriptionId);
            }
            return (new Dictionary<string, bool>(), "Exception while checking quotas: " + ex.Message);
        }
    }

    // Simple helper to determine if a usage name has capacity remaining
    private static bool HasAvailability(Dictionary<string, (int currentValue, int limit)> usages, string usageKey)
    {
        // Needs the usage name to be present and strictly below its limit. Current 9 with limit 10
        // gives true, current 10 with limit 10 gives false, and a limit of 0 always gives false.
        return usages.TryGetValue(usageKey, out var u) && u.currentValue < u.limit;
    }

    /// <summary>
    /// Get Azure tenants available to the signed-in user using ARM tenants endpoint.
    /// Requires a valid ARM access token.
    /// </summary>
    public async Task<List<AzureTenantDto>> GetTenantsAsync(string accessToken)
    {
        // Unlike the tuple-returning checks, this method throws on every failure. The caller's
        // token must be an ARM token, such as the one returned from the code exchange.
        var localizer = await _localizerFactory.CreateAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // Thrown before the try block, so this ArgumentException is never logged by the catch
            // below.
            throw new ArgumentException(localizer.T(Utilities.I18n.LocalStringKey.Azure_AccessTokenRequiredForTenantDiscovery));
        }

        try
        {
            using var armHttpClient = CreateArmHttpClient();
            var url = $"{_config.AzureResourceManagerUrl.TrimEnd('/')}/tenants?api-version=2022-12-01";

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            HttpResponseMessage response;
            try
            {
                // The request is built inside the lambda so that each retry attempt sends a new
                // message.
                response = await ExecuteWithNetworkRetryAsync(() =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    return armHttpClient.SendAsync(request, cts.Token);
                }, 3, nameof(GetTenantsAsync));
            }
            catch (TaskCanceledException)
            {
                // The timeout becomes an InvalidOperationException. The outer catch logs it,
                // because it is neither transient nor tagged, and then rethrows it.
                throw new InvalidOperationException(localizer.T(Utilities.I18n.LocalStringKey.Azure_TenantDiscoveryTimedOut));
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_ListTenantsFailed), responseBody));
            }

            using var doc = JsonDocument.Parse(responseBody);
            var tenants = new List<AzureTenantDto>();
            // A reply without a "value" array throws here and reaches the caller through the
            // logging catch.
            var valueEl = doc.RootElement.GetProperty("value");

            foreach (var t in valueEl.EnumerateArray())
            {
                // "tenantId" must be present, because GetProperty throws otherwise. A JSON null
                // becomes an empty string.
                var tenantId = t.GetProperty("tenantId").GetString() ?? string.Empty;

                string? defaultDomain = null;
                string? tenantCategory = null;
                string? countryCode = null;
                string? displayName = null;

                // Top-level fields are read first. The nested "properties" object below fills only
                // fields that are still null, so top-level values take precedence.
                if (t.TryGetProperty("defaultDomain", out var domainEl))
                {
                    defaultDomain = domainEl.GetString();
                }
                if (t.TryGetProperty("displayName", out var displayNameEl))
                {
                    displayName = displayNameEl.GetString();
                }
                if (t.TryGetProperty("tenantCategory", out var categoryEl))
                {
                    tenantCategory = categoryEl.GetString();
                }
                if (t.TryGetProperty("countryCode", out var countryEl))
                {
                    countryCode = countryEl.GetString();
                }

                // Some environments may include properties inside a nested 'properties' object
                if (t.TryGetProperty("properties", out var propsEl) && propsEl.ValueKind == JsonValueKind.Object)
                {
                    // Each nested value is used only when the top-level lookup left the field
                    // null; a top-level empty string is not replaced.
                    if (defaultDomain is null && propsEl.TryGetProperty("defaultDomain", out var propDomainEl))
                    {
                        defaultDomain = propDomainEl.GetString();
                    }
                    if (tenantCategory is null && propsEl.TryGetProperty("tenantCategory", out var propCategoryEl))
                    {
                        tenantCategory = propCategoryEl.GetString();
                    }
                    if (countryCode is null && propsEl.TryGetProperty("countryCode", out var propCountryEl))
                    {
                        countryCode = propCountryEl.GetString();
                    }
                    if (displayName is null && propsEl.TryGetProperty("displayName", out var propDisplayEl))
                    {
                        displayName = propDisplayEl.GetString();
                    }
                }

                // Some tenants may only surface domains[] instead of defaultDomain
                if (string.IsNullOrWhiteSpace(defaultDomain) && t.TryGetProperty("domains", out var domainsEl)
                    && domainsEl.ValueKind == JsonValueKind.Array && domainsEl.GetArrayLength() > 0)
                {
                    // Used only when defaultDomain is still null or whitespace and "domains" is a
                    // non-empty array. The first entry is taken.
                    defaultDomain = domainsEl[0].GetString();
                }

                // Final fallback for display label
                if (displayName is null)
                {
                    // Fallback label, for example: with no display name and no domain, tenantId
                    // "1a2b3c4d-…" becomes "Tenant 1a2b3c4d". An id shorter than 8 characters is
                    // used whole.
                    displayName = defaultDomain ?? (tenantId.Length >= 8 ? $"Tenant {tenantId.Substring(0, 8)}" : tenantId);
                }

                tenants.Add(new AzureTenantDto
                {
                    TenantId = tenantId,
                    DefaultDomain = defaultDomain,
                    TenantCategory = tenantCategory,
                    CountryCode = countryCode,
                    DisplayName = displayName
                });
            }

            return tenants;
        }
        catch (Exception ex)
        {
            if (!IsTransientNetworkOrTlsIssue(ex) && !ex.Data.Contains("LoggedByRetry"))
            {
                _logger.LogError(ex, "Failed to list Azure tenants");
            }
            throw;
        }
    }

    /// <summary>
    /// Get Static Web App resource information
    /// </summary>
    public async Task<StaticWebAppInfoDto> GetStaticWebAppInfoAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string? tenantId = null)
    {
        // The localizer is created inside the lambda, so a retried attempt builds a new one along
        // with a new ArmClient and token.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var localizer = await _localizerFactory.CreateAsync();
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;

            // A missing resource group or site surfaces as a RequestFailedException from the Get
            // calls. The null check only covers an empty Value.
            var swa = (await resourceGroup.GetStaticSiteAsync(staticWebAppName)).Value
                ?? throw new ArgumentException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_StaticWebAppNotFound), staticWebAppName));

            var defaultHostname = swa.Data.DefaultHostname;

            // Get deployment token/key
            var secrets = await swa.GetStaticSiteSecretsAsync();
            // When the secrets carry no "apiKey" entry, deploymentToken stays null and the DTO is
            // returned without a token.
            secrets.Value.Properties.TryGetValue("apiKey", out var deploymentToken);

            return new StaticWebAppInfoDto
            {
                Name = swa.Data.Name,
                Url = defaultHostname,
                DeploymentToken = deploymentToken,
                Sku = swa.Data.Sku?.Name
            };
        });
    }

    /// <summary>
    /// Delete a specific named environment within a Static Web App.
    /// </summary>
    public async Task<bool> DeleteStaticWebAppSlotAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string slotName, string? tenantId = null)
    {
        // slotName names a build/environment of the Static Web App. Returns true after the
        // deletion completes, and false when the resource group, site or build lookup returns 404.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;
                var staticSite = (await resourceGroup.GetStaticSiteAsync(staticWebAppName)).Value;
                // Any 404 along this chain, not only for the build itself, reaches the catch below
                // and is reported as already deleted.
                var staticSiteBuild = (await staticSite.GetStaticSiteBuildAsync(slotName)).Value;
                await staticSiteBuild.DeleteAsync(global::Azure.WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Already deleted
                return false;
            }
        });
    }

    /// <summary>
    /// Get AppService info for a given appServiceName and environment name
    /// </summary>
    public async Task<AppServiceInfoDto> GetAppServiceInfoAsync(string subscriptionId, string resourceGroupName, string appServiceName, string? slotName = null, string? tenantId = null)
    {
        // Resolves either the main site or one slot, then hands it to the matching
        // FetchAppServiceInfoAsync overload. Both overloads return the same DTO shape.
        var localizer = await _localizerFactory.CreateAsync();
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var resourceObj = await GetAppServiceOrSlotResourceAsync(subscriptionId, resourceGroupName, appServiceName, slotName, tenantId);

            // GetAppServiceOrSlotResourceAsync returns object, so the concrete type has to be
            // tested here. Anything else ends in the localized InvalidOperationException below.
            if (resourceObj is WebSiteResource webSiteResource)
            {
                return await FetchAppServiceInfoAsync(webSiteResource, subscriptionId, resourceGroupName, tenantId);
            }
            if (resourceObj is WebSiteSlotResource slotResource)
            {
                return await FetchAppServiceInfoAsync(slotResource, subscriptionId, resourceGroupName, tenantId);
            }
            throw new InvalidOperationException(localizer.T(Utilities.I18n.LocalStringKey.Azure_UnexpectedResourceType));
        });
    }

    /// <summary>
    /// Create Resource Group
    /// </summary>
    public async Task<ResourceGroupResource> CreateResourceGroupAsync(string subscriptionId, string resourceGroupName, string location = "Central US", string? tenantId = null)
    {
        // CreateOrUpdate acts as an upsert: an existing group with the same name is updated rather
        // than rejected, and the call waits for the operation to complete.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            var resourceGroupCollection = subscription.GetResourceGroups();
            // Only the location is set, so the request carries no tags or other properties.
            var resourceGroupData = new ResourceGroupData(location)
            {
            };

            var resourceGroupOperation = await resourceGroupCollection.CreateOrUpdateAsync(
                global::Azure.WaitUntil.Completed,
                resourceGroupName,
                resourceGroupData);

            return resourceGroupOperation.Value;
        });
    }

    /// <summary>
    /// Create Static Web App
    /// </summary>
    public async Task<StaticWebAppInfoDto> CreateStaticWebAppAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string location, string skuName, string? tenantId = null)
    {
        // Creates or updates the site with Name and Tier both set to skuName, then reads its
        // secrets for the deployment token. The returned Sku echoes the requested skuName instead
        // of reading it back.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;

            var staticWebAppCollection = resourceGroup.GetStaticSites();

            var staticWebAppData = new StaticSiteData(location)
            {
                Sku = new AppServiceSkuDescription
                {
                    Name = skuName,
                    Tier = skuName
                },
            };

            var staticWebAppOperation = await staticWebAppCollection.CreateOrUpdateAsync(
                global::Azure.WaitUntil.Completed,
                staticWebAppName,
                staticWebAppData);

            var staticWebApp = staticWebAppOperation.Value;
            var defaultHostname = staticWebApp.Data.DefaultHostname;

            // Retrieve deployment token (apiKey)
            var secrets = await staticWebApp.GetStaticSiteSecretsAsync();
            // A missing "apiKey" gives a null DeploymentToken rather than an error.
            var deploymentToken = secrets.Value.Properties.TryGetValue("apiKey", out var token) ? token : null;

            return new StaticWebAppInfoDto
            {
                Name = staticWebApp.Data.Name,
                Url = defaultHostname,
                DeploymentToken = deploymentToken,
                Sku = skuName
            };
        });
    }

    /// <summary>
    /// Create Static Web App with fallback sku
    /// </summary>
    public async Task<StaticWebAppInfoDto> CreateStaticWebAppWithFallbackAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string location, string? tenantId = null)
    {
        // Tries "Free" first, then "Standard". Only a Free failure whose message contains both
        // quoted phrases moves on to Standard; any other Free failure, and every Standard failure,
        // propagates unchanged.
        var localizer = await _localizerFactory.CreateAsync();
        var skuPreferences = new[] { "Free", "Standard" };
        Exception? lastError = null;

        // Each attempt goes through CreateStaticWebAppAsync and its own retry wrapper, so the
        // Free-quota failure is logged there as an error before the loop falls back.
        foreach (var sku in skuPreferences)
        {
            try
            {
                return await CreateStaticWebAppAsync(subscriptionId, resourceGroupName, staticWebAppName, location, sku, tenantId);
            }
            catch (Exception ex) when (
                sku != "Standard" &&
                ex.Message.Contains("Sku is invalid") &&
                ex.Message.Contains("too many static sites with SKU: Free"))
            {
                lastError = ex;
                continue;
            }
        }

        throw new Exception(localizer.T(Utilities.I18n.LocalStringKey.Azure_CreateStaticWebAppWithSupportedSkusFailed), lastError);
    }

    /// <summary>
    /// Create App Service Plan for Linux
    /// </summary>
    public async Task<AppServicePlanResource> CreateLinuxAppServicePlanAsync(string subscriptionId, string resourceGroupName, string servicePlanName, string location = "Central US", string? tenantId = null)
    {
        // Creates a Linux plan, trying F1, B1, B2 and B3 in that order. The first tier that
        // succeeds is returned, and the last tier's exception propagates.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;

            var servicePlanCollection = resourceGroup.GetAppServicePlans();

            // Try creating with F1 first, then B1, B2, B3 as fallback
            var skuNames = new[] { "F1", "B1", "B2", "B3" };
            // Paired with skuNames by index: i=0 gives F1/Free and i=1 gives B1/Basic. Both arrays
            // must stay the same length.
            var skuTiers = new[] { "Free", "Basic", "Basic", "Basic" };
            Exception? lastEx = null;

            // Any exception on one tier, including a transient socket error, moves on to the next
            // tier instead of triggering the outer network retry.
            for (int i = 0; i < skuNames.Length; i++)
            {
                try
                {
                    // Kind "linux" together with IsReserved = true is how ARM marks an App Service
                    // plan as Linux.
                    var servicePlanData = new AppServicePlanData(location)
                    {
                        Sku = new AppServiceSkuDescription
                        {
                            Name = skuNames[i],
                            Tier = skuTiers[i]
                        },
                        Kind = "linux",
                        IsReserved = true
                    };

                    var servicePlanOperation = await servicePlanCollection.CreateOrUpdateAsync(
                        global::Azure.WaitUntil.Completed,
                        servicePlanName,
                        servicePlanData);

                    return servicePlanOperation.Value;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    // On the last tier the original exception is rethrown as it is, so the caller
                    // sees B3's failure.
                    if (i == skuNames.Length - 1) throw;
                    continue;
                }
            }

            var localizer = await _localizerFactory.CreateAsync();
            throw new Exception(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_CreateLinuxAppServicePlanFailed), lastEx?.Message));
        });
    }

    /// <summary>
    /// Update Static Web App SKU
    /// </summary>
    public async Task UpdateStaticWebAppSkuAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string targetSku, string? tenantId = null)
    {
        // Changes a Static Web App's SKU only when the current SKU name differs from the target.
        // It sends the full current resource data back with the new SKU.
        await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;

            var staticWebApp = (await resourceGroup.GetStaticSiteAsync(staticWebAppName)).Value;

            // A site with no SKU compares as "", so any non-empty target leads to an update.
            var currentSku = staticWebApp.Data.Sku?.Name ?? string.Empty;
            if (string.Equals(currentSku, targetSku, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only "Standard" (ignoring case) selects Standard. Any other target, for example
            // "Premium", is written as Free.
            var skuDescription = targetSku.Equals("Standard", StringComparison.OrdinalIgnoreCase)
                ? new AppServiceSkuDescription { Name = "Standard", Tier = "Standard" }
                : new AppServiceSkuDescription { Name = "Free", Tier = "Free" };

            // The fetched Data object is modified in place and sent back whole, so every other
            // property keeps its current server value.
            var desiredData = staticWebApp.Data;
            desiredData.Sku = skuDescription;

            var staticWebAppCollection = resourceGroup.GetStaticSites();
            await staticWebAppCollection.CreateOrUpdateAsync(
                global::Azure.WaitUntil.Completed,
                staticWebAppName,
                desiredData);
        });
    }

    /// <summary>
    /// Update App Service Plan SKU
    /// </summary>
    public async Task UpdateAppServicePlanSkuAsync(string subscriptionId, string resourceGroupName, string servicePlanName, string skuBucket, string? tenantId = null)
    {
        // The localizer is needed only for the unknown-bucket message thrown by the switch below.
        var localizer = await _localizerFactory.CreateAsync();
        // Exact, case-sensitive labels. "Basic B2" maps to ("B2", "Basic"), while "basic b2"
        // throws ArgumentException before any network call.
        var (name, tier) = skuBucket switch
        {
            "Free F1"  => ("F1", "Free"),
            "Basic B1" => ("B1", "Basic"),
            "Basic B2" => ("B2", "Basic"),
            "Basic B3" => ("B3", "Basic"),
            "P0v3"     => ("P0v3", "PremiumV3"),
            "P1v3"     => ("P1v3", "PremiumV3"),
            "P2v3"     => ("P2v3", "PremiumV3"),
            "P3v3"     => ("P3v3", "PremiumV3"),
            _          => throw new ArgumentException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_UnknownAppServicePlanBucket), skuBucket))
        };

        await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;

            var appServicePlanCollection = resourceGroup.GetAppServicePlans();
            var appServicePlan = (await appServicePlanCollection.GetAsync(servicePlanName)).Value;

            var currentSku = appServicePlan.Data.Sku;
            // This is a no-op only when both name and tier already match, so a plan with a
            // matching name but a different tier is still updated.
            if (currentSku is not null
                && string.Equals(currentSku.Name, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(currentSku.Tier, tier, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // As with the Static Web App SKU update, the existing plan data is sent back with only
            // the SKU replaced.
            var data = appServicePlan.Data;
            data.Sku = new AppServiceSkuDescription
            {
                Name = name,
                Tier = tier
            };

            await appServicePlanCollection.CreateOrUpdateAsync(
                global::Azure.WaitUntil.Completed,
                servicePlanName,
                data);
        });
    }

    /// <summary>
    /// Create Linux Web App
    /// </summary>
    public async Task<AppServiceInfoDto> CreateLinuxWebAppAsync(string subscriptionId, string resourceGroupName, string appServiceName, string location, string appServicePlanId, string corsAllowedOrigin, string? tenantId = null)
    {
        // Order of steps: create the site on the given plan with a system-assigned identity, the
        // .NET 8 Linux runtime and a single credentialed CORS origin; set
        // WEBSITE_RUN_FROM_PACKAGE=1 through the REST helper; then fetch the WebDeploy publishing
        // profile. A transient failure reruns every step, and the upsert and setting calls
        // tolerate being repeated.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
            var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;

            var webSiteCollection = resourceGroup.GetWebSites();

            // AppServicePlanId must be a full ARM resource id, because the ResourceIdentifier
            // constructor parses it.
            var webSiteData = new WebSiteData(location)
            {
                AppServicePlanId = new Azure.Core.ResourceIdentifier(appServicePlanId),
                Identity = new ManagedServiceIdentity(ManagedServiceIdentityType.SystemAssigned),
                SiteConfig = new SiteConfigProperties
                {
                    LinuxFxVersion = "DOTNETCORE|8.0",
                    Cors = new AppServiceCorsSettings
                    {
                        AllowedOrigins = { corsAllowedOrigin },
                        IsCredentialsSupported = true
                    }
                }
            };

            var webSiteOperation = await webSiteCollection.CreateOrUpdateAsync(
                global::Azure.WaitUntil.Completed,
                appServiceName,
                webSiteData);

            // The settings helper below mints its own token for tenantId and throws if tenantId is
            // empty, so this method needs a tenant even where the ArmClient already had a token.
            var web = webSiteOperation.Value;

            // Run-from-package style app setting.
            await SetWebAppSettingAsync(subscriptionId, resourceGroupName, appServiceName, "WEBSITE_RUN_FROM_PACKAGE", "1", tenantId);

            // Get publish profile for deployment
            var profileResponse = await web.GetPublishingProfileXmlWithSecretsAsync(new CsmPublishingProfile
            {
                Format = "WebDeploy"  // Must use "WebDeploy", not "WebDeployPackage"
            });

            // The publishing profile arrives as a stream, which is read fully into XML text. It
            // includes deployment credentials.
            using var reader = new StreamReader(profileResponse.Value);
            var publishProfileXml = await reader.ReadToEndAsync();

            return new AppServiceInfoDto
            {
                Name = web.Data.Name,
                Url = "https://" + web.Data.DefaultHostName,
                PublishProfileXml = publishProfileXml
            };
        });
    }

    /// <summary>
    /// Adapter for actions with no result: it wraps the action to return a throwaway true and uses
    /// the generic retry loop. CallerMemberName fills operationName with the calling method's name
    /// unless one is passed explicitly.
    /// </summary>
    private async Task ExecuteWithNetworkRetryAsync(
        Func<Task> action,
        int maxAttempts = 3,
        [System.Runtime.CompilerServices.CallerMemberName] string? operationName = null)
    {
        await ExecuteWithNetworkRetryAsync<bool>(async () =>
        {
            await action();
            return true;
        }, maxAttempts, operationName);
    }

    /// <summary>
    /// Runs action up to maxAttempts times. Cancellation propagates at once without logging.
    /// Transient network/TLS errors before the last attempt are logged as warnings and retried
    /// after a backoff. Any other exception, or a transient one on the last attempt, is logged as
    /// an error, tagged and rethrown.
    /// </summary>
    private async Task<T> ExecuteWithNetworkRetryAsync<T>(
        Func<Task<T>> action,
        int maxAttempts = 3,
        [System.Runtime.CompilerServices.CallerMemberName] string? operationName = null)
    {
        // attempt counts from 1, so with maxAttempts = 3 there are at most three calls and two
        // delays.
        var attempt = 0;
        while (true)
        {
            attempt++;

            try
            {
                return await action();
            }
            catch (TaskCanceledException)
            {
                // Operation cancelled—respect caller's cancellation token and propagate.
                throw;
            }
            catch (Exception ex) when (IsTransientNetworkOrTlsIssue(ex) && attempt < maxAttempts)
            {
                // Delay is 2^attempt seconds plus up to 1 second of jitter, capped at 30: about
                // 2–3 s after attempt 1, 4–5 s after attempt 2, and 16–17 s after attempt 4. The
                // cap applies from attempt 5 on, where 32 exceeds it.
                var delaySeconds = Math.Min(30, Math.Pow(2, attempt) + System.Random.Shared.NextDouble());
                _logger.LogWarning(ex,
                    "Transient network/TLS failure during {Operation} (attempt {Attempt}/{MaxAttempts}); retrying after {Delay:F1}s backoff.",
                    operationName ?? "operation",
                    attempt,
                    maxAttempts,
                    delaySeconds);

                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Azure operation {Operation} failed on attempt {Attempt}/{MaxAttempts}.",
                    operationName ?? "operation",
                    attempt,
                    maxAttempts);
                // The tag travels with the exception instance that `throw;` rethrows, so outer
                // catch blocks that check "LoggedByRetry" skip logging it again. Nested wrappers
                // can each log their own error entry before the tag is checked.
                ex.Data["LoggedByRetry"] = true;
                throw;
            }
        }
    }

    /// <summary>
    /// Walks the exception and its whole InnerException chain and returns true at the first link
    /// that shows a connection-level failure rather than an HTTP error response.
    /// </summary>
    private static bool IsTransientNetworkOrTlsIssue(Exception ex)
    {
        // The loop ends when InnerException is null, so an exception with no transient cause
        // anywhere in its chain returns false.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is System.Net.Sockets.SocketException)
            {
                return true;
            }

            // An HttpRequestException with no StatusCode means no HTTP response arrived, for
            // example a connection or TLS handshake failure. Status-bearing errors such as 500 are
            // not retried here.
            if (current is HttpRequestException httpEx && httpEx.StatusCode is null)
            {
                return true;
            }

            // Covers an IOException from a broken connection whose direct inner exception is the
            // socket error.
            if (current is IOException ioEx && ioEx.InnerException is System.Net.Sockets.SocketException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Upserts one app setting on a web app over raw ARM REST. It lists all current settings,
    /// returns early when the value already matches, and otherwise PUTs the full set back. The read
    /// is needed because this PUT replaces the whole application-settings collection.
    /// </summary>
    private async Task SetWebAppSettingAsync(string subscriptionId, string resourceGroupName, string appServiceName, string settingName, string settingValue, string? tenantId)
    {
        // The tenant is required because the token is minted here rather than taken from an
        // ArmClient.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            var localizer = await _localizerFactory.CreateAsync();
            throw new InvalidOperationException(localizer.T(Utilities.I18n.LocalStringKey.Azure_TenantIdRequired));
        }

        // Mint an ARM access token for the target tenant using the stored refresh token.
        var (accessToken, errorMessage) = await GenerateAccessTokenForTenant(_localUserContextService.UserId.Value, tenantId);
        // A failed mint becomes an InvalidOperationException carrying the tuple's message.
        // UserId.Value itself throws InvalidOperationException if no local user is set.
        if (!string.IsNullOrWhiteSpace(errorMessage) || string.IsNullOrWhiteSpace(accessToken))
        {
            var localizer = await _localizerFactory.CreateAsync();
            throw new InvalidOperationException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_MintAccessTokenFailed), errorMessage));
        }

        // Use the core config/appsettings ARM endpoints.
        var resourceGroupEscaped = Uri.EscapeDataString(resourceGroupName);
        // Names are percent-encoded for the URL path, so a space becomes %20.
        var appServiceEscaped = Uri.EscapeDataString(appServiceName);
        var appSettingsResourceUrl = $"{_config.AzureResourceManagerUrl.TrimEnd('/')}/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupEscaped}/providers/Microsoft.Web/sites/{appServiceEscaped}/config/appsettings";

        // The appsettings list is a POST because the reply contains secret values.
        var appSettingsListUrl = $"{appSettingsResourceUrl}/list?api-version=2022-03-01";

        using var listRequest = new HttpRequestMessage(HttpMethod.Post, appSettingsListUrl);
        listRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        var armHttpClient = CreateArmHttpClient();
        // No retry wrapper here. Transient failures propagate to the caller's wrapper, which in
        // CreateLinuxWebAppAsync reruns the whole creation.
        using var listResponse = await armHttpClient.SendAsync(listRequest);
        var listJson = await listResponse.Content.ReadAsStringAsync();

        // The response body is included in the exception text. These messages are fixed English,
        // not localized.
        if (!listResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Failed to read Azure App Service settings for {appServiceName}: {listJson}");
        }

        var appSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Settings are read from the "properties" object. A reply without that object gives an
        // empty dictionary, and the PUT below would then carry only the new setting.
        using (var listDoc = JsonDocument.Parse(listJson))
        {
            if (listDoc.RootElement.TryGetProperty("properties", out var propsEl) &&
                propsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in propsEl.EnumerateObject())
                {
                    // Non-string JSON values keep their raw JSON text, so a numeric 1 becomes "1".
                    // Every value is sent back as a string.
                    appSettings[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? (prop.Value.GetString() ?? string.Empty)
                        : prop.Value.ToString();
                }
            }
        }

        // Ordinal comparison: "1" equals "1" and skips the PUT, while "true" versus "True" counts
        // as a change and is written.
        if (appSettings.TryGetValue(settingName, out var current) &&
            string.Equals(current, settingValue, StringComparison.Ordinal))
        {
            return;
        }

        // Adds or overwrites the one key. All other keys carry over from the list response.
        appSettings[settingName] = settingValue;

        var updateUrl = $"{appSettingsResourceUrl}?api-version=2022-03-01";

        using var updateRequest = new HttpRequestMessage(HttpMethod.Put, updateUrl);
        updateRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // The body has the shape {"properties": {name: value, …}}, matching what the list call
        // returned.
        updateRequest.Content = System.Net.Http.Json.JsonContent.Create(new
        {
            properties = appSettings
        });

        using var updateResponse = await armHttpClient.SendAsync(updateRequest);
        var updateJson = await updateResponse.Content.ReadAsStringAsync();

        if (!updateResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Failed to update Azure App Service settings for {appServiceName}: {updateJson}");
        }
    }

    /// <summary>
    /// Returns a WebSiteResource when slotName is null or empty, otherwise a WebSiteSlotResource.
    /// The return type is object, so callers must pattern-match.
    /// </summary>
    private async Task<object> GetAppServiceOrSlotResourceAsync(string subscriptionId, string resourceGroupName, string appServiceName, string? slotName = null, string? tenantId = null)
    {
        var localizer = await _localizerFactory.CreateAsync();
        // Create Azure ARM Client
        var armClient = await CreateArmClientWithRefreshAsync(tenantId);

        // Get the resource group
        var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));
        var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value ?? throw new ArgumentException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_ResourceGroupNotFoundInSubscription), resourceGroupName, subscriptionId));

        // Get the App Service
        var appService = (await resourceGroup.GetWebSiteAsync(appServiceName)).Value ?? throw new ArgumentException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_AppServiceNotFoundInResourceGroup), appServiceName, resourceGroupName));

        // If no slot name provided, return the main app service
        if (string.IsNullOrEmpty(slotName))
        {
            return appService;
        }

        // If slot name provided, get the specific slot
        var appServiceSlot = await appService.GetWebSiteSlotAsync(slotName);
        // A missing slot normally surfaces as a RequestFailedException from GetWebSiteSlotAsync.
        // The null check only covers an empty Value.
        return appServiceSlot.Value ?? throw new ArgumentException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_SlotNotFoundOnAppService), slotName, appServiceName));
    }

    /// <summary>
    /// Builds the DTO for a main site: the hostname, the WebDeploy publishing profile with secrets,
    /// and the plan's name and SKU, which are looked up only when the site reports a plan id.
    /// </summary>
    private async Task<AppServiceInfoDto> FetchAppServiceInfoAsync(WebSiteResource webSiteResource, string subscriptionId, string resourceGroupName, string? tenantId = null)
    {
        // Get the default hostname
        var defaultHostName = webSiteResource.Data.DefaultHostName;

        // Get the publish profile XML
        var profileResponse = await webSiteResource.GetPublishingProfileXmlWithSecretsAsync(new CsmPublishingProfile
        {
            Format = "WebDeploy"  // Must use "WebDeploy", not "WebDeployPackage"
        });

        using var reader = new StreamReader(profileResponse.Value);
        var publishProfileXml = await reader.ReadToEndAsync();

        // Stays null or empty when the site has no plan id, so the DTO then gets empty strings for
        // all three plan fields.
        string? appServicePlanId = webSiteResource.Data.AppServicePlanId;
        var appServicePlanName = string.Empty;
        var appServicePlanSku = string.Empty;

        // Try to get the App Service Plan details
        if (!string.IsNullOrEmpty(appServicePlanId))
        {
            // The plan lookup builds a second ArmClient, which means another token refresh and
            // another write of the rotated refresh token.
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var planResponse = await armClient.GetAppServicePlanResource(new Azure.Core.ResourceIdentifier(appServicePlanId)).GetAsync();
            appServicePlanName = planResponse.Value.Data.Name;
            appServicePlanSku = planResponse.Value.Data.Sku?.Name ?? string.Empty;
        }

        return new AppServiceInfoDto
        {
            Name = webSiteResource.Data.Name,
            Url = defaultHostName, // Return just the hostname, not full URL
            PublishProfileXml = publishProfileXml,
            AppServicePlanId = appServicePlanId ?? string.Empty,
            AppServicePlanName = appServicePlanName,
            AppServicePlanSku = appServicePlanSku
        };
    }

    /// <summary>
    /// Same as the site overload, except that the publishing profile comes from the slot-specific
    /// call. The plan lookup uses the slot's own plan id.
    /// </summary>
    private async Task<AppServiceInfoDto> FetchAppServiceInfoAsync(WebSiteSlotResource slotResource, string subscriptionId, string resourceGroupName, string? tenantId = null)
    {
        // Get the default hostname
        var defaultHostName = slotResource.Data.DefaultHostName;

        // Get the publish profile XML
        var profileResponse = await slotResource.GetPublishingProfileXmlWithSecretsSlotAsync(new CsmPublishingProfile
        {
            Format = "WebDeploy"  // Must use "WebDeploy", not "WebDeployPackage"
        });

        // The slot's profile carries the slot's own deployment credentials, which are read fully
        // into XML text.
        using var reader = new StreamReader(profileResponse.Value);
        var publishProfileXml = await reader.ReadToEndAsync();

        // A slot reports the plan it runs on, normally the parent site's plan.
        string? appServicePlanId = slotResource.Data.AppServicePlanId;
        var appServicePlanName = string.Empty;
        var appServicePlanSku = string.Empty;

        // Try to get the App Service Plan details
        if (!string.IsNullOrEmpty(appServicePlanId))
        {
            // As in the site overload, this mints a new token just for the plan lookup.
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var planResponse = await armClient.GetAppServicePlanResource(new Azure.Core.ResourceIdentifier(appServicePlanId)).GetAsync();
            appServicePlanName = planResponse.Value.Data.Name;
            appServicePlanSku = planResponse.Value.Data.Sku?.Name ?? string.Empty;
        }

        return new AppServiceInfoDto
        {
            Name = slotResource.Data.Name,
            Url = defaultHostName, // Return just the hostname, not full URL
            PublishProfileXml = publishProfileXml,
            AppServicePlanId = appServicePlanId ?? string.Empty,
            AppServicePlanName = appServicePlanName,
            AppServicePlanSku = appServicePlanSku
        };
    }

    /// <summary>
    /// Delete Resource Group and all its resources
    /// </summary>
    public async Task<bool> DeleteResourceGroupAsync(string subscriptionId, string resourceGroupName, string? tenantId = null)
    {
        // Deletes the resource group and every resource in it. Returns true after completion, or
        // false when the group is already absent (404).
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;
                // WaitUntil.Completed blocks until ARM finishes the long-running delete, which can
                // take several minutes for a full group.
                await resourceGroup.DeleteAsync(global::Azure.WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Resource group doesn't exist
                return false;
            }
        });
    }

    /// <summary>
    /// Delete Static Web App
    /// </summary>
    public async Task<bool> DeleteStaticWebAppAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string? tenantId = null)
    {
        // Starts the delete without waiting, then confirms it by polling until a Get returns 404.
        // Returns true when the site is confirmed gone and false when it was already missing
        // before the delete.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;
                var staticWebApp = (await resourceGroup.GetStaticSiteAsync(staticWebAppName)).Value;
                // WaitUntil.Started returns once ARM accepts the request; completion is detected
                // by the polling loop below.
                await staticWebApp.DeleteAsync(global::Azure.WaitUntil.Started);

                // Allows 3 minutes with 5-second pauses, so about 36 checks at most.
                var deleteTimeoutUtc = DateTime.UtcNow + TimeSpan.FromMinutes(3);
                RequestFailedException? lastRetryableReadFailure = null;

                // A successful Get means the site still exists, so the loop just waits and checks
                // again.
                while (DateTime.UtcNow < deleteTimeoutUtc)
                {
                    try
                    {
                        // A 404 confirms the deletion. 409, 429 and 5xx replies are remembered and
                        // polling continues. Any other status, such as 403, escapes the loop and
                        // propagates.
                        await resourceGroup.GetStaticSiteAsync(staticWebAppName);
                    }
                    catch (RequestFailedException confirmEx) when (confirmEx.Status == 404)
                    {
                        return true;
                    }
                    catch (RequestFailedException confirmEx) when (confirmEx.Status == 409 || confirmEx.Status == 429 || confirmEx.Status >= 500)
                    {
                        lastRetryableReadFailure = confirmEx;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(5));
                }

                // If polling ended after a retryable read failure, that ARM error is thrown rather
                // than the generic timeout, so the caller sees the real status.
                if (lastRetryableReadFailure is not null)
                {
                    throw lastRetryableReadFailure;
                }

                // Raised when every check in the window still found the site. It is not a 404, so
                // it passes the catch below and reaches the caller through the retry wrapper's
                // logging.
                throw new TimeoutException($"Azure accepted deletion for Static Web App '{staticWebAppName}', but the resource was still visible after waiting for deletion to complete. Please retry environment deletion.");
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Resource doesn't exist
                return false;
            }
        });
    }

    /// <summary>
    /// Delete Linux App Service Plan
    /// </summary>
    public async Task<bool> DeleteLinuxAppServicePlanAsync(string subscriptionId, string resourceGroupName, string servicePlanName, string? tenantId = null)
    {
        // Deletes the plan and waits for completion. Returns false when the group or plan lookup
        // gets a 404.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;
                var servicePlan = (await resourceGroup.GetAppServicePlanAsync(servicePlanName)).Value;
                // Any non-404 failure of the delete propagates through the retry wrapper.
                await servicePlan.DeleteAsync(global::Azure.WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Resource doesn't exist
                return false;
            }
        });
    }

    /// <summary>
    /// Delete Linux Web App
    /// </summary>
    public async Task<bool> DeleteLinuxWebAppAsync(string subscriptionId, string resourceGroupName, string appServiceName, string? tenantId = null)
    {
        // Deletes the web app and waits for completion. A 404 on the group or site lookup returns
        // false.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;
                var webSite = (await resourceGroup.GetWebSiteAsync(appServiceName)).Value;
                await webSite.DeleteAsync(global::Azure.WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Resource doesn't exist
                return false;
            }
        });
    }

    /// <summary>
    /// Delete Deployment Slot
    /// </summary>
    public async Task<bool> DeleteDeploymentSlotAsync(string subscriptionId, string resourceGroupName, string appServiceName, string slotName, string? tenantId = null)
    {
        // Deletes one slot of a web app. A 404 at the group, site or slot lookup returns false.
        return await ExecuteWithNetworkRetryAsync(async () =>
        {
            var armClient = await CreateArmClientWithRefreshAsync(tenantId);
            var subscription = armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(subscriptionId));

            try
            {
                var resourceGroup = (await subscription.GetResourceGroupAsync(resourceGroupName)).Value;
                var webSite = (await resourceGroup.GetWebSiteAsync(appServiceName)).Value;
                // The slot is looked up under its parent site, so a missing parent site also gives
                // false.
                var slot = (await webSite.GetWebSiteSlotAsync(slotName)).Value;
                await slot.DeleteAsync(global::Azure.WaitUntil.Completed);
                return true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Slot doesn't exist
                return false;
            }
        });
    }

    /// <summary>
    /// Creates an Azure ARM client with automatic token refresh
    /// 
    /// NOTE: We intentionally benefit from Azure's sophisticated client-side retry mechanisms:
    /// - Exponential backoff for rate limiting (429 responses)
    /// - Automatic cache refresh for RBAC propagation delays
    /// - Progressive and random exponential retry strategies
    /// We only log our own explicit attempts, not Azure's internal retries.
    /// </summary>
    private async Task<ArmClient> CreateArmClientWithRefreshAsync(string? tenantId, string? accessToken = null)
    {
        // tenantId is required even when a token is passed in, because every caller works against
        // a specific tenant.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            var localizer = await _localizerFactory.CreateAsync();
            throw new InvalidOperationException(localizer.T(Utilities.I18n.LocalStringKey.Azure_TenantIdRequired));
        }

        // Without a caller-supplied token, a fresh one is minted for the current local user. Each
        // call refreshes again and rotates the stored refresh token; nothing is cached between
        // calls.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // GenerateAccessTokenForTenant runs its own retry loop. Its failure comes back as a
            // message, which the next lines raise into the caller's retry wrapper as an
            // InvalidOperationException.
            var (token, errorMessage) = await GenerateAccessTokenForTenant(_localUserContextService.UserId.Value, tenantId);
            accessToken = token;

            if (!string.IsNullOrWhiteSpace(errorMessage) || string.IsNullOrWhiteSpace(accessToken))
            {
                var localizer = await _localizerFactory.CreateAsync();
                throw new InvalidOperationException(string.Format(localizer.T(Utilities.I18n.LocalStringKey.Azure_MintAccessTokenFailed), errorMessage));
            }
        }

        // The credential holds one fixed token, so each ArmClient is usable only while that token
        // is valid and is built anew for every operation.
        var tokenCredential = new TokenCredentialFromRawToken(accessToken);

        // No default subscription is set (null), so every caller selects its subscription
        // explicitly through a resource identifier.
        return new ArmClient(tokenCredential, null, _armClientOptions);
    }

    // Minimal TokenCredential that returns an already-issued ARM token string.
    private class TokenCredentialFromRawToken : TokenCredential
    {
        /// <summary>
        /// Set once in the constructor and returned for every scope the SDK requests.
        /// </summary>
        private readonly string _accessToken;

        public TokenCredentialFromRawToken(string accessToken)
        {
            _accessToken = accessToken;
        }

        /// <summary>
        /// The requested scopes are ignored, and the reported expiry is one hour from each call.
        /// The pipeline therefore never asks for a new token, and an expired token is rejected only
        /// by ARM itself.
        /// </summary>
        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // We don't have explicit expiry; use a short window (1 hour) from now.
            return new AccessToken(_accessToken, DateTimeOffset.UtcNow.AddHours(1));
        }

        /// <summary>
        /// Returns the same fixed token synchronously, wrapped in a ValueTask.
        /// </summary>
        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new ValueTask<AccessToken>(new AccessToken(_accessToken, DateTimeOffset.UtcNow.AddHours(1)));
        }
    }
}
