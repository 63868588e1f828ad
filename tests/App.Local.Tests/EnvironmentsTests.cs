/*
 * Tests that drive LocalProjectManager's environment jobs over HTTP through the fixture, then
 * check the outcome in the fixture's cloud store, the Resource Manager resource map, the Supabase
 * project list and a bare git repository. SetUpAsync makes a fresh user and project through the
 * program's own calls, then edits the cloud store directly under its lock. StreamAsync posts a job
 * and parses its newline-separated progress records. Tests that only read or resize share one
 * Azure "Dev" environment made lazily by SharedAzureAsync, so they must not delete it or add
 * environments beside it. Every read or write of fixture.Cloud, the directory or
 * ResourceManagerEnvs.Arm is done under that object's own lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;
using StandIn;

namespace App.Local.Tests;

/// <summary>The environment jobs of LocalProjectManager against the stand-in cloud, Resource Manager and Supabase.</summary>
[Collection("App")]
public class EnvironmentsTests(AppFixture fixture)
{
    /// <summary>
    /// Endpoint group that every environment call in this class is posted to.
    /// </summary>
    private const string Manager = "LocalProjectManager";
    /// <summary>
    /// Expected error texts are built from the same string keys the program uses, rendered in
    /// English.
    /// </summary>
    private static readonly Localizer English = new(LanguagePreference.English);
    /// <summary>
    /// A semaphore rather than a lock statement, because the guarded section awaits the environment
    /// creation.
    /// </summary>
    private static readonly SemaphoreSlim SharedLock = new(1, 1);
    /// <summary>
    /// Static so it outlives the per-test class instances; stays null until SharedAzureAsync first
    /// succeeds, and holds both the setup and the progress records of that first creation.
    /// </summary>
    private static (Setup Setup, List<EnvironmentOperationProgressDto> Items)? _shared;

    /// <summary>
    /// Token is the signed-in user's token, Pat the Supabase token saved for that user, ProjectName
    /// the generated project name that resource names are built from.
    /// </summary>
    private record Setup(string Token, Guid ProjectId, Guid WorkspaceId, string Pat, string ProjectName);

    /// <summary>A new user's project made with CreateLocalProject, the user's Supabase organization and Azure sign-in made through
    /// the program's jobs; what only the cloud holds (the workspace's connections, the project's provider and settings) set in the stand-in.</summary>
    private async Task<Setup> SetUpAsync(DeploymentProviderType provider, string? supabaseOrganizationId = null)
    {
        // Six hex characters keep each project name unique, so resource names such as
        // "shopab12cd-dev-webapp" and "shopab12cd-rg" do not collide between tests.
        var p = await TestProjects.CreateAsync(fixture, "shop" + Guid.NewGuid().ToString("N")[..6]);
        var token = p.Token;
        // A random token per user, so SupabaseProjectRefsAsync later lists only the projects made
        // with this user's token.
        var pat = "sbp_" + Guid.NewGuid().ToString("N");
        // The token has to be saved before the organization is created, since creation runs as the
        // signed-in user.
        await fixture.CallAsync<OperationResultDto>("LocalUserManager", "SaveSupabaseTokenConfig", new SaveSupabaseTokenConfigRequestDto { Token = pat }, token);
        var org = await fixture.CallAsync<CreateSupabaseOrganizationResponseDto>("LocalUserManager", "CreateSupabaseOrganizationAsync", new CreateSupabaseOrganizationRequestDto { Name = "Acme" }, token);
        var url = (await fixture.CallAsync<GetAzureAuthUrlResponseDto>("LocalUserManager", "GetAzureAuthUrlAsync", null, token)).Url;
        // The sign-in URL is followed to its callback URL, which is then handed back to complete
        // the Azure exchange.
        var azure = await fixture.CallAsync<AuthenticateAzureResponseDto>("LocalUserManager", "ExchangeAzureOAuthCallbackAsync",
            new AzureOAuthCallbackRequestDto { CallbackUrl = await AccountsTests.FollowSignInAsync(url) }, token);
        Assert.True(azure.Success, azure.Message);
        // Only the first tenant and its first subscription are wired into the workspace connection
        // below.
        var tenant = azure.TenantSubscriptions[0];
        Guid workspaceId;
        lock (fixture.Cloud.Lock)
        {
            var project = fixture.Cloud.ProjectStore[p.ProjectId];
            project.DeploymentProvider = provider;
            // Both settings start empty and the second carries an extra true flag; the Azure
            // creation test later checks what the environment's copies of them hold.
            project.ConfigValues = [new ConfigValueDto("SupabasePublishableKey", ConfigType.EnvironmentSetting, ""), new ConfigValueDto("SupabaseSecretKey", ConfigType.EnvironmentSetting, "", true)];
            workspaceId = project.WorkspaceId;
            // The tuple is (Supabase organization, subscription, tenant), the order the read-only
            // test deconstructs it in; a caller-supplied organization id overrides the one just
            // created, which lets tests make the Supabase step fail.
            fixture.Cloud.WorkspaceConnections[workspaceId] = (supabaseOrganizationId ?? org.Id!, tenant.Subscriptions[0].SubscriptionId, tenant.Tenant.TenantId);
        }
        return new Setup(token, p.ProjectId, workspaceId, pat, p.Name);
    }

    /// <summary>
    /// Posts a streaming job and returns its progress records in arrival order; a non-success
    /// status fails the test with the body as its message.
    /// </summary>
    private async Task<List<EnvironmentOperationProgressDto>> StreamAsync(string method, object body, string token)
    {
        var response = await fixture.PostAsync(Manager, method, body, token);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // The body holds one JSON record per line; blank lines are dropped before each line is
        // deserialized with the program's shared JSON options.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonSerializer.Deserialize<EnvironmentOperationProgressDto>(l, JsonDefaults.Options)!).ToList();
    }

    /// <summary>
    /// A new random database password on every call, so repeated creations never send the same one.
    /// </summary>
    private Task<List<EnvironmentOperationProgressDto>> CreateAsync(Setup s, string environment) =>
        StreamAsync("CreateEnvironmentAsync", new CreateEnvironmentRequestDto { ProjectId = s.ProjectId, EnvironmentName = environment, DatabasePassword = "Pw-" + Guid.NewGuid() }, s.Token);

    private ProjectFullDto Project(Guid id)
    {
        // The caller may take this lock again around the call, as the deploy test does; Monitor
        // locks are reentrant on the same thread.
        lock (fixture.Cloud.Lock) return fixture.Cloud.ProjectStore[id];
    }

    private string? SecretValue(Guid id)
    {
        // Answers null when the secret id is not in the store.
        lock (fixture.Cloud.Lock) return fixture.Cloud.Secrets.TryGetValue(id, out var s) ? s.Value : null;
    }

    private async Task<List<string>> SupabaseProjectRefsAsync(string pat)
    {
        // Queries the project list at the first URL the host listens on, with its trailing slash
        // trimmed.
        using var request = new HttpRequestMessage(HttpMethod.Get, fixture.StandIn.Urls.First().TrimEnd('/') + "/supabase/v1/projects");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pat);
        // The response status is not checked; the body is read as a JSON array of projects and
        // only each "id" is kept.
        var list = JsonDocument.Parse(await (await fixture.Http.SendAsync(request)).Content.ReadAsStringAsync());
        return list.RootElement.EnumerateArray().Select(p => p.GetProperty("id").GetString()!).ToList();
    }

    /// <summary>One Azure environment "Dev", created once and shared by the tests that only read or resize it.</summary>
    private async Task<(Setup Setup, List<EnvironmentOperationProgressDto> Items)> SharedAzureAsync()
    {
        // Only one test at a time may check or build the shared environment, so it is created
        // once.
        await SharedLock.WaitAsync();
        try
        {
            // If the first creation throws, _shared stays null and the next caller tries again.
            if (_shared is null)
            {
                var s = await SetUpAsync(DeploymentProviderType.Azure);
                _shared = (s, await CreateAsync(s, "Dev"));
            }
            return _shared.Value;
        }
        finally
        {
            SharedLock.Release();
        }
    }

    [Fact]
    public async Task CreateEnvironment_Azure_CreatesResourcesSupabaseProjectAndSecrets()
    {
        var (s, items) = await SharedAzureAsync();

        var last = items.Last();
        Assert.True(last.Completed && last.Success, last.ErrorMessage);
        var env = Assert.Single(Project(s.ProjectId).Environments);
        // The environment name "Dev" appears lowercased in each resource name, between the project
        // name and a suffix for the plan, web app and static web app.
        Assert.Equal(($"{s.ProjectName}-dev-asp", $"{s.ProjectName}-dev-webapp", $"{s.ProjectName}-dev-swa"), (env.AzureAppServicePlanName, env.AzureAppServiceName, env.AzureStaticWebAppName));
        // The web app URL lowercases the whole project name, while the resource names above keep
        // it as given.
        Assert.Equal($"https://{s.ProjectName.ToLowerInvariant()}-dev-webapp.azurewebsites.net", env.AzureAppServiceUrl);
        lock (ResourceManagerEnvs.Arm.Lock)
        {
            // Resource keys are stored lowercase, so the expected path suffix is lowercased before
            // matching.
            var site = ResourceManagerEnvs.Arm.Resources.Single(r => r.Key.EndsWith($"/sites/{env.AzureAppServiceName}".ToLowerInvariant()));
            Assert.Equal("1", ResourceManagerEnvs.Arm.AppSettings[site.Key]["WEBSITE_RUN_FROM_PACKAGE"]);
            Assert.Equal($"https://{env.AzureStaticWebAppUrl}", site.Value["properties"]!["siteConfig"]!["cors"]!["allowedOrigins"]![0]!.GetValue<string>());
        }
        // The publish profile is kept as a secret; only its XML prefix is checked.
        Assert.StartsWith("<publishData>", SecretValue(env.AzureAppServicePublishProfileId));
        Assert.False(string.IsNullOrEmpty(SecretValue(env.AzureStaticWebAppDeploymentTokenId)));
        Assert.Contains(env.SupabaseProjectRef, await SupabaseProjectRefsAsync(s.Pat));
        Assert.Equal($"db.{env.SupabaseProjectRef}.supabase.co", env.SupabaseHost);
        // The secret key setting is copied to the environment still empty and with no SecretId,
        // while the publishable key below does get a value.
        var secretKey = env.ConfigValues.Single(c => c.Name == "SupabaseSecretKey");
        Assert.Equal("", secretKey.Value);
        Assert.Null(secretKey.SecretId);
        Assert.StartsWith("sb_publishable_", env.ConfigValues.Single(c => c.Name == "SupabasePublishableKey").Value);
    }

    [Fact]
    public async Task CreateEnvironment_NameDifferingOnlyInCase_ReusesTheEnvironment()
    {
        var (s, _) = await SharedAzureAsync();

        // Creating "dev" against an existing "Dev" must succeed and leave the one record with its
        // original casing, so the shared environment is not duplicated.
        var again = await CreateAsync(s, "dev");

        Assert.True(again.Last().Success, again.Last().ErrorMessage);
        Assert.Equal("Dev", Assert.Single(Project(s.ProjectId).Environments).Name);
    }

    [Fact]
    public async Task CreateEnvironment_InvalidName_FailsBeforeAnyCall()
    {
        var (s, _) = await SharedAzureAsync();

        // The underscore makes the name invalid; a name with a space, such as "Test 2", is
        // accepted in a later test.
        var items = await CreateAsync(s, "dev_2");

        // Exactly one progress record, already completed and failed, is sent back, carrying the
        // localized invalid-name message.
        var only = Assert.Single(items);
        Assert.Equal((true, false, English.T(LocalStringKey.Project_EnvironmentNameInvalid)), (only.Completed, only.Success, only.ErrorMessage));
    }

    [Fact]
    public async Task HostedCloudEnvironment_PaymentCheckStaysInForceThenCreateResizeAndDelete()
    {
        var s = await SetUpAsync(DeploymentProviderType.ZensaVexCloud);

        // The first attempt runs before the workspace is marked paid and must fail; the second,
        // under the same name, runs after.
        var unpaid = await CreateAsync(s, "Live");
        lock (fixture.Cloud.Lock) fixture.Cloud.PaidWorkspaces.Add(s.WorkspaceId);
        var paid = await CreateAsync(s, "Live");

        Assert.Equal((true, false), (unpaid.Last().Completed, unpaid.Last().Success));
        Assert.Contains("no valid payment method", unpaid.Last().ErrorMessage);
        Assert.True(paid.Last().Completed && paid.Last().Success, paid.Last().ErrorMessage);
        // A single record after both attempts shows that the failed payment check did not leave a
        // second environment.
        var env = Assert.Single(Project(s.ProjectId).Environments);
        Assert.EndsWith(".apps.zensavex.test", env.ZensaVexCloudDomainName);
        Assert.Contains(env.SupabaseProjectRef, await SupabaseProjectRefsAsync(s.Pat));

        // Resizing is not streamed: one progress record is returned for the "Standard" tier of the
        // hosted app resource.
        var resized = await fixture.CallAsync<EnvironmentOperationProgressDto>(Manager, "UpdateEnvironmentResourceSkuAsync",
            new UpdateEnvironmentResourceSkuRequestDto { ProjectId = s.ProjectId, EnvironmentName = "Live", ResourceKey = "zensavexCloudApp", Sku = "Standard" }, s.Token);

        Assert.True(resized.Success, resized.ErrorMessage);
        // The tier is recorded on the environment as the size slug below.
        Assert.Equal("s-2vcpu-4gb", Project(s.ProjectId).Environments[0].ZensaVexCloudSizeSlug);

        var deleted = await StreamAsync("DeleteEnvironmentAsync", new DeleteEnvironmentRequestDto { ProjectId = s.ProjectId, EnvironmentName = "Live" }, s.Token);

        Assert.All(deleted, i => Assert.Null(i.ErrorMessage));
        Assert.Empty(Project(s.ProjectId).Environments);
        // Deleting the environment must also remove the secret that held its SSH private key.
        lock (fixture.Cloud.Lock) Assert.DoesNotContain(env.ZensaVexCloudSshPrivateKeySecretId, fixture.Cloud.Secrets.Keys);
    }

    [Fact]
    public async Task CreateEnvironment_FailedStep_KeepsTheEnvironmentRecord()
    {
        // A nonexistent Supabase organization makes creation fail after the Azure resource names
        // are already assigned.
        var s = await SetUpAsync(DeploymentProviderType.Azure, supabaseOrganizationId: "no-such-organization");

        var items = await CreateAsync(s, "Test 2");

        Assert.Equal((true, false), (items.Last().Completed, items.Last().Success));
        var env = Assert.Single(Project(s.ProjectId).Environments);
        Assert.Equal("Test 2", env.Name);
        // "Test 2" becomes "test-2" in resource names: lowercased, with the space replaced by a
        // hyphen.
        Assert.Equal($"{s.ProjectName}-test-2-webapp", env.AzureAppServiceName);
        // The Supabase project was never made, so its ref stays empty on the kept record.
        Assert.Empty(env.SupabaseProjectRef);
    }

    [Fact]
    public async Task CreateEnvironment_ReadOnlySubscription_StopsAtPreflightWithoutARecord()
    {
        var s = await SetUpAsync(DeploymentProviderType.Azure);
        var directory = fixture.StandIn.Services.GetRequiredService<AzureDirectory>();
        string readOnly;
        lock (fixture.Cloud.Lock)
        {
            // Locks are taken in the order cloud store, then directory or Resource Manager store,
            // and each inner lock is released before the next.
            var (org, _, tenant) = fixture.Cloud.WorkspaceConnections[s.WorkspaceId];
            lock (directory.Lock) readOnly = directory.AddSubscription(tenant, "Read only").SubscriptionId;
            lock (ResourceManagerEnvs.Arm.Lock) ResourceManagerEnvs.Arm.ReadOnlySubscriptions.Add(readOnly);
            // The workspace is switched to a new read-only subscription in the same tenant, so the
            // preflight check meets it.
            fixture.Cloud.WorkspaceConnections[s.WorkspaceId] = (org, readOnly, tenant);
        }

        List<EnvironmentOperationProgressDto> items;
        try
        {
            items = await CreateAsync(s, "Dev");
        }
        finally
        {
            lock (directory.Lock) directory.Subscriptions.Remove(readOnly); // the directory's other users expect its two subscriptions
        }

        Assert.Equal((true, false), (items.Last().Completed, items.Last().Success));
        // The second placeholder is filled with an empty string and only the resulting prefix is
        // compared with the error message.
        Assert.StartsWith(string.Format(English.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription), readOnly, ""), items.Last().ErrorMessage);
        // The preflight failure stops creation before any environment record is written.
        Assert.Empty(Project(s.ProjectId).Environments);
    }

    [Fact]
    public async Task DeleteEnvironment_RemovesResourcesAndRecordThenTheResourceGroupOnceUnused()
    {
        var s = await SetUpAsync(DeploymentProviderType.Azure);
        // Two environments share the project's one resource group, so deleting the first must keep
        // the group.
        Assert.True((await CreateAsync(s, "Stage")).Last().Success);
        Assert.True((await CreateAsync(s, "Prod")).Last().Success);
        // The first environment's Supabase ref, read before anything is deleted.
        var supabaseRef = Project(s.ProjectId).Environments[0].SupabaseProjectRef;
        Task<List<EnvironmentOperationProgressDto>> Delete(string name) =>
            StreamAsync("DeleteEnvironmentAsync", new DeleteEnvironmentRequestDto { ProjectId = s.ProjectId, EnvironmentName = name }, s.Token);

        var first = await Delete("Stage");
        // Read between the two deletions, while "Prod" still uses the group.
        var rgKept = Project(s.ProjectId).AzureResourceGroupName;
        var items = await Delete("Prod");

        Assert.All(first.Concat(items), i => Assert.Null(i.ErrorMessage));
        Assert.Equal($"{s.ProjectName}-rg", rgKept);
        Assert.DoesNotContain(supabaseRef, await SupabaseProjectRefsAsync(s.Pat));
        // The final step of the final record of the second deletion is the localized completion
        // step.
        Assert.Equal(English.T(LocalStringKey.Project_StepEnvironmentDeletionComplete), items.Last().Steps.Last().StepName);
        var project = Project(s.ProjectId);
        Assert.Empty(project.Environments);
        // The group name is cleared on the project once its last environment is gone.
        Assert.Empty(project.AzureResourceGroupName);
        // No resource key may remain under the group's path after the second deletion.
        lock (ResourceManagerEnvs.Arm.Lock) Assert.DoesNotContain(ResourceManagerEnvs.Arm.Resources.Keys, k => k.Contains($"/resourcegroups/{s.ProjectName}-rg"));
        Assert.DoesNotContain(supabaseRef, await SupabaseProjectRefsAsync(s.Pat));
    }

    [Fact]
    public async Task DeleteEnvironment_FailedStep_KeepsTheDeletedResourcesCleared()
    {
        var s = await SetUpAsync(DeploymentProviderType.Azure, supabaseOrganizationId: "no-such-organization");
        // Creation fails at the Supabase step but keeps the record and its Azure resources, giving
        // the deletion something to remove.
        await CreateAsync(s, "Qa");
        var env = Project(s.ProjectId).Environments[0];
        lock (ResourceManagerEnvs.Arm.Lock)
        {
            // Another app on the environment's plan, so the plan cannot be deleted.
            var site = ResourceManagerEnvs.Arm.Resources.Single(r => r.Key.EndsWith($"/sites/{env.AzureAppServiceName}".ToLowerInvariant()));
            // A copy of the environment's site under another key acts as a second app on the same
            // plan.
            ResourceManagerEnvs.Arm.Resources[site.Key + "-other"] = site.Value.DeepClone().AsObject();
        }

        var items = await StreamAsync("DeleteEnvironmentAsync", new DeleteEnvironmentRequestDto { ProjectId = s.ProjectId, EnvironmentName = "Qa" }, s.Token);

        Assert.NotNull(items.Last().ErrorMessage);
        var kept = Assert.Single(Project(s.ProjectId).Environments);
        // Names of resources already deleted stay cleared after the failure, while the plan, which
        // could not be deleted, keeps its name.
        Assert.Equal(("", "", env.AzureAppServicePlanName), (kept.AzureStaticWebAppName, kept.AzureAppServiceName, kept.AzureAppServicePlanName));
    }

    [Fact]
    public async Task DeployEnvironment_PointsTheReleaseBranchAtMainAndFollowsTheRun()
    {
        var s = await SetUpAsync(DeploymentProviderType.Azure);
        // The project's bare repository, where the release branch is checked after the deploy.
        var bare = TestProjects.BareRepo(fixture, s.ProjectId);
        // An environment record holding only a name, added directly so the deploy has a target
        // without running creation.
        lock (fixture.Cloud.Lock) Project(s.ProjectId).Environments.Add(new ProjectEnvironmentDto { Name = "Dev" });

        var items = await StreamAsync("DeployEnvironmentLocalAsync", new DeployEnvironmentLocalRequestDto { ProjectId = s.ProjectId, EnvironmentName = "Dev" }, s.Token);

        Assert.All(items.Last().Steps, step => Assert.True(step.IsCompleted, step.ErrorMessage));
        // The deploy reports exactly two steps, all of which must complete.
        Assert.Equal(2, items.Last().Steps.Count);
        var main = Git(bare, "rev-parse", "main");
        // "release/dev" must point at the same commit as main after the deploy.
        Assert.Equal(main, Git(bare, "rev-parse", "release/dev"));
        Assert.Equal(main, Project(s.ProjectId).Environments[0].CommitSha);
    }

    [Fact]
    public async Task GetFullEnvironmentConfig_CopiesTheEnvironmentMatchedExactly()
    {
        var (s, _) = await SharedAzureAsync();
        var env = Project(s.ProjectId).Environments[0];

        var info = await fixture.CallAsync<FullEnvironmentInfoDto>(Manager, "GetFullEnvironmentConfigAsync", new GetEnvironmentConfigRequestDto { ProjectId = s.ProjectId, EnvironmentName = "Dev" }, s.Token);
        // Environment lookup here is exact: "dev" does not find "Dev" and the call answers 500.
        var wrongCase = await fixture.PostAsync(Manager, "GetFullEnvironmentConfigAsync", new GetEnvironmentConfigRequestDto { ProjectId = s.ProjectId, EnvironmentName = "dev" }, s.Token);

        Assert.Equal((s.ProjectName, env.SupabaseProjectRef, env.AzureAppServicePlanSku, env.AzureStaticWebAppUrl), (info.ProjectName, info.SupabaseProjectRef, info.AzureAppServicePlanSku, info.AzureStaticWebAppUrl));
        // Config values must match in order on name, value and secret id.
        Assert.Equal(env.ConfigValues.Select(c => (c.Name, c.Value, c.SecretId)), info.ConfigValues.Select(c => (c.Name, c.Value, c.SecretId)));
        Assert.Equal(HttpStatusCode.InternalServerError, wrongCase.StatusCode);
    }

    [Fact]
    public async Task GetEnvironmentDeployOutput_AnswersTheEnvironmentReleaseFolder()
    {
        var (s, _) = await SharedAzureAsync();
        // "Dev Build" is not a created environment; the answer depends only on whether its release
        // folder exists.
        var request = new GetEnvironmentDeployOutputRequestDto { ProjectId = s.ProjectId, EnvironmentName = "Dev Build" };
        var none = await fixture.CallAsync<GetEnvironmentDeployOutputResponseDto>(Manager, "GetEnvironmentDeployOutputAsync", request, s.Token);
        var release = Path.Combine(ProjectPathHelper.GetProjectRoot(s.ProjectName), "react-app", "release");
        // The expected folder is react-app/release/<safe form of the name>/win-unpacked under the
        // project root.
        var unpacked = Directory.CreateDirectory(Path.Combine(release, NameNormalizer.ToSafeName("Dev Build"), "win-unpacked")).FullName;

        var found = await fixture.CallAsync<GetEnvironmentDeployOutputResponseDto>(Manager, "GetEnvironmentDeployOutputAsync", request, s.Token);

        // Before the folder exists the path comes back null; afterwards it is the full path of the
        // created folder.
        Assert.Null(none.LocalArtifactOutputPath);
        Assert.Equal(unpacked, found.LocalArtifactOutputPath);
    }

    [Fact]
    public async Task UpdateEnvironmentResourceSku_ChangesAzureTiersThePolicyAllows()
    {
        var (s, _) = await SharedAzureAsync();
        UpdateEnvironmentResourceSkuRequestDto Request(string key, string sku) => new() { ProjectId = s.ProjectId, EnvironmentName = "Dev", ResourceKey = key, Sku = sku };

        // The static web app moves to Standard first, so the refused move below is judged from
        // Standard.
        var swa = await fixture.CallAsync<EnvironmentOperationProgressDto>(Manager, "UpdateEnvironmentResourceSkuAsync", Request("static", "Standard"), s.Token);
        // The plan SKU "Basic B2" is recorded on the environment as "B2".
        var plan = await fixture.CallAsync<EnvironmentOperationProgressDto>(Manager, "UpdateEnvironmentResourceSkuAsync", Request("appserver", "Basic B2"), s.Token);
        // Standard to Premium is not allowed for the static resource; the refusal comes back as a
        // 500 whose JSON "error" names the key, the current tier and the requested one.
        var refused = await fixture.PostAsync(Manager, "UpdateEnvironmentResourceSkuAsync", Request("static", "Premium"), s.Token);

        Assert.True(swa.Success && plan.Success, swa.ErrorMessage ?? plan.ErrorMessage);
        var env = Project(s.ProjectId).Environments[0];
        Assert.Equal(("Standard", "B2"), (env.AzureStaticWebAppSku, env.AzureAppServicePlanSku));
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Equal(string.Format(English.T(LocalStringKey.Project_UnsupportedSkuTransition), "static", "Standard", "Premium"),
            JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ConfigureSupabaseAuthForCustomDomain_ChecksProjectThenEnvironmentThenDomain()
    {
        var (s, _) = await SharedAzureAsync();
        Task<ConfigureSupabaseAuthForCustomDomainResponseDto> Call(Guid project, string env, string domain) =>
            fixture.CallAsync<ConfigureSupabaseAuthForCustomDomainResponseDto>(Manager, "ConfigureSupabaseAuthForEnvironmentCustomDomainAsync",
                new ConfigureSupabaseAuthForCustomDomainRequestDto { ProjectId = project, EnvironmentName = env, CustomDomain = domain }, s.Token);

        // Each call fills one more field, so each answer shows which check runs next: project id,
        // then environment name, then domain.
        var noProject = await Call(Guid.Empty, "", "");
        var noEnvironment = await Call(s.ProjectId, "", "");
        var noDomain = await Call(s.ProjectId, "dev", "");
        // Lowercase "dev" is accepted here, unlike GetFullEnvironmentConfigAsync, which answers
        // 500 for it.
        var configured = await Call(s.ProjectId, "dev", "shop.example.com");

        Assert.Equal(English.T(LocalStringKey.Project_ProjectIdRequired), noProject.Message);
        Assert.Equal(English.T(LocalStringKey.Project_EnvironmentNameRequired), noEnvironment.Message);
        Assert.Equal(English.T(LocalStringKey.Environments_CustomDomain_DomainRequired), noDomain.Message);
        Assert.True(configured.Success, configured.Message);
    }

    /// <summary>
    /// Runs git in the given folder with each argument passed as its own list entry, then returns
    /// trimmed standard output; a non-zero exit fails the test with git's error output.
    /// </summary>
    private static string Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEnd().Trim();
        var error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        Assert.True(git.ExitCode == 0, error);
        return output;
    }
}
