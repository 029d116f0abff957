/*
 * Severity levels and a timestamped record for diagnostic log lines.
 */
using System;
using System.Collections.Concurrent;

namespace BrireTo.UploadUtility.Services;

public enum LogLevel
{
    Info,
    Ok,
    Warn,
    Error,
}

public sealed record LogEntry(DateTimeOffset At, LogLevel Level, string Message);
