using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Provides high-performance, type-safe structured logging extensions for database diagnostics.
/// Uses source-generated logging methods for optimal performance and compile-time safety.
/// </summary>
[ExcludeFromCodeCoverage]
internal static partial class LoggerExtensions
{
    /// <summary>
    /// Begins an operation-correlated logging scope for distributed tracing and log aggregation.
    /// Log events written while the scope is active carry the operation metadata.
    /// </summary>
    /// <param name="logger">The logger instance to which the scope is attached.</param>
    /// <param name="operationName">A human-readable name identifying the operation (e.g., "CreateUser").</param>
    /// <param name="operationId">Unique identifier (GUID) for correlating log entries within this operation scope.</param>
    /// <returns>
    /// An <see cref="IDisposable"/> that ends the scope when disposed. Always wrap in a using statement
    /// to ensure proper scope cleanup, even if exceptions occur.
    /// </returns>
    /// <remarks>
    /// Disconnected operations should create a child scope with the parent's operationId
    /// to maintain correlation across asynchronous boundaries.
    /// </remarks>
    /// <example>
    /// <code>
    /// using var scope = logger.BeginOperationScope("CreateUser", operationId);
    /// logger.LogInformation("Creating user {UserId}", userId);
    /// // All logs inside this scope will include OperationName and OperationId
    /// </code>
    /// </example>
    public static IDisposable BeginOperationScope(this ILogger logger, string operationName, Guid operationId)
        => OperationLogScope(logger, operationName, operationId);

    /// <summary>
    /// Log trace message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">An optional exception.</param>
    [LoggerMessage(
        EventId = 10_000,
        EventName = "GenericTraceLog",
        Level = LogLevel.Trace,
        Message = "{message}")]
    public static partial void LogTrace(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Log debug message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">An optional exception.</param>
    [LoggerMessage(
        EventId = 20_000,
        EventName = "GenericDebugLog",
        Level = LogLevel.Debug,
        Message = "{message}")]
    public static partial void LogDebug(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Log information message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">An optional exception.</param>
    [LoggerMessage(
        EventId = 30_000,
        EventName = "GenericInformationLog",
        Level = LogLevel.Information,
        Message = "{message}")]
    public static partial void LogInfo(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Log warning message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">An optional exception.</param>
    [LoggerMessage(
        EventId = 40_000,
        EventName = "GenericWarningLog",
        Level = LogLevel.Warning,
        Message = "{message}")]
    public static partial void LogWarning(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Log error message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="exception">An exception that initiated this error log.</param>
    /// <param name="message">An optional message.</param>
    [LoggerMessage(
        EventId = 50_000,
        EventName = "GenericErrorLog",
        Level = LogLevel.Error,
        Message = "{message}")]
    public static partial void LogError(this ILogger logger, Exception exception, string message = "");

    /// <summary>
    /// Log critical message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="exception">An exception that initiated this critical log.</param>
    /// <param name="message">An optional message.</param>
    [LoggerMessage(
        EventId = 60_000,
        EventName = "GenericCriticalLog",
        Level = LogLevel.Critical,
        SkipEnabledCheck = true,
        Message = "{message}")]
    public static partial void LogCritical(this ILogger logger, Exception exception, string message = "");

    /// <summary>
    /// Log DbCommand running trace.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="commandText">The database command text being executed.</param>
    /// <param name="durationInMilliseconds">The duration of the command execution in milliseconds.</param>
    /// <param name="eventData">The event data for command execution.</param>
    [LoggerMessage(
        EventId = 10_003,
        Level = LogLevel.Trace,
        Message = "DbCommand: {commandText}, Duration: {durationInMilliseconds} ms")]
    public static partial void LogRunningDbCommand(this ILogger logger, string commandText, double durationInMilliseconds, [LogProperties(OmitReferenceName = false, SkipNullProperties = false)] CommandExecutedEventData? eventData);

    /// <summary>
    /// Log DbCommand warning-level long-running trace.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="commandText">The database command text being executed.</param>
    /// <param name="durationInMilliseconds">The duration of the command execution in milliseconds.</param>
    /// <param name="eventData">The event data for command execution.</param>
    [LoggerMessage(
        EventId = 40_003,
        Level = LogLevel.Warning,
        Message = "Long-running DbCommand: {commandText}, Duration: {durationInMilliseconds} ms")]
    public static partial void LogLongRunningDbCommand(this ILogger logger, string commandText, double durationInMilliseconds, [LogProperties(OmitReferenceName = false, SkipNullProperties = false)] CommandExecutedEventData? eventData);

    /// <summary>
    /// Log audit log entry.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="instance">The audit entry entity instance.</param>
    /// <param name="message">An optional message.</param>
    /// <param name="exception">An optional exception.</param>
    [LoggerMessage(
        EventId = 30_003,
        EventName = "AuditLogEntry",
        Level = LogLevel.Information,
        Message = "{message}")]
    public static partial void LogAuditEntry(this ILogger logger, [LogProperties(OmitReferenceName = false, SkipNullProperties = false)] AuditEntry? instance, string message = "", Exception? exception = null);

    /// <summary>
    /// Log database schema drift detected. Application is exiting.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="exception">An exception that initiated this critical log.</param>
    [LoggerMessage(
        EventId = 60_002,
        EventName = "DatabaseSchemaDriftDetected",
        Level = LogLevel.Critical,
        SkipEnabledCheck = true,
        Message = "Schema drift detected. Application terminated.")]
    public static partial void LogDatabaseSchemaDriftDetected(this ILogger logger, Exception exception);

    /// <summary>
    /// Defines the log scope template for operation-correlating logs.
    /// Uses <see cref="LoggerMessage.DefineScope{T1,T2}"/> from Microsoft.Extensions.Logging so that
    /// active scopes are enriched with <c>OperationName</c> and <c>OperationId</c> by the logger factory.
    /// </summary>
    private static readonly Func<ILogger, string, Guid, IDisposable?> OperationLogScope =
        LoggerMessage.DefineScope<string, Guid>("OperationName: {OperationName}, OperationId: {OperationId}");
}
