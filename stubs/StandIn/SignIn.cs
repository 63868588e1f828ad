// Stands in for the cloud's sign-in: POST /auth/token {"email"} issues a JWT (sub = the user's id, plus
// email and name claims) for a user the cloud holds (Cloud.Users) and tells their workspace id.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Contracts.Dto;
using Microsoft.IdentityModel.Tokens;

namespace StandIn;

public static class SignIn
{
    private static readonly SymmetricSecurityKey Key = new(RandomNumberGenerator.GetBytes(32));

    public static void MapSignIn(this WebApplication app)
    {
        app.MapPost("/auth/token", (SignInRequest request, Cloud cloud) =>
        {
            UserDto? user;
            Guid? workspaceId;
            lock (cloud.Lock)
            {
                user = cloud.Users.Values.FirstOrDefault(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase));
                workspaceId = cloud.WorkspaceOwners.Where(w => w.Value == user?.Id).Select(w => (Guid?)w.Key).FirstOrDefault();
            }
            return user == null
                ? Results.Json(new { error = $"No user with email {request.Email}." }, StandInProgram.Json, statusCode: StatusCodes.Status401Unauthorized)
                : Results.Json(new { token = IssueToken(user), workspaceId }, StandInProgram.Json);
        });
    }

    public static string IssueToken(UserDto user) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
        issuer: "stand-in-cloud",
        claims: [new Claim("sub", user.Id.ToString()), new Claim("email", user.Email), new Claim("name", user.Name)],
        expires: DateTime.UtcNow.AddHours(12),
        signingCredentials: new SigningCredentials(Key, SecurityAlgorithms.HmacSha256)));

    /// <summary>The caller's user id: the sub claim of the bearer token, if any.</summary>
    public static Guid? UserIdOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        var handler = new JwtSecurityTokenHandler();
        return handler.CanReadToken(token) && Guid.TryParse(handler.ReadJwtToken(token).Subject, out var id) ? id : null;
    }

    public class SignInRequest
    {
        public string Email { get; set; } = "";
    }
}
