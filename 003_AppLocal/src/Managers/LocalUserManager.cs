/*
 * Builds Azure sign-in URLs that use PKCE, completes the OAuth callback and lists the tenants and
 * subscriptions it reaches, re-checks access to a tenant from stored tokens, keeps a Supabase
 * personal access token to list and create organizations, and signs up new users through the cloud
 * service. Both authorize-URL methods put a state, verifier and optional tenant into
 * OAuthStateStore, which ExchangeAzureOAuthCallbackAsync reads back by the state in the redirect.
 * So a URL method must run before the exchange for the same login. Refresh tokens saved per tenant
 * during the exchange are what EnsureAzureAccessAsync later relies on. Apart from the URL
 * builders, each method turns exceptions raised after its localizer is created into an
 * unsuccessful result DTO rather than throwing.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Dto;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using System.Web;
using System.IdentityModel.Tokens.Jwt;

namespace App.Local.Managers;

/// <summary>
/// Each public method returns a result DTO. Every method except NewUserSignUp carries
/// RequireAuthenticated and reads the current user id or language preference from
/// _userContextService.
/// </summary>
public class LocalUserManager : IManagerService
{

    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalAppConfiguration _config;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalUserContextService _userContextService;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalUserManager> _logger;
    private readonly SupabaseEngine _supabaseEngine;
    private readonly LocalSupabaseApiAccessor _localSupabaseApiAccessor;
    private readonly LocalizerFactory _localizerFactory;

    /// <summary>
    /// Space-separated scope list sent as the scope parameter. offline_access is the scope that
    /// asks the identity platform for a refresh token, and the exchange depends on that token to
    /// reach tenants other than the one signed in to.
    /// </summary>
    private const string AzureScope = "https://management.azure.com/.default offline_access";

    public LocalUserManager(AzureSdkAccessor azureSdkAccessor, LocalAppConfiguration config, CloudServiceAccessor cloudServiceAccessor, LocalUserContextService userContextService, Microsoft.Extensions.Logging.ILogger<LocalUserManager> logger, SupabaseEngine supabaseEngine, LocalSupabaseApiAccessor localSupabaseApiAccessor, LocalizerFactory localizerFactory)
    {

        _azureSdkAccessor = azureSdkAccessor;
        _config = config;
        _cloudServiceAccessor = cloudServiceAccessor;
        _userContextService = userContextService;
        _logger = logger;
        _supabaseEngine = supabaseEngine;
        _localSupabaseApiAccessor = localSupabaseApiAccessor;
        _localizerFactory = localizerFactory;
    }

    // Generates PKCE code verifier and challenge (RFC 7636)
    private (string verifier, string challenge) GeneratePkcePair()
    {
        // Use a 32-byte (256-bit) random verifier -> Base64Url encode without padding
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        // 32 bytes encode to 44 Base64 characters, including one '=' of padding. Trimming it and
        // swapping '+' and '/' for '-' and '_' gives a 43-character URL-safe verifier, which is
        // within the 43 to 128 characters PKCE allows.
        var verifier = Convert.ToBase64String(bytes).TrimEnd('=').Replace("+", "-").Replace("/", "_");

        using var sha256 = SHA256.Create();
        // The challenge is the SHA-256 of the verifier's ASCII text. That matches the S256 method
        // declared in the query, so the token endpoint can check the verifier sent at exchange
        // time against it.
        var challengeBytes = sha256.ComputeHash(Encoding.ASCII.GetBytes(verifier));
        // The 32-byte hash is encoded the same way as the verifier, which also yields 43
        // characters.
        var challenge = Convert.ToBase64String(challengeBytes).TrimEnd('=').Replace("+", "-").Replace("/", "_");
        return (verifier, challenge);
    }

    private static string GenerateState()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the state needs no escaping in
        // the query string. It is the key that links the callback back to its stored verifier.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Maps the user's language to the ui_locales value for the sign-in page. For example, Spanish
    /// gives "es". Any other enum value gives null, and the caller then leaves the parameter out.
    /// </summary>
    private static string? GetAzureUiLocales(LanguagePreference languagePreference)
    {
        return languagePreference switch
        {
            LanguagePreference.Chinese => "zh-CN",
            LanguagePreference.English => "en",
            LanguagePreference.Spanish => "es",
            _ => null
        };
    }

    /// <summary>
    /// Same mapping, but to the market tags sent as mkt. English gives "en-US" here, where
    /// GetAzureUiLocales gives "en".
    /// </summary>
    private static string? GetAzureMarket(LanguagePreference languagePreference)
    {
        return languagePreference switch
        {
            LanguagePreference.Chinese => "zh-CN",
            LanguagePreference.English => "en-US",
            LanguagePreference.Spanish => "es-ES",
            _ => null
        };
    }

    [RequireAuthenticated]
    public Task<GetAzureAuthUrlResponseDto> GetAzureAuthUrlAsync()
    {
        var (verifier, challenge) = GeneratePkcePair();
        var state = GenerateState();
        // Stores the verifier under the state so the callback can send it with the code. The null
        // tenant makes the exchange treat every tenant it finds as one that needs a token from the
        // refresh token.
        OAuthStateStore.Set(state, verifier, null);
        var clientId = _config.AzureOAuthClientId;
        var redirectUri = _config.AzureOAuthRedirectUri;
        // Parsing an empty string gives a collection whose ToString URL-encodes the keys and
        // values. Interpolating it below therefore produces a correctly escaped query.
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["client_id"] = clientId;
        query["response_type"] = "code";
        query["redirect_uri"] = redirectUri;
        query["response_mode"] = "query";
        query["scope"] = AzureScope;
        // prompt=login asks the identity platform for fresh credentials instead of reusing an
        // existing browser session.
        query["prompt"] = "login";
        query["code_challenge"] = challenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;

        // When no language preference is set, English is used, so both locale parameters are added
        // in that case as well.
        var uiLocales = GetAzureUiLocales(_userContextService.LanguagePreference ?? LanguagePreference.English);
        if (!string.IsNullOrWhiteSpace(uiLocales))
        {
            query["ui_locales"] = uiLocales;
        }

        var market = GetAzureMarket(_userContextService.LanguagePreference ?? LanguagePreference.English);
        if (!string.IsNullOrWhiteSpace(market))
        {
            query["mkt"] = market;
        }

        // Trimming a trailing slash from the configured base avoids a double slash before the
        // path. The "common" authority lets an account from any tenant sign in.
        var url = $"{_config.AzureLoginBaseUrl.TrimEnd('/')}/common/oauth2/v2.0/authorize?{query}";
        return Task.FromResult(new GetAzureAuthUrlResponseDto
        {
            Url = url
        });
    }

    /// <summary>
    /// Gets an Azure authorize URL forcing the specified tenant (reauthentication to that tenant).
    /// </summary>
    [RequireAuthenticated]
    public Task<GetAzureAuthUrlResponseDto> GetAzureAuthUrlForTenantAsync(GetAzureAuthUrlForTenantRequestDto request)
    {
        // A null request gives a null tenant id. The method then behaves like GetAzureAuthUrlAsync
        // and uses the "common" authority.
        var tenantId = request?.TenantId;
        var (verifier, challenge) = GeneratePkcePair();
        var state = GenerateState();
        // The tenant is stored alongside the verifier. The exchange later narrows the tenant list
        // to it and reuses the first access token for it.
        OAuthStateStore.Set(state, verifier, tenantId);
        var clientId = _config.AzureOAuthClientId;
        var redirectUri = _config.AzureOAuthRedirectUri;
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["client_id"] = clientId;
        query["response_type"] = "code";
        query["redirect_uri"] = redirectUri;
        query["response_mode"] = "query";
        query["scope"] = AzureScope;
        query["prompt"] = "login";
        query["code_challenge"] = challenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;

        var uiLocales = GetAzureUiLocales(_userContextService.LanguagePreference ?? LanguagePreference.English);
        if (!string.IsNullOrWhiteSpace(uiLocales))
        {
            query["ui_locales"] = uiLocales;
        }

        var market = GetAzureMarket(_userContextService.LanguagePreference ?? LanguagePreference.English);
        if (!string.IsNullOrWhiteSpace(market))
        {
            query["mkt"] = market;
        }

        // A blank tenant falls back to "common". Otherwise the authorize path names the tenant,
        // for example "/{tenantId}/oauth2/v2.0/authorize".
        var authority = string.IsNullOrWhiteSpace(tenantId) ? "common" : tenantId;
        var url = $"{_config.AzureLoginBaseUrl.TrimEnd('/')}/{authority}/oauth2/v2.0/authorize?{query}";
        return Task.FromResult(new GetAzureAuthUrlResponseDto
        {
            Url = url
        });
    }



    /// <summary>
    /// Exchanges OAuth callback URL to obtain access/refresh tokens and enumerates the subscriptions of each tenant.
    /// </summary>
    [RequireAuthenticated]
    public async Task<AuthenticateAzureResponseDto> ExchangeAzureOAuthCallbackAsync(AzureOAuthCallbackRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        // The response starts out unsuccessful, with an empty subscription list. Every early
        // return below keeps Success false and only replaces Message.
        var responseDto = new AuthenticateAzureResponseDto { Success = false, Message = localizer.T(LocalStringKey.User_AzureOAuthTokenExchangeNotCompleted), Subscriptions = new List<SubscriptionDto>() };
        try
        {
            // A CallbackUrl that is not an absolute URI makes this constructor throw. The outer
            // catch reports that through the formatted exception message.
            var uri = new Uri(request.CallbackUrl);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            var code = queryParams["code"];
            var state = queryParams["state"];
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
            {
                responseDto.Message = localizer.T(LocalStringKey.User_AzureCallbackMissingCodeOrState);
                return responseDto;
            }

            // The stored entry is looked up by the state returned in the redirect. If there is no
            // match, the exchange stops before any token request, and the verifier and tenant
            // chosen when the URL was built are recovered only on a match.
            if (!OAuthStateStore.TryConsume(state, out var codeVerifier, out var tenantFromAuth))
            {
                responseDto.Message = localizer.T(LocalStringKey.User_AuthorizationStateInvalidOrExpired);
                return responseDto;
            }

            // Exchange code for home tenant access and refresh tokens
            var (succeeded, message, idToken, accessToken, refreshToken) = await _azureSdkAccessor.ExchangeOAuthCodeForTokenAsync(request.CallbackUrl, codeVerifier, tenantFromAuth);
            if (!succeeded)
            {
                responseDto.Message = message;
                return responseDto;
            }

            // Update Microsoft account info for the current user with the Microsoft id
            var currentUserId = _userContextService.UserId.ToString();
            var microsoftId = string.Empty;
            if (!string.IsNullOrWhiteSpace(idToken))
            {
                // The id token is parsed as a JWT; anything that is not a
                // readable token leaves microsoftId empty, and that empty id is still sent to the
                // cloud update below.
                var tokenHandler = new JwtSecurityTokenHandler();
                if (tokenHandler.CanReadToken(idToken))
                {
                    var jwtIdToken = tokenHandler.ReadJwtToken(idToken);
                    // oid is the object id in AAD, sub is a pairwise subject id
                    microsoftId = jwtIdToken.Claims.FirstOrDefault(c => c.Type == "oid")?.Value
                                   ?? jwtIdToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value
                                   ?? string.Empty;
                }
            }
            var updateDto = new UpdateMicrosoftAccountInfoRequestDto
            {
                UserId = currentUserId,
                MicrosoftId = microsoftId,
            };
            // The result of this cloud call is not inspected, so a failed update does not stop the
            // tenant enumeration. An exception thrown by the call does end the whole exchange
            // through the outer catch.
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "UserManager",
                "UpdateMicrosoftAccountInfoAsync",
                updateDto,
                false,
                false,
                false);

            // 1) Enumerate tenants using the current access token
            List<AzureTenantDto> tenants = await _azureSdkAccessor.GetTenantsAsync(accessToken);


            if (!string.IsNullOrWhiteSpace(tenantFromAuth))
            {
                // With a tenant forced at sign-in, only that tenant is kept, compared
                // case-insensitively. If the account cannot see that tenant, the list becomes
                // empty, and no subscriptions are returned.
                tenants = tenants.Where(t => string.Equals(t.TenantId, tenantFromAuth, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            var tenantSubscriptions = new List<TenantSubscriptionsDto>();

            foreach (var tenant in tenants)
            {
                var entry = new TenantSubscriptionsDto { Tenant = tenant, Subscriptions = new List<SubscriptionDto>() };
                try
                {
                    // Acquire access token for this tenant if needed
                    string tenantAccessToken = string.Empty;
                    string tenantError = string.Empty;

                    // This matches only when a tenant was forced. Without one, tenantFromAuth is
                    // null, no tenant equals it, and each tenant gets its own token from the
                    // refresh token.
                    if (string.Equals(tenant.TenantId, tenantFromAuth, StringComparison.OrdinalIgnoreCase))
                    {
                        tenantAccessToken = accessToken;
                    }
                    else
                    {
                        (tenantAccessToken, tenantError) = await _azureSdkAccessor.GenerateAccessTokenForTenantFromRefreshTokenAsync(refreshToken ?? string.Empty, tenant.TenantId);

                    }
                    // A tenant counts as failed when it has an error text or a blank token. Its
                    // entry keeps its empty subscription list and is still added to the response.
                    if (!string.IsNullOrWhiteSpace(tenantError) || string.IsNullOrWhiteSpace(tenantAccessToken))
                    {
                        // A blank error (as with an empty token) gets the localized fallback.
                        entry.ErrorMessage = string.IsNullOrWhiteSpace(tenantError) ? localizer.T(LocalStringKey.User_FailedToGenerateAccessTokenForTenant) : tenantError;
                    }
                    else
                    {
                        try
                        {
                            entry.Subscriptions = await _azureSdkAccessor.GetSubscriptionsAsync(tenant.TenantId, tenantAccessToken);
                        }
                        catch (Exception subEx)
                        {
                            // A failure while listing subscriptions is recorded on the entry only,
                            // so the remaining tenants are still processed.
                            entry.ErrorMessage = subEx.Message;
                        }
                        // Save refresh token per tenant
                        if (!string.IsNullOrWhiteSpace(refreshToken))
                        {
                            // The refresh token is saved for every tenant that yielded an access
                            // token, even when listing its subscriptions failed.
                            // EnsureAzureAccessAsync later obtains tokens for that user and tenant
                            // without a new sign-in.
                            _azureSdkAccessor.SaveAzureRefreshTokenForTenant(_userContextService.UserId.Value, tenant.TenantId, refreshToken);
                        }
                    }
                }
                catch (Exception tokenEx)
                {
                    entry.ErrorMessage = tokenEx.Message;
                }

                tenantSubscriptions.Add(entry);
            }

            // Build response
            responseDto.TenantSubscriptions = tenantSubscriptions;
            // The flat list joins the subscriptions of all tenants, and failed tenants add
            // nothing. For example, tenants with 2 and 0 subscriptions give a list of 2.
            responseDto.Subscriptions = tenantSubscriptions.SelectMany(x => x.Subscriptions).ToList();

            if (!string.IsNullOrWhiteSpace(request.RequiredSubscriptionId))
            {
                // The required id is matched case-insensitively against the flat list, so a
                // subscription in any reachable tenant satisfies it.
                var authorized = responseDto.Subscriptions.Any(x => string.Equals(x.SubscriptionId, request.RequiredSubscriptionId, StringComparison.OrdinalIgnoreCase));
                if (!authorized)
                {
                    responseDto.Message = localizer.T(LocalStringKey.User_RequiredAzureSubscriptionNotAvailable);
                    return responseDto;
                }
            }

            responseDto.Success = true;
            responseDto.Message = localizer.T(LocalStringKey.User_AzureAccountConnected);
            return responseDto;
        }
        catch (Exception ex)
        {
            // The localized template takes the exception text as its placeholder argument.
            responseDto.Message = string.Format(localizer.T(LocalStringKey.User_ExceptionDuringAzureOAuthExchange), ex.Message);
            return responseDto;
        }
    }

    [RequireAuthenticated]
    public async Task<AuthenticateAzureResponseDto> EnsureAzureAccessAsync(EnsureAzureAccessRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var response = new AuthenticateAzureResponseDto
        {
            Success = false,
            Message = localizer.T(LocalStringKey.User_AzureAccessNotEnsured),
            Subscriptions = new List<SubscriptionDto>()
        };

        try
        {
            // A missing user id is treated the same as Guid.Empty and rejected before any token
            // lookup.
            var userId = _userContextService.UserId ?? Guid.Empty;
            if (userId == Guid.Empty)
            {
                response.Message = localizer.T(LocalStringKey.User_MissingUserContext);
                return response;
            }

            var tenantId = request?.TenantId;
            var requiredSubscriptionId = request?.RequiredSubscriptionId;

            // Without a tenant id there is no stored token to look up, so the message asks for a
            // new sign-in.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                response.Message = localizer.T(LocalStringKey.User_NoAzureRefreshTokenReauthRequired);
                return response;
            }

            // Try to get token for the tenant without prompting
            var (tenantAccessToken, tenantError) = await _azureSdkAccessor.GenerateAccessTokenForTenant(userId, tenantId);
            if (!string.IsNullOrWhiteSpace(tenantError) || string.IsNullOrWhiteSpace(tenantAccessToken))
            {
                response.Message = string.IsNullOrWhiteSpace(tenantError) ? localizer.T(LocalStringKey.User_NoAzureRefreshTokenForTenantReauthRequired) : tenantError;
                return response;
            }

            // Resolve tenant metadata (name, etc.)
            var tenant = new AzureTenantDto { TenantId = tenantId };
            var tenants = await _azureSdkAccessor.GetTenantsAsync(tenantAccessToken);
            // If the tenant list does not contain this tenant, the bare DTO holding only the id is
            // returned as tenant metadata.
            tenant = tenants.FirstOrDefault(x => string.Equals(x.TenantId, tenantId, StringComparison.OrdinalIgnoreCase)) ?? tenant;

            // Enumerate subscriptions for the tenant if allowed
            try
            {
                // If this call throws, TenantSubscriptions stays unset and Subscriptions stays
                // empty. In that case any required subscription id below fails its check, even
                // though the token was obtained.
                var subs = await _azureSdkAccessor.GetSubscriptionsAsync(tenantId, tenantAccessToken);
                response.TenantSubscriptions = new List<TenantSubscriptionsDto>
                {
                    new TenantSubscriptionsDto { Tenant = tenant, Subscriptions = subs }
                };
                response.Subscriptions = subs;
            }
            catch
            {
                // ignore; still return success because we ensured access
            }

            if (!string.IsNullOrWhiteSpace(requiredSubscriptionId))
            {
                var authorized = response.Subscriptions.Any(x => string.Equals(x.SubscriptionId, requiredSubscriptionId, StringComparison.OrdinalIgnoreCase));
                if (!authorized)
                {
                    response.Message = localizer.T(LocalStringKey.User_RequiredAzureSubscriptionNotAvailable);
                    return response;
                }
            }

            response.Success = true;
            response.Message = localizer.T(LocalStringKey.User_AzureTenantAccessEnsuredFromExistingTokens);
            return response;
        }
        catch (Exception ex)
        {
            // Unlike the exchange, this catch returns the raw exception message without a
            // localized template.
            response.Message = ex.Message;
            return response;
        }
    }

    [RequireAuthenticated]
    public async Task<OperationResultDto> SaveSupabaseTokenConfig(SaveSupabaseTokenConfigRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            // The token is stored under the current user id string, which is empty when there is
            // no user context. The list and create methods read it back under the same key.
            SecureLocalStorage.SaveToken(_userContextService.UserId?.ToString() ?? "", new SupabasePatDto { Pat = dto.Token });
            return new OperationResultDto
            {
                Success = true,
                Message = localizer.T(LocalStringKey.User_SupabaseTokenSavedSuccessfully)
            };
        }
        catch (Exception ex)
        {
            return new OperationResultDto
            {
                Success = false,
                Message = string.Format(localizer.T(LocalStringKey.User_FailedToSaveSupabaseToken), ex.Message)
            };
        }
    }

    [RequireAuthenticated]
    public async Task<ListSupabaseOrganizationsResponseDto> ListSupabaseOrganizationsAsync(ListSupabaseOrganizationsRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var response = new ListSupabaseOrganizationsResponseDto();
        // The same key derivation as SaveSupabaseTokenConfig, so these methods find only tokens
        // saved under it.
        var userId = _userContextService.UserId?.ToString() ?? "";
        _logger.LogInformation("ListSupabaseOrganizationsAsync called for user {UserId}", userId);
        try
        {
            var tokenDto = SecureLocalStorage.GetSupabaseToken(userId);
            // Only whether a usable token exists is logged, never the token itself.
            _logger.LogDebug("Supabase token set {TokenFound} for user {UserId}", (tokenDto != null && !string.IsNullOrWhiteSpace(tokenDto.Pat)), userId);
            if (tokenDto == null || string.IsNullOrWhiteSpace(tokenDto.Pat))
            {
                response.Success = false;
                response.ErrorMessage = localizer.T(LocalStringKey.User_SupabaseTokenNotFoundForUser);
                _logger.LogWarning("Supabase token not found for user {UserId}", userId);
                return response;
            }

            var orgs = await _localSupabaseApiAccessor.ListOrganizationsAsync(tokenDto.Pat);
            // Null ids or names from the API become empty strings, so the DTO fields are never
            // null.
            response.Organizations = orgs.Select(o => new SupabaseOrganizationDto
            {
                Id = o.Id ?? string.Empty,
                Name = o.Name ?? string.Empty
            }).ToList();
            response.Success = true;
            _logger.LogInformation("Supabase orgs retrieved for user {UserId}, count: {Count}", userId, response.Organizations.Count);
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.ErrorMessage = ex.Message;
            _logger.LogError(ex, "Error in ListSupabaseOrganizationsAsync for user {UserId}", userId);
        }
        return response;
    }

    [RequireAuthenticated]
    public async Task<CreateSupabaseOrganizationResponseDto> CreateSupabaseOrganizationAsync(CreateSupabaseOrganizationRequestDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        var response = new CreateSupabaseOrganizationResponseDto();
        try
        {
            // The same lookup and blank-token check as ListSupabaseOrganizationsAsync.
            var tokenDto = SecureLocalStorage.GetSupabaseToken(_userContextService.UserId?.ToString() ?? "");
            if (tokenDto == null || string.IsNullOrWhiteSpace(tokenDto.Pat))
            {
                response.Success = false;
                response.ErrorMessage = localizer.T(LocalStringKey.User_SupabaseTokenNotFoundForUser);
                return response;
            }

            // The organization is created with the user's own token. Missing id or name fields in
            // the reply become empty strings.
            var createdOrg = await _localSupabaseApiAccessor.CreateOrganizationAsync(dto.Name, tokenDto.Pat);
            response.Success = true;
            response.Id = createdOrg.Id ?? string.Empty;
            response.Name = createdOrg.Name ?? string.Empty;
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.ErrorMessage = ex.Message;
        }
        return response;
    }

    public async Task<OperationResultDto> NewUserSignUp(NewUserSignUpRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            // The cloud call creates the user and returns a Gitea password for it.
            var res = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateUserResponseDto>(
                "UserManager",
                "CreateUserAsync",
                request,
                false, false, false);

            // The Gitea password is kept locally under the new user's id, so each account stores
            // its own. A null result, missing user or a failing save all end in the catch below as
            // an unsuccessful result.
            SecureLocalStorage.SaveGiteaPassword(res.User.Id.ToString() ?? "", res.GiteaPassword);

            return new OperationResultDto
            {
                Success = true,
                Message = localizer.T(LocalStringKey.User_CreatedSuccessfully)
            };
        }
        catch (Exception ex)
        {
            // The error text is inserted into the localized template, as in the other formatted
            // failures.
            return new OperationResultDto
            {
                Success = false,
                Message = string.Format(localizer.T(LocalStringKey.User_ErrorCreatingUser), ex.Message)
            };
        }
    }



}
