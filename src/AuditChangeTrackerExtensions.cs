using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Substantive.ComponentModel;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Provides extension methods for the <see cref="ChangeTracker"/> class to manage audit timestamps.
/// </summary>
public static class AuditChangeTrackerExtensions
{
    /// <summary>
    /// Extends the <see cref="ChangeTracker"/>'s SaveChanges method by updating the creation and update timestamps for added and modified entities.
    /// </summary>
    /// <param name="changeTracker">The <see cref="ChangeTracker"/> on which to apply the updates.</param>
    public static void UpdateTimestamps(this ChangeTracker changeTracker)
    {
        // States are taken as they are now; callers outside the context pipeline should call
        // DetectChanges first, or edited entities stay Unchanged.
        var auditEntries = changeTracker.Entries()
            .Where(entry => entry.Entity is ITimestampMetadata &&
                            (entry.State is EntityState.Added or EntityState.Modified));

        foreach (var auditEntry in auditEntries)
        {
            // DateTimeOffset.Now is read once for each entry, so CreatedAt and UpdatedAt match on
            // added entities but may differ between entities in the same save.
            var updateDate = DateTimeOffset.Now;
            var entityTimestampMetadata = (ITimestampMetadata)auditEntry.Entity;

            // Update the UpdatedAt
            entityTimestampMetadata.UpdatedAt = updateDate;

            // If the entity is being added, set the creation timestamp as the current date
            if (auditEntry.State == EntityState.Added)
            {
                // CreatedAt is never written for Modified entries, so a changed value there is
                // still saved.
                entityTimestampMetadata.CreatedAt = updateDate;
            }
        }
    }

    /// <summary>
    /// Extends the <see cref="ChangeTracker"/>'s SaveChanges method by mark as deleted all entities un-tracked for deleting.
    /// </summary>
    /// <param name="changeTracker">The <see cref="ChangeTracker"/> on which to apply the updates.</param>
    public static void SoftDeleteEntities(this ChangeTracker changeTracker)
    {
        // Runs after UpdateTimestamps, so the Deleted entries handled here get DeletedAt but no
        // new UpdatedAt.
        var deletedEntries = changeTracker.Entries()
            .Where(e => e.Entity is ISoftDeleteMetadata && e.State == EntityState.Deleted);

        foreach (var entry in deletedEntries)
        {
            // Switching to Modified turns the DELETE into an UPDATE, and every property is marked
            // modified, so the whole row is written.
            entry.State = EntityState.Modified;
            ((ISoftDeleteMetadata)entry.Entity).Deleted = true;
            ((ISoftDeleteMetadata)entry.Entity).DeletedAt = DateTimeOffset.Now;
        }
    }
}
