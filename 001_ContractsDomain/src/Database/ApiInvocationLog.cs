/*
 * Holds one logged API invocation: caller identity, the invoked method and its serialized
 * argument, trace id and request headers, response type and body, success flag with error text, a
 * streaming flag and the service name.
 */
using System;

namespace Contracts.Domain.Database;

public class ApiInvocationLog : BaseEntity
{
    public DateTime RequestTimestampUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Has no default, unlike RequestTimestampUtc, so it stays null until something assigns it.
    /// </summary>
    public DateTime? ResponseTimestampUtc { get; set; }

    public string? UserId { get; set; }
    public string? UserEmail { get; set; }

    public string? ManagerName { get; set; }
    public string? MethodName { get; set; }
    public string? ParameterTypeName { get; set; }
    public string? ParameterJson { get; set; }

    public string? TraceId { get; set; }
    public string? RequestHeadersJson { get; set; }

    public string? ResponseTypeName { get; set; }
    public string? ResponseBodyJson { get; set; }

    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public bool IsStreaming { get; set; }

    public string? Service { get; set; }
}
