namespace Contracts.Domain.Enums;

/// <summary>
/// Severity classification for IDE log entries (build , run, and console logs).
/// Values align with syslog-style levels, common for log indexing and OpenSearch-style workflows...
/// </summary>
public enum LogLevel
{
	/// <summary>
	/// Info and Information are separate members with different numbers, so code that checks one
	/// does not match the other.
	/// </summary>
	Info,
	Debug,
	Warning,
	Error,
	Fatal,
	Trace,
	Information,
	Unknown
}
