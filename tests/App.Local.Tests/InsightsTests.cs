/*
 * Checks that LocalInsightsManager.LogInvocation, resolved from a DI scope, still reports success
 * with the skipped-forwarding text while the fixture's cloud side lists InsightsManager as
 * failing. It also checks that the same method answers 404 over HTTP.
 */
using System.Net;
using App.Local.Managers;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;

namespace App.Local.Tests;

[Collection("App")]
public class InsightsTests(AppFixture fixture)
{
    [Fact]
    public async Task LogInvocation_CloudFailure_StillSucceedsWithSkippedMessage()
    {
        using var scope = fixture.App.Services.CreateScope();
        // FailingManagers belongs to the fixture shared by the App collection, so it is changed
        // only under Cloud.Lock, and the finally block removes the entry even when an assertion
        // throws.
        lock (fixture.Cloud.Lock) fixture.Cloud.FailingManagers.Add("InsightsManager");
        try
        {
            var result = await scope.ServiceProvider.GetRequiredService<LocalInsightsManager>().LogInvocation(new LogInvocationRequestDto { MethodName = "Any" });

            Assert.True(result.Success);
            Assert.Equal(new Localizer(LanguagePreference.English).T(LocalStringKey.Common_SkippedForwardingToCloud), result.Message);
        }
        finally
        {
            lock (fixture.Cloud.Lock) fixture.Cloud.FailingManagers.Remove("InsightsManager");
        }
    }

    [Fact]
    public async Task LogInvocation_IsNotReachableOverHttp()
    {
        var token = await fixture.SignInAsync();

        var response = await fixture.PostAsync("LocalInsightsManager", "LogInvocation", new LogInvocationRequestDto { MethodName = "Any" }, token);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
