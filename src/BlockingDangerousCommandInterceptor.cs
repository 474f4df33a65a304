/*
 * Rejects SQL sent through EF Core's non-query execution path before it reaches the database. The
 * sync and async hooks both run ValidateCommand, which trims the text and asks TryGetBlockedReason
 * for a reason. On a hit it logs a warning and throws InvalidOperationException, so the command
 * never runs. Reasons come first from prefix checks for TRUNCATE, DROP and DELETE without WHERE,
 * then from matching the first token against a fixed allow-list.
 */
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// A <see cref="DbCommandInterceptor"/> that blocks dangerous SQL commands from being executed.
/// </summary>
[Experimental("SUBSTANTIVE_20001")]
public class BlockingDangerousCommandInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// Compared case-insensitively against the first whitespace-delimited token; a leading keyword
    /// outside this list, such as SELECT or CREATE, blocks the command.
    /// </summary>
    private static readonly string[] AllowedCommands =
    [
        "INSERT",
        "UPDATE",
        "DELETE",
        "BEGIN",
        "COMMIT",
        "ROLLBACK",
        "SAVEPOINT",
        "RELEASE",
        "SET",
        "DECLARE",
        "EXEC",
        "EXECUTE",
        "PRAGMA"
    ];

    private readonly ILogger logger;

    /// <summary>Initializes a new instance of the <see cref="BlockingDangerousCommandInterceptor"/> class.</summary>
    /// <param name="loggerFactory">The logger factory.</param>
    public BlockingDangerousCommandInterceptor(ILoggerFactory loggerFactory)
    {
        // The logger category is the bare class name, not the namespace-qualified type name.
        logger = loggerFactory.CreateLogger(nameof(BlockingDangerousCommandInterceptor));
    }

    /// <inheritdoc />
    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        // Validation runs before the base call, so a thrown exception stops the command before
        // execution; reader and scalar executions are not overridden and pass through without this
        // check.
        ValidateCommand(command);
        return base.NonQueryExecuting(command, eventData, result);
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        ValidateCommand(command);
        return base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
    }

    private void ValidateCommand(DbCommand command)
    {
        // Remove any leading whitespace.
        var commandText = command.CommandText?.TrimStart() ?? string.Empty;

        if (!TryGetBlockedReason(commandText, out var blockedReason)) return;

        // The full command text goes to the log, while the exception message carries only the
        // reason.
        logger.LogWarning("Blocked dangerous SQL command. Reason: " + blockedReason + ". CommandText: " + command.CommandText);
        throw new InvalidOperationException("Blocked dangerous SQL command: " + blockedReason + ".");
    }

    private static bool TryGetBlockedReason(string sql, out string? blockedReason)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            blockedReason = null;
            return false;
        }

        // Extract the leading command (first keyword) from the SQL
        var leadingCommand = GetLeadingCommand(sql);
        if (leadingCommand is null)
        {
            blockedReason = null;
            return false;
        }

        // These prefix checks run before the allow-list, so TRUNCATE and DROP are reported by name
        // rather than as an unsupported command.
        if (sql.StartsWith("TRUNCATE", StringComparison.OrdinalIgnoreCase))
        {
            blockedReason = "TRUNCATE statement";
            return true;
        }
        if (sql.StartsWith("DROP", StringComparison.OrdinalIgnoreCase))
        {
            blockedReason = "DROP statement";
            return true;
        }

        // Block DELETE statements without WHERE clause
        if (sql.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase)
            && !sql.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
        {
            // Any WHERE anywhere in the text counts, case-insensitively: "DELETE FROM T" is
            // blocked, while "delete from t where id = 1" passes here and then matches DELETE in
            // the allow-list.
            blockedReason = "DELETE statement without WHERE clause";
            return true;
        }

        // Check if command is in the allowed list
        if (!IsAllowedCommand(leadingCommand))
        {
            blockedReason = "Unsupported command '" + leadingCommand + "'";
            return true;
        }

        blockedReason = null;
        return false;
    }

    /// <summary>
    /// Splits at the first space, tab, CR or LF: "UPDATE\tT SET x = 1" yields "UPDATE", and text
    /// with no separator, such as "COMMIT", is returned whole.
    /// </summary>
    private static string? GetLeadingCommand(string sql)
    {
        // Extract command - there are 4 characters that can separate a command from its parameters
        var firstSpace = sql.IndexOfAny([' ', '\t', '\r', '\n']);
        if (firstSpace < 0) return sql; // No separator found, return entire string
        else return sql[..firstSpace];
    }

    private static bool IsAllowedCommand(string commandName)
    {
        foreach (var allowed in AllowedCommands)
        {
            if (string.Equals(commandName, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
