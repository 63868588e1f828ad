/*
 * Event arguments carrying one LogEntry, fixed at construction and read-only.
 */
using System;

namespace Contracts.Domain.Logic.BuildRun;

public class LogEventArgs : EventArgs
{
    public LogEntry Log { get; }

    public LogEventArgs(LogEntry log)
    {
        Log = log;
    }
}
