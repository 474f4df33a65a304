namespace Substantive.ComponentModel;

/// <summary>
/// An entity whose creation and last update times are recorded on save.
/// </summary>
public interface ITimestampMetadata
{
    /// <summary>
    /// Gets or sets when the entity was first saved.
    /// </summary>
    DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets when the entity was last saved.
    /// </summary>
    DateTimeOffset? UpdatedAt { get; set; }
}
