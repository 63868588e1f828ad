/*
 * Exercises the HTTP invoker through AppFixture. A call without a token must get 401 with an
 * "error" property. A body that cannot be parsed must get 500 with a non-empty error message. Two
 * projects created at the same time must each land in a workspace owned by the user who created
 * it.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace App.Local.Tests;

/// <summary>The invoker's rules every handler rests on: sign-in required, errors as {"error"}, each call as its own user.</summary>
[Collection("App")]
public class InvokerTests(AppFixture fixture)
{
    [Fact]
    public async Task RequireAuthenticatedHandler_WithoutToken_Answers401()
    {
        var response = await fixture.PostAsync("LocalUserManager", "GetAzureAuthUrlAsync");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.True(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.TryGetProperty("error", out _));
    }

    [Fact]
    public async Task HandlerFailure_Answers500WithTheMessage()
    {
        var token = await fixture.SignInAsync();
        // The request is built by hand so the raw body can be text that is not valid JSON; the
        // expected 500 comes from the handler failing on that body.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/LocalUserManager/SaveSupabaseTokenConfig")
        {
            Content = new StringContent("{not json", Encoding.UTF8, "application/json"),
            Headers = { { "Authorization", "Bearer " + token } }
        };

        var response = await fixture.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task ConcurrentCalls_EachRunsAsItsOwnUser()
    {
        // Each CreateLocalProject waits seconds for the new repository while the other user's call comes in.
        var created = await Task.WhenAll(TestProjects.CreateAsync(fixture, "First User App"), TestProjects.CreateAsync(fixture, "Second User App"));

        lock (fixture.Cloud.Lock)
        {
            // The workspace of each project must map back to the user id that CreateAsync returned
            // for it; if one call ran as the other user, the owners would be swapped.
            foreach (var p in created) Assert.Equal(p.UserId, fixture.Cloud.WorkspaceOwners[fixture.Cloud.ProjectStore[p.ProjectId].WorkspaceId]);
        }
    }
}
