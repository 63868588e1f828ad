/*
 * Defines the events a back-end project run reports: missing tools, a denied certificate, the
 * selected port, build errors and warnings, log output and application start. All share a base
 * with a UTC creation timestamp. Errors and warnings also share a diagnostic base that holds the
 * message and an optional source location.
 */
using System;

namespace Contracts.Domain.Logic;

public abstract class RunProjectOutputEvent
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class ToolsNotInstalledEvent : RunProjectOutputEvent
{
    public ToolsNotInstalledEvent(string details)
    {
        Details = details;
    }

    public string Details { get; set; }
}

public class UserDeniedCertificateEvent : RunProjectOutputEvent
{
    public UserDeniedCertificateEvent(string details)
    {
        Details = details;
    }

    public string Details { get; set; }
}

public class PortSelectedEvent : RunProjectOutputEvent
{
    public PortSelectedEvent(int port)
    {
        Port = port;
    }

    public int Port { get; set; }
}

/// <summary>
/// Errors and warnings differ only by type, so consumers tell them apart with type checks. The
/// constructor takes only the message, so FilePath, LineNumber, ColumnNumber and ErrorCode are set
/// through properties afterwards.
/// </summary>
public abstract class BuildDiagnosticEvent : RunProjectOutputEvent
{
    protected BuildDiagnosticEvent(string message) => Message = message;

    public string? Message { get; set; }
    public string? FilePath { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? ErrorCode { get; set; }
}

public class BuildErrorEvent : BuildDiagnosticEvent
{
    public BuildErrorEvent(string message) : base(message)
    {
    }
}

public class BuildWarningEvent : BuildDiagnosticEvent
{
    public BuildWarningEvent(string message) : base(message)
    {
    }
}

public class RunningLogEvent : RunProjectOutputEvent
{
    public RunningLogEvent(string message)
    {
        Message = message;
    }

    public string Message { get; set; }
}

public class ApplicationStartedEvent : RunProjectOutputEvent
{
    public ApplicationStartedEvent(string? listeningUrl = null)
    {
        ListeningUrl = listeningUrl;
    }

    public string? ListeningUrl { get; set; }
}
