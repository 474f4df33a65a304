using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq.Expressions;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Utility methods for configuring Entity Framework Core contexts for SQL Server.
/// </summary>
public static class MsSqlDbContextUtils
{
    private const string DateTimeOffsetColumnType = "datetimeoffset";

    /// <summary>
    /// Forces <see cref="DateTimeOffset"/> properties to use the SQL Server <c>datetimeoffset</c> column type.
    /// </summary>
    /// <remarks>
    /// This applies to scalar properties and nullable properties of type <see cref="DateTimeOffset"/>.
    /// </remarks>
    /// <param name="modelBuilder">The model builder to configure.</param>
    /// <returns>The same <see cref="ModelBuilder"/> instance.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="modelBuilder"/> is <see langword="null"/>.</exception>
    public static ModelBuilder HasDateTimeOffsetColumns(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        // Loops over every entity type in the model built so far, so it should be called after all
        // entities have been registered.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // Matches both DateTimeOffset and nullable DateTimeOffset. Any column type set
                // earlier on such properties is overwritten.
                if (property.ClrType == typeof(DateTimeOffset) || property.ClrType == typeof(DateTimeOffset?))
                {
                    property.SetColumnType(DateTimeOffsetColumnType);
                }
            }
        }

        return modelBuilder;
    }
}
