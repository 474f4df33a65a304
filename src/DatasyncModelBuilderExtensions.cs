using CommunityToolkit.Datasync.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Provides EF Core model configuration extensions for Datasync server entities.
/// </summary>
public static class DatasyncModelBuilderExtensions
{
    /// <summary>
    /// Configures all <see cref="ITableData"/> entity types so the <c>Version</c> property
    /// is an application-managed concurrency token (opt-out mode).
    /// </summary>
    /// <param name="modelBuilder">The EF Core model builder.</param>
    /// <returns>The same <see cref="ModelBuilder"/> instance for chaining.</returns>
    public static ModelBuilder ConfigureDatasyncITableDataEntities(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        foreach (IMutableEntityType entityType in modelBuilder.Model.GetEntityTypes())
        {
            Type clrType = entityType.ClrType;
            // Only entity types implementing ITableData are touched; the rest of the model is left
            // as configured.
            if (!typeof(ITableData).IsAssignableFrom(clrType))
            {
                continue;
            }

            IMutableProperty? versionProperty = entityType.FindProperty(nameof(ITableData.Version));
            if (versionProperty is null)
            {
                continue;
            }

            // Datasync requires Version to be an opaque byte token, but many implementations use
            // different CLR types (e.g., byte[], string, guid, or time-based numeric tokens).
            // Allow the app/domain to opt in via [AutoRotateConcurrencyToken] because the provider
            // cannot determine whether a string/bigint may contain identity data.
            versionProperty.IsConcurrencyToken = true;
            // Turning off value generation lets the save-time rotation own the value instead of
            // the database.
            versionProperty.ValueGenerated = ValueGenerated.Never;
        }

        return modelBuilder;
    }
}
