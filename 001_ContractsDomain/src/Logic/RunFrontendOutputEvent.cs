/*
 * Defines the events a front-end run reports: missing tools, a failed dependency install, build
 * errors singly or batched, start, process spawn, log output, hot reload, termination, build
 * cleared and TypeScript diagnostics. Every event derives from one base that stamps a UTC
 * timestamp, so consumers can switch on the concrete type and order events by time. Each concrete
 * event takes its payload through its constructor. Optional arguments default to null, except the
 * build-cleared message.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Logic;

public abstract class RunFrontendOutputEvent
{
    /// <summary>
    /// Set to the current UTC time when the event object is created; the setter allows overriding
    /// it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class FrontendToolsNotInstalledEvent : RunFrontendOutputEvent
{
    public FrontendToolsNotInstalledEvent(string details)
    {
        Details = details;
    }

    public string Details { get; set; }
}

public class FrontendDependenciesInstallFailedEvent : RunFrontendOutputEvent
{
    public FrontendDependenciesInstallFailedEvent(string errorText)
    {
        ErrorText = errorText;
    }

    public string ErrorText { get; set; }
}

public class FrontendBuildErrorEvent : RunFrontendOutputEvent
{
    /// <summary>
    /// Only the message is required; file, line, column and error code stay null when the error has
    /// no location.
    /// </summary>
    public FrontendBuildErrorEvent(
        string message,
        string? filePath = null,
        int? lineNumber = null,
        int? columnNumber = null,
        string? errorCode = null)
    {
        Message = message;
        FilePath = filePath;
        LineNumber = lineNumber;
        ColumnNumber = columnNumber;
        ErrorCode = errorCode;
    }

    public string Message { get; set; }
    public string? FilePath { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? ErrorCode { get; set; }
}

public sealed class FrontendBuildErrorBatchEvent : RunFrontendOutputEvent
{
    /// <summary>
    /// Carries several build errors in one event; the list is stored exactly as passed.
    /// </summary>
    public FrontendBuildErrorBatchEvent(IReadOnlyList<FrontendBuildErrorEvent> errors)
    {
        Errors = errors;
    }

    public IReadOnlyList<FrontendBuildErrorEvent> Errors { get; }
}

public class FrontendStartedEvent : RunFrontendOutputEvent
{
    public FrontendStartedEvent(string? url = null)
    {
        Url = url;
    }

    public string? Url { get; set; }
}

// Emitted once, right after the npm process is spawned
public sealed class FrontendProcessStartedEvent : RunFrontendOutputEvent
{
    public FrontendProcessStartedEvent(int processId)
    {
        ProcessId = processId;
    }

    public int ProcessId { get; set; }
}

// Generic log messages, dev server output, etc.
public class FrontendRunningLogEvent : RunFrontendOutputEvent
{
    public string Message { get; set; }

    public FrontendRunningLogEvent(string message)
    {
        Message = message;
    }
}

public class FrontendHotReloadingEvent : RunFrontendOutputEvent
{
    /// <summary>
    /// Unlike the log event's message, this one is read-only once constructed.
    /// </summary>
    public string Message { get; }

    public FrontendHotReloadingEvent(string message)
    {
        Message = message;
    }

    /// <summary>
    /// For the message "src/App.tsx changed" this returns "FrontendHotReloadingEvent: src/App.tsx
    /// changed".
    /// </summary>
    public override string ToString() => $"{nameof(FrontendHotReloadingEvent)}: {Message}";
}

public class FrontendTerminatedEvent : RunFrontendOutputEvent
{
    public int ExitCode { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// Reason is optional and stays null when only the exit code is known.
    /// </summary>
    public FrontendTerminatedEvent(int exitCode, string? reason = null)
    {
        ExitCode = exitCode;
        Reason = reason;
    }
}

public sealed class FrontendBuildClearedEvent : RunFrontendOutputEvent
{
    /// <summary>
    /// Called with no argument, the message is "Build fixed".
    /// </summary>
    public FrontendBuildClearedEvent(string message = "Build fixed")
    {
        Message = message;
    }

    public string Message { get; }
}

public sealed class FrontendTypeScriptDiagnosticsEvent : RunFrontendOutputEvent
{
    public FrontendTypeScriptDiagnosticsEvent(IReadOnlyList<TypeScriptDiagnostic> diagnostics)
    {
        Diagnostics = diagnostics;
    }

    public IReadOnlyList<TypeScriptDiagnostic> Diagnostics { get; }
}

/// <summary>
/// One TypeScript diagnostic. Only Message is non-null (empty by default); file, position, code and
/// category may be absent.
/// </summary>
public sealed class TypeScriptDiagnostic
{
    public string? FilePath { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public string? Code { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Category { get; set; }
}
