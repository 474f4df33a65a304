using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// An Entity Framework interceptor that logs audit information for entity changes.
/// </summary>
[Experimental("SUBSTANTIVE_20001")]
public class AuditLogInterceptor : SaveChangesInterceptor
{
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance with a logger.
    /// </summary>
    /// <param name="loggerFactory">Logger factory to resolve the interceptor logger.</param>
    public AuditLogInterceptor(ILoggerFactory loggerFactory)
    {
        // The category is the type's short name, not its full name, so log filters have to use
        // "AuditLogInterceptor".
        this.logger = loggerFactory.CreateLogger(nameof(AuditLogInterceptor));
    }

    /// <inheritdoc/>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Runs before the context's save, so it logs the states as they stand before DetectChanges
        // and the soft-delete conversion in the write-intensive context.
        LogAuditEntries(eventData);
        return base.SavingChanges(eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        LogAuditEntries(eventData);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void LogAuditEntries(DbContextEventData eventData)
    {
        var context = eventData.Context;
        if (context is null)
        {
            logger.LogWarning("AuditLogInterceptor invoked without DbContext instance.");
            return;
        }

        // Context DetectChanges is not called here; with auto-detect off, edited entities are
        // still Unchanged at this point and are not logged.
        var entries = context.ChangeTracker.Entries();
        var auditEntries = new List<AuditEntry>();
        foreach (var entry in entries)
        {
            // Unchanged and Detached entries are skipped.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
            {
                continue;
            }

            auditEntries.Add(AuditEntry.From(entry));
        }

        // Returns early, so nothing is logged for saves with no changes.
        if (auditEntries.Count == 0)
        {
            return;
        }

        foreach (var auditEntry in auditEntries)
        {
            logger.LogAuditEntry(auditEntry, "Entity change detected by AuditLogInterceptor");
        }
    }
}
