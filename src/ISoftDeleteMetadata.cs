namespace Substantive.ComponentModel;

/// <summary>
/// An entity that is marked as deleted on removal instead of being deleted from the database.
/// </summary>
public interface ISoftDeleteMetadata
{
    /// <summary>
    /// Gets or sets a value indicating whether the entity has been deleted.
    /// </summary>
    bool Deleted { get; set; }

    /// <summary>
    /// Gets or sets when the entity was deleted.
    /// </summary>
    DateTimeOffset? DeletedAt { get; set; }
}
