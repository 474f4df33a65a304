// Stand-in for the CommunityToolkit.Datasync.Server package, which the package registry here does not
// serve: it holds only the member of ITableData that this library uses.
namespace CommunityToolkit.Datasync.Server;

/// <summary>
/// An entity that a Datasync table controller serves.
/// </summary>
public interface ITableData
{
    /// <summary>
    /// Gets or sets the opaque version token used for optimistic concurrency.
    /// </summary>
    byte[] Version { get; set; }
}
