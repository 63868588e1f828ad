/*
 * Serves authenticated requests about a local project: it points a Supabase environment's auth
 * URLs at a custom domain, finds the newest local build artifact for an environment, opens the
 * active version's git branch, and builds a project overview. Every public method first loads the
 * project with GetProjectByIdAsync. Remote work goes through _cloudServiceAccessor, called by
 * manager name and method name as strings. Local work happens under the folder returned by
 * ProjectPathHelper.GetProjectRoot(project.Name), which is where the overview method clones the
 * repository when that folder is missing.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.CoreContext;
using Contracts.Dto.Environments;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;
using Contracts.Dto.Versions;
using Newtonsoft.Json.Linq;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    /// <summary>
    /// Collaborators are assigned once in the constructor and never reassigned. Below, the user
    /// context supplies the caller's id, the cloud accessor makes remote manager calls, and the
    /// source control engine handles branches and git credentials.
    /// </summary>
    private readonly LocalUserContextService _userContextService;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly SourceControlEngine _sourceControlEngine;

    private readonly AzureEnvironmentProvisioningEngine _azureEnvironmentProvisioningEngine;
    private readonly ZensaVexCloudProvisioningEngine _zensaVexCloudProvisioningEngine;
    private readonly SupabaseEnvironmentProvisioningEngine _supabaseEnvironmentProvisioningEngine;
    private readonly AzureResourceEngine _azureResourceEngine;
    private readonly SupabaseEngine _supabaseEngine;
    private readonly LocalGitRepositoryAccessor _localGitAccessor;
    private readonly ConfigEngine _configEngine;
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalAppConfiguration _appConfiguration;
    private readonly EnvironmentCleanupEngine _environmentCleanupEngine;
    private readonly LocalizerFactory _localizerFactory;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    

    /// <summary>
    /// Stores each injected dependency exactly as given, with no null checks and no other work.
    /// </summary>
    public LocalProjectManager(
        LocalUserContextService userContextService,
        CloudServiceAccessor cloudServiceAccessor,
        AzureEnvironmentProvisioningEngine azureEnvironmentProvisioningEngine,
        ZensaVexCloudProvisioningEngine zensaVexCloudProvisioningEngine,
        SupabaseEnvironmentProvisioningEngine supabaseEnvironmentProvisioningEngine,
        AzureResourceEngine azureResourceEngine,
        SupabaseEngine supabaseEngine,
        SourceControlEngine sourceControlEngine,
        ConfigEngine configEngine,
        LocalGitRepositoryAccessor localGitAccessor,
        AzureSdkAccessor azureSdkAccessor,
        LocalAppConfiguration appConfiguration,
        EnvironmentCleanupEngine environmentCleanupEngine,
        LocalizerFactory localizerFactory,
        NodeProcessAccessor nodeProcessAccessor
    )
    {
        _userContextService = userContextService;
        _cloudServiceAccessor = cloudServiceAccessor;
        _azureEnvironmentProvisioningEngine = azureEnvironmentProvisioningEngine;
        _zensaVexCloudProvisioningEngine = zensaVexCloudProvisioningEngine;
        _supabaseEnvironmentProvisioningEngine = supabaseEnvironmentProvisioningEngine;
        _azureResourceEngine = azureResourceEngine;
        _supabaseEngine = supabaseEngine;
        _sourceControlEngine = sourceControlEngine;
        _configEngine = configEngine;
        _localGitAccessor = localGitAccessor;
        _azureSdkAccessor = azureSdkAccessor;
        _appConfiguration = appConfiguration;
        _environmentCleanupEngine = environmentCleanupEngine;
        _localizerFactory = localizerFactory;
        _nodeProcessAccessor = nodeProcessAccessor;
    }

    #region ConfigureSupabaseAuthForEnvironmentCustomDomainAsync

    /// <summary>
    /// Validation runs in a fixed order: project id, environment name, custom domain, project load,
    /// environment match, then Supabase ref. The first failure returns Success=false with a message
    /// instead of throwing, so callers always get a response object.
    /// </summary>
    [RequireAuthenticated]
    public async Task<ConfigureSupabaseAuthForCustomDomainResponseDto> ConfigureSupabaseAuthForEnvironmentCustomDomainAsync(
        ConfigureSupabaseAuthForCustomDomainRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        if (request.ProjectId == Guid.Empty)
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Project_ProjectIdRequired)
            };
        }

        if (string.IsNullOrWhiteSpace(request.EnvironmentName))
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Project_EnvironmentNameRequired)
            };
        }

        if (string.IsNullOrWhiteSpace(request.CustomDomain))
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Environments_CustomDomain_DomainRequired)
            };
        }

        ProjectFullDto project;
        // A failure to load the project becomes a failed response carrying the exception's own
        // message, not a localized one.
        try
        {
            project = await GetProjectByIdAsync(request.ProjectId);
        }
        catch (Exception ex)
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto
            {
                Success = false,
                Message = ex.Message
            };
        }

        // Names are compared ignoring case, so a request for "Staging" matches an environment
        // named "staging". If several match, the first in the list wins.
        var environment = project.Environments.FirstOrDefault(e =>
            string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));

        if (environment == null)
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto
            {
                Success = false,
                Message = string.Format(t.T(LocalStringKey.Project_EnvironmentNotFoundOnProject), request.EnvironmentName)
            };
        }

        // The Supabase project ref is what ConfigureAuthUrlsAsync targets, so an environment
        // without one cannot be configured.
        if (string.IsNullOrWhiteSpace(environment.SupabaseProjectRef))
        {
            return new ConfigureSupabaseAuthForCustomDomainResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Supabase_ProjectMissing)
            };
        }

        // The custom domain becomes the site URL. The hosted domain is only added when the
        // environment has one.
        var siteUrl = UrlUtility.EnsureHttpsUrl(request.CustomDomain);
        var defaultHostedDomain = string.IsNullOrWhiteSpace(environment.ZensaVexCloudDomainName)
            ? null
            : UrlUtility.EnsureHttpsUrl(environment.ZensaVexCloudDomainName);

        // Empty entries are dropped and case-insensitive duplicates collapse. For example, if both
        // domains normalise to the same URL apart from letter case, one redirect entry remains.
        // With no hosted domain, the list holds only the site URL.
        var redirectUrls = new[] { siteUrl, defaultHostedDomain }
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        string? warning = null;
        // A missing user id makes the null-forgiving .Value throw inside this try, so that case is
        // reported as the same warning as a Supabase failure.
        try
        {
            await _supabaseEngine.ConfigureAuthUrlsAsync(new UpdateSupabaseAuthArgs
            {
                UserId = _userContextService.UserId!.Value,
                ProjectRef = environment.SupabaseProjectRef!,
                SiteUrl = siteUrl,
                RedirectUrls = redirectUrls,
            });
        }
        catch
        {
            // The exception detail is discarded. The caller sees only Success=false and the
            // localized warning, while a successful call returns Success=true with a null Message.
            warning = t.T(LocalStringKey.Project_CustomDomainFailedToConfigureSupabaseAuth);
        }

        return new ConfigureSupabaseAuthForCustomDomainResponseDto
        {
            Success = warning == null,
            Message = warning
        };
    }
    #endregion
    /// <summary>
    /// Unlike the method above, exceptions from loading the project are not caught here and reach
    /// the caller.
    /// </summary>
    [RequireAuthenticated]
    public async Task<GetEnvironmentDeployOutputResponseDto> GetEnvironmentDeployOutputAsync(GetEnvironmentDeployOutputRequestDto request)
    {
        var project = await GetProjectByIdAsync(request.ProjectId);
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        // Build output is expected under react-app/release inside the project root. Without that
        // folder, the response has a null output path and no artifact fields.
        var releaseRoot = Path.Combine(projectRoot, "react-app", "release");

        if (!Directory.Exists(releaseRoot))
        {
            return new GetEnvironmentDeployOutputResponseDto { LocalArtifactOutputPath = null };
        }

        // The per-environment folder name is NameNormalizer.ToSafeName(name, 40). When that folder
        // does not exist, the release root itself is searched.
        var environmentOutput = Path.Combine(releaseRoot, NameNormalizer.ToSafeName(request.EnvironmentName, 40));
        if (!Directory.Exists(environmentOutput))
        {
            environmentOutput = releaseRoot;
        }

        string? primaryArtifactPath = null;
        // Only the top-level directory is searched, and the file with the latest LastWriteTimeUtc
        // wins. That is .exe on Windows, and .dmg or .zip together on macOS. On any other OS the
        // artifact path stays null.
        try
        {
#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                primaryArtifactPath = Directory.EnumerateFiles(environmentOutput, "*.exe", SearchOption.TopDirectoryOnly)
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()
                    ?.FullName;
            }
            else if (OperatingSystem.IsMacOS())
            {
                primaryArtifactPath = Directory.EnumerateFiles(environmentOutput, "*.dmg", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(environmentOutput, "*.zip", SearchOption.TopDirectoryOnly))
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()
                    ?.FullName;
            }
#pragma warning restore CA1416
        }
        catch
        {
        }

        // Some builds place the app under an extra subdirectory (e.g. win-unpacked/).
        // Return a more specific output for humans, while keeping artifact path stable.
        var winUnpacked = Path.Combine(environmentOutput, "win-unpacked");
        // This check is not tied to the OS branch above, so a win-unpacked folder is preferred
        // whenever it exists. The artifact path still comes from the parent folder.
        if (Directory.Exists(winUnpacked))
        {
            return new GetEnvironmentDeployOutputResponseDto
            {
                LocalArtifactOutputPath = winUnpacked,
                LocalPrimaryArtifactPath = primaryArtifactPath,
                PrimaryArtifactFileName = primaryArtifactPath == null ? null : Path.GetFileName(primaryArtifactPath)
            };
        }

        return new GetEnvironmentDeployOutputResponseDto
        {
            LocalArtifactOutputPath = environmentOutput,
            LocalPrimaryArtifactPath = primaryArtifactPath,
            PrimaryArtifactFileName = primaryArtifactPath == null ? null : Path.GetFileName(primaryArtifactPath)
        };
    }

    /// <summary>
    /// Ensures the project has an active version, creating one through the cloud
    /// ProjectVersionManager if needed, then checks out its branch for the current user.
    /// </summary>
    [RequireAuthenticated]
    public async Task<InitializeVersionResponseDto> InitializeVersionAsync(InitializeVersionRequestDto dto)
    {
        var t = await _localizerFactory.CreateAsync();
        // A null project becomes an exception with a localized not-found message, rather than a
        // failed response.
        var project = await GetProjectByIdAsync(dto.ProjectId) ?? throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
        var version = project.ActiveVersion;
        var createdVersion = false;

        if (version == null)
        {
            version = await _cloudServiceAccessor.InvokeCloudMethodAsync<VersionDto>(
                "ProjectVersionManager",
                "CreateVersionAsync",
                new CreateVersionRequestDto
                {
                    ProjectId = dto.ProjectId
                });
            // The flag is set as soon as the create call returns. If that call returned null, the
            // check below still returns a failure without reporting CreatedVersion.
            createdVersion = true;
        }

        // This covers a cloud create call that returned null, as well as a missing active version.
        if (version == null)
        {
            return new InitializeVersionResponseDto
            {
                Success = false,
                Message = "Unable to load or create an active version."
            };
        }

        var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync",
            new UserIdDto { UserId = _userContextService.UserId.ToString() });
        // A Gitea username is needed to open the branch. Without one, the response still carries
        // the version and whether it was just created.
        if (string.IsNullOrWhiteSpace(userInfo?.GiteaUsername))
        {
            return new InitializeVersionResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Project_GiteaUsernameNotConfigured),
                Version = version,
                CreatedVersion = createdVersion,
            };
        }

        // The last argument is a tag built from the version id. For id 42 it reads
        // "version:42:open".
        var gitResult = await _sourceControlEngine.OpenVersionBranchForWorkAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            version.Branch,
            userInfo.GiteaUsername,
            $"version:{version.Id}:open");

        // On success the message says whether the version was newly created. On failure it prefers
        // the git engine's user message, then falls back to a generic one.
        return new InitializeVersionResponseDto
        {
            Success = gitResult.Success,
            Message = gitResult.Success
                ? createdVersion
                    ? "Created and opened the active version branch."
                    : "Active version branch is ready."
                : gitResult.UserMessage ?? "Unable to switch to the active version branch.",
            Version = version,
            CreatedVersion = createdVersion,
            GitOperation = gitResult
        };
    }

    /// <summary>
    /// Does the same branch opening as InitializeVersionAsync but never creates a version. A
    /// project with no active version fails immediately.
    /// </summary>
    [RequireAuthenticated]
    public async Task<EnsureVersionBranchResponseDto> EnsureVersionBranchAsync(EnsureVersionBranchRequestDto dto)
    {
        var t = await _localizerFactory.CreateAsync();
        var project = await GetProjectByIdAsync(dto.ProjectId) ?? throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
        var version = project.ActiveVersion;

        if (version == null)
        {
            return new EnsureVersionBranchResponseDto
            {
                Success = false,
                Message = "No active version exists for this project."
            };
        }

        var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync",
            new UserIdDto { UserId = _userContextService.UserId.ToString() });
        if (string.IsNullOrWhiteSpace(userInfo?.GiteaUsername))
        {
            return new EnsureVersionBranchResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Project_GiteaUsernameNotConfigured),
                Version = version,
            };
        }

        var gitResult = await _sourceControlEngine.OpenVersionBranchForWorkAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            version.Branch,
            userInfo.GiteaUsername,
            $"version:{version.Id}:open");

        return new EnsureVersionBranchResponseDto
        {
            Success = gitResult.Success,
            Message = gitResult.Success
                ? "Version branch is ready."
                : gitResult.UserMessage ?? "Unable to switch to the active version branch.",
            Version = version,
            GitOperation = gitResult
        };
    }
    /// <summary>
    /// Merges the local project, cloud provisioning info, the system context and the cloud overview
    /// into one ProjectOverviewDto, cloning the repository first if the project folder is absent
    /// locally.
    /// </summary>
    [RequireAuthenticated]
    public async Task<ProjectOverviewDto> GetProjectOverviewByIdAsync(ProjectIdDto dto)
    {
        var t = await _localizerFactory.CreateAsync();
        var project = await GetProjectByIdAsync(dto.ProjectId) ?? throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
        // Provisioning info is required because it supplies the workspace id and the Gitea org and
        // repo names used for cloning.
        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync",
             new ProjectIdDto { ProjectId = dto.ProjectId })
            ?? throw new Exception(t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));

        var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>("UserManager", "GetUserInfoAsync",
             new GetUserInfoRequestDto());

        var systemContext = await _cloudServiceAccessor.InvokeCloudMethodAsync<SystemContextDto>("SystemContextManager", "GetSystemContext",
            new GetSystemContextRequestDto { ProjectId = project.Id });

        // A null system context yields an empty overview string and a workflow count of 0.
        var overview = systemContext?.Overview ?? string.Empty;
        var workflowCount = systemContext?.Workflows?.Count ?? 0;

        var startupOverview = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectOverviewDto>("ProjectManager", "GetProjectOverviewByIdAsync",
            new ProjectIdDto { ProjectId = project.Id });

        // Cloud overview values take precedence over the local project for Flavor and
        // UsesShadcnUi. The planning and version-flow flags fall back to false or null when the
        // cloud overview is null. The display name falls back to Name.
        var projectOverview = new ProjectOverviewDto
        {
            Id = project.Id,
            WorkspaceId = provInfo.WorkspaceId,
            UserFriendlyName = project.UserFriendlyName ?? project.Name,
            Name = project.Name,
            Description = project.Description,
            Flavor = startupOverview?.Flavor ?? project.Flavor,
            Overview = overview,
            UsesShadcnUi = startupOverview?.UsesShadcnUi ?? project.UsesShadcnUi,
            WorkflowCount = workflowCount,
            InitialPlanningComplete = startupOverview?.InitialPlanningComplete ?? false,
            InitialPlanningThreadId = startupOverview?.InitialPlanningThreadId,
            UseVersionFlow = startupOverview?.UseVersionFlow ?? false
        };

        // The clone only happens when the project root folder does not exist. An existing folder
        // is left untouched, whatever its contents.
        if (!Directory.Exists(ProjectPathHelper.GetProjectRoot(project.Name)))
        {
            // WithValidGitPassword supplies the Gitea password to the callback. The callback
            // returns true after the clone call completes.
            await _sourceControlEngine.WithValidGitPassword(_userContextService.UserId!.Value, async giteaPassword =>
            {
                // The host URL's trailing slashes are trimmed, so a host given with or without "/"
                // yields the same host/org/repo.git address.
                var cloneUrl = $"{_appConfiguration.GiteaHostUrl.TrimEnd('/')}/{provInfo.GiteaOrgName}/{provInfo.GiteaRepoName}.git";
                _localGitAccessor.CloneRepository(cloneUrl, ProjectPathHelper.GetProjectRoot(project.Name),
                     userInfo.GiteaUserName, giteaPassword);
                return true;
            });
        }

        // The overview was built before the clone step, so cloning never changes the returned
        // values.
        return projectOverview;
    }
}
