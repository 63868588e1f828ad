/*
 * Records one call for logging: the user, the manager and method, the parameter type and JSON, the
 * trace id and headers, and the response body or error.
 */
namespace Contracts.Dto;

public class LogInvocationRequestDto
{
    /// <summary>
    /// Stamped with the current UTC time when the object is created unless a caller overrides it.
    /// The response time stays null until it is set.
    /// </summary>
    public DateTime RequestTimestampUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ResponseTimestampUtc { get; set; }
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public string? ManagerName { get; set; }
    public string? MethodName { get; set; }
    public string? ParameterTypeName { get; set; }
    public string? ParameterJson { get; set; }
    public string? TraceId { get; set; }
    public Dictionary<string, string>? RequestHeaders { get; set; }
    public string? ResponseTypeName { get; set; }
    public string? ResponseBodyJson { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsStreaming { get; set; }
    public string? Service { get; set; }
}
