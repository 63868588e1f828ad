using System.Net;
using System.Text;
using System.Text.Json;

namespace App.Local.Tests;

/// <summary>The invoker's rules every handler rests on: sign-in required, and errors as {"error"}.</summary>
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
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/LocalUserManager/SaveSupabaseTokenConfig")
        {
            Content = new StringContent("{not json", Encoding.UTF8, "application/json"),
            Headers = { { "Authorization", "Bearer " + token } }
        };

        var response = await fixture.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString()));
    }
}
