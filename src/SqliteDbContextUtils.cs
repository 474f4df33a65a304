using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>Utility extensions used by our <see cref="DbContext"/> implementations to help with SQLite.</summary>
public static class SqliteDbContextUtils
{
    /// <summary>Configures the model so that <see cref="DateTimeOffset"/> properties are stored as 64-bit integers using
    /// <see cref="DateTimeOffsetToBinaryConverter"/>.</summary>
    /// <param name="modelBuilder">The model builder.</param>
    /// <returns>The model builder.</returns>
    public static ModelBuilder HasDateTimeOffsetColumns(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        // Find all properties of type DateTimeOffset in all entities and set the conversion
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Get all properties of type DateTimeOffset
            var properties = entityType.ClrType.GetProperties()
                .Where(p => p.PropertyType == typeof(DateTimeOffset) || p.PropertyType == typeof(DateTimeOffset?));

            foreach (var property in properties)
            {
                // Configure the property to use the converter
                entityType.FindProperty(property.Name)?.SetValueConverter(new DateTimeOffsetToBinaryConverter());
            }
        }

        // Returning the builder allows the call to be chained inside model configuration.
        return modelBuilder;
    }

    /// <summary>Configures the specified property as a concurrency token to facilitate optimistic concurrency.</summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <param name="entity">The entity configuration to be extended.</param>
    /// <param name="rowVersionProperty">The row version expression.</param>
    /// <returns>The entity configuration so that it can be chained.</returns>
    public static EntityTypeBuilder<TEntity> ConfigureRowVersionAsConcurrencyToken<TEntity>(this EntityTypeBuilder<TEntity> entity, Expression<Func<TEntity, byte[]>> rowVersionProperty)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(rowVersionProperty);

        // In SQLite we have to specify a default value for the Tag property so that it gets identified as a row version.
        // This is not that same thing as setting a "default value" in SQLite because in real-world data-driven contexts we
        // absolutely do NOT want the database itself to generate a default value for this property (which is what the DefaultValue"
        // annotation does)-- it is strictly meant for internal use by Entity Framework Core, or any other framework running on top
        // of Entity Framework Core, so that we can utilize optimistic concurrency via byte[] IsConcurrencyToken columns.

        entity.Property(rowVersionProperty)
            .ValueGeneratedNever() // do NOT generate the value in the database, this overrides what happens by default with HasDefaultValue
            .IsConcurrencyToken()
            .HasDefaultValue(Array.Empty<byte>()); // tell SQLite that the default value for the column is an empty byte array

        return entity;
    }

    /// <summary>Sets the specified JSON-serializable property to use SQLite's <c>TEXT</c> column type.</summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="TProperty">The JSON-serializable property type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration to be extended.</param>
    /// <param name="propertyExpression">The lambda expression representing the property to be configured.</param>
    /// <returns>The property builder so that it can be chained.</returns>
    public static PropertyBuilder<TProperty> HasJsonTextColumn<TEntity, TProperty>(this EntityTypeBuilder<TEntity> entityTypeBuilder, Expression<Func<TEntity, TProperty>> propertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);

        return entityTypeBuilder.Property(propertyExpression)
            .HasColumnType("TEXT"); // SQLite does not natively support JSON objects
    }
}
