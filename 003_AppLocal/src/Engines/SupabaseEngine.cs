/*
 * Runs Supabase project operations for a given user by delegating to LocalSupabaseApiAccessor.
 * Each user-scoped method first reads that user's stored token from SecureLocalStorage and passes
 * its Pat along. Project creation is a fixed sequence: create the project, wait until it is ready,
 * read the database host, read the API keys, then combine them into one SupabaseProjectDto.
 * Deletion parses the accessor's raw JSON reply. The localizer is used only to build error
 * messages.
 */
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;
using Contracts.Dto;
using System.Text.Json;

namespace App.Local.Engines;

public class SupabaseEngine(
    LocalSupabaseApiAccessor supabaseAccessor,
    CloudServiceAccessor cloudAccessor,
    LocalizerFactory localizerFactory
)
{
    private readonly LocalSupabaseApiAccessor _supabaseAccessor = supabaseAccessor;
    private readonly CloudServiceAccessor _cloudAccessor = cloudAccessor;
    private readonly LocalizerFactory _localizerFactory = localizerFactory;

    /// <summary>
    /// Checks a caller-supplied token directly; no stored token is read here.
    /// </summary>
    public async Task<bool> IsPatValidAsync(string pat)
    {
        var isValid = await _supabaseAccessor.IsPatValidAsync(pat);
        return isValid;
    }

    public async Task<SupabaseProjectDto> CreateProjectAsync(CreateSupabaseProjectArgs args)
    {
        var t = await _localizerFactory.CreateAsync();
        var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());

        // 1. Create project (Management API)
        var createRes = await _supabaseAccessor.CreateProjectAsync(
            args.ProjectName + "-" + args.Environment,
            args.DatabasePassword,
            args.OrganizationId,
            args.Region,
            tokens.Pat);

        // The project is named ProjectName and Environment joined by a hyphen, so "shop" and "dev"
        // give "shop-dev". On failure the accessor's error text fills the localized message, and
        // none of the later steps runs.
        if (!createRes.Success)
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Supabase_ProjectCreationFailed), createRes.ErrorMessage));

        // 2. Wait for project to be ready and active
        await _supabaseAccessor.WaitForProjectToBeReady(createRes.ProjectId, tokens.Pat);

        // 3. Get DB host
        var host = await _supabaseAccessor.GetDatabaseHostAsync(createRes.ProjectId, tokens.Pat);

        // 4. Get API keys
        var keys = await _supabaseAccessor.GetApiKeysAsync(createRes.ProjectId, tokens.Pat);

        // 5. Return project data
        return new SupabaseProjectDto
        {
            ProjectRef = createRes.ProjectId,
            ProjectName = createRes.ProjectName,
            Host = host,
            PublishableKey = keys.PublishableKey,
            SecretKey = keys.SecretKey,
            AnonKey = keys.AnonKey,
            ServiceRoleKey = keys.ServiceRoleKey,
            JwtKey = keys.JwtKey
        };
    }

    public async Task<DeleteProjectResponseDto> DeleteProjectAsync(DeleteSupabaseProjectArgs args)
    {
        var t = await _localizerFactory.CreateAsync();
        var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());

        var raw = await _supabaseAccessor.DeleteProjectAsync(args.ProjectRef, tokens.Pat);

        // Deserialization uses default options, so property names must match the DTO
        // case-sensitively. Malformed JSON throws JsonException, while a literal null reply
        // reaches the check below.
        var result = JsonSerializer.Deserialize<DeleteProjectResponseDto>(raw);

        if (result == null)
            throw new InvalidOperationException(t.T(LocalStringKey.Supabase_ParseDeleteResponseFailed));

        return result;
    }

    public async Task ConfigureAuthUrlsAsync(UpdateSupabaseAuthArgs args)
    {
        var tokens = SecureLocalStorage.GetSupabaseToken(args.UserId.ToString());

        await _supabaseAccessor.ConfigureAuthUrlsAsync(args.ProjectRef, args.SiteUrl, args.RedirectUrls, tokens.Pat);
    }

    public async Task<SupabaseKeysDto> GetSupabaseKeysAsync(string userId, string projectRef)
    {
        // userId is used as given here, whereas the other methods convert args.UserId with
        // ToString.
        var tokens = SecureLocalStorage.GetSupabaseToken(userId);

        var keys = await _supabaseAccessor.GetApiKeysAsync(projectRef, tokens.Pat);

        return keys;
    }
}
