/*
 * Times every data-reader execution EF Core reports, sync or async, and logs it through one of two
 * logger extensions. The choice depends on whether the duration exceeds a millisecond threshold
 * fixed at construction. Non-query and scalar executions are not overridden, so they are not
 * logged here, and the reader is passed on unchanged.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// A <see cref="DbCommandInterceptor"/> that logs long-running SQL commands.
/// </summary>
public class LogLongRunningCommandInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// Compared with a strict greater-than: with the default 500, a 500 ms command takes the
    /// ordinary path and a 500.1 ms one the long-running path.
    /// </summary>
    private readonly int runningThreshold;
    private readonly ILogger logger;

    /// <summary>Initializes a new instance of the <see cref="LogLongRunningCommandInterceptor"/> class with the specified logger factory and threshold.</summary>
    /// <param name="loggerFactory">The logger factory.</param>
    /// <param name="longRunningThreshold">The long-running threshold, in milliseconds - default is 500ms.</param>
    public LogLongRunningCommandInterceptor(ILoggerFactory loggerFactory, int longRunningThreshold = 500)
    {
        logger = loggerFactory.CreateLogger(nameof(LogLongRunningCommandInterceptor));
        this.runningThreshold = longRunningThreshold;
    }

    /// <inheritdoc />
    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default)
    {
        // This runs after execution, when eventData carries the measured Duration, and before the
        // reader is handed back to the caller.
        ProcessDbCommandAndEvent(command, eventData);
        return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
    }

    /// <inheritdoc />
    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        ProcessDbCommandAndEvent(command, eventData);
        return base.ReaderExecuted(command, eventData, result);
    }

    private void ProcessDbCommandAndEvent(DbCommand command, CommandExecutedEventData eventData)
    {
        // The text is shortened whichever branch logs it.
        var dbCommandText = Truncate(command.CommandText);

        if (eventData.Duration.TotalMilliseconds > runningThreshold)
        {
            logger.LogLongRunningDbCommand(dbCommandText, eventData.Duration.TotalMilliseconds, eventData);
        }
        else
        {
            logger.LogRunningDbCommand(dbCommandText, eventData.Duration.TotalMilliseconds, eventData);
        }
    }

    /// <summary>
    /// A 250-character command becomes its first 200 characters plus "...", 203 in all; null or
    /// empty text is returned as is, and text of exactly 200 characters is untouched.
    /// </summary>
    private static string Truncate(string s, int len = 200)
    {
        return string.IsNullOrEmpty(s) ? s : (s.Length <= len ? s : s[..len] + "...");
    }
}
