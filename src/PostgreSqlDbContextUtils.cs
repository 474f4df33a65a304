using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NpgsqlTypes;
using System.Linq.Expressions;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Utility methods for configuring Entity Framework Core contexts for PostgreSQL.
/// </summary>
public static class PostgreSqlDbContextUtils
{
    private const string CitextExtensionName = "citext";
    private const string PgTrgmExtensionName = "pg_trgm";
    private const string TimestampWithTimeZoneColumnType = "timestamp with time zone";

    /// <summary>
    /// Configures a PostgreSQL extension used by the provider model.
    /// </summary>
    /// <param name="modelBuilder">The model builder to configure.</param>
    /// <param name="extensionName">The name of the PostgreSQL extension to enable.</param>
    /// <returns>The same <see cref="ModelBuilder"/> instance.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="modelBuilder"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="extensionName"/> is <see langword="null"/> or whitespace.</exception>
    public static ModelBuilder HasPostgreSqlExtension(this ModelBuilder modelBuilder, string extensionName)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        if (string.IsNullOrWhiteSpace(extensionName))
        {
            throw new ArgumentException("The PostgreSQL extension name is required.", nameof(extensionName));
        }

        // Only a model annotation is added. The extension is created in the database by
        // migrations.
        modelBuilder.HasPostgresExtension(extensionName);
        return modelBuilder;
    }

    /// <summary>
    /// Configures the PostgreSQL <c>citext</c> extension in the model.
    /// </summary>
    /// <param name="modelBuilder">The model builder to configure.</param>
    /// <returns>The same <see cref="ModelBuilder"/> instance.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="modelBuilder"/> is <see langword="null"/>.</exception>
    public static ModelBuilder UseCaseInsensitiveText(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        modelBuilder.HasPostgresExtension(CitextExtensionName);
        return modelBuilder;
    }

    /// <summary>
    /// Configures a PostgreSQL case-insensitive text column (<c>citext</c>).
    /// </summary>
    /// <typeparam name="TEntity">The CLR entity type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration builder.</param>
    /// <param name="propertyExpression">The property to configure.</param>
    /// <returns>The same property configuration builder.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="entityTypeBuilder"/> or <paramref name="propertyExpression"/> is <see langword="null"/>.
    /// </exception>
    public static PropertyBuilder<string> HasCaseInsensitiveTextColumn<TEntity>(
        this EntityTypeBuilder<TEntity> entityTypeBuilder,
        Expression<Func<TEntity, string>> propertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);

        // The citext column type only works if the extension is enabled too, for example with
        // UseCaseInsensitiveText.
        return entityTypeBuilder.Property(propertyExpression).HasColumnType(CitextExtensionName);
    }

    /// <summary>
    /// Configures the PostgreSQL <c>pg_trgm</c> extension in the model.
    /// </summary>
    /// <param name="modelBuilder">The model builder to configure.</param>
    /// <returns>The same <see cref="ModelBuilder"/> instance.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="modelBuilder"/> is <see langword="null"/>.</exception>
    public static ModelBuilder UseSimilaritySearch(this ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        modelBuilder.HasPostgresExtension(PgTrgmExtensionName);
        return modelBuilder;
    }

    /// <summary>
    /// Configures a full-text search column for PostgreSQL (<c>tsvector</c>).
    /// </summary>
    /// <typeparam name="TEntity">The CLR entity type.</typeparam>
    /// <typeparam name="TProperty">The declared property type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration builder.</param>
    /// <param name="propertyExpression">The property to configure.</param>
    /// <returns>The same property configuration builder.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="entityTypeBuilder"/> or <paramref name="propertyExpression"/> is <see langword="null"/>.
    /// </exception>
    public static PropertyBuilder<TProperty> HasFullTextSearchColumn<TEntity, TProperty>(
        this EntityTypeBuilder<TEntity> entityTypeBuilder,
        Expression<Func<TEntity, TProperty>> propertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);

        // Only the column type is set; how the column gets filled is left to the caller, unlike
        // the generated variant.
        return entityTypeBuilder.Property(propertyExpression).HasColumnType("tsvector");
    }

    /// <summary>
    /// Configures a generated <c>tsvector</c> column in PostgreSQL.
    /// </summary>
    /// <typeparam name="TEntity">The CLR entity type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration builder.</param>
    /// <param name="propertyExpression">The generated property to configure.</param>
    /// <param name="config">The PostgreSQL full-text configuration (for example <c>english</c>).</param>
    /// <param name="includedPropertyExpression">The source property expression used in <c>to_tsvector</c>.</param>
    /// <returns>The same entity configuration builder.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="entityTypeBuilder"/>, <paramref name="propertyExpression"/>, or
    /// <paramref name="includedPropertyExpression"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="ArgumentException"><paramref name="config"/> is <see langword="null"/> or whitespace.</exception>
    public static EntityTypeBuilder<TEntity> HasGeneratedFullTextSearchColumn<TEntity>(
        this EntityTypeBuilder<TEntity> entityTypeBuilder,
        Expression<Func<TEntity, NpgsqlTsVector>> propertyExpression,
        string config,
        Expression<Func<TEntity, object>> includedPropertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);
        ArgumentNullException.ThrowIfNull(includedPropertyExpression);

        // Checked after the null checks, so a null builder or expression throws
        // ArgumentNullException before a bad config gets a chance to throw.
        if (string.IsNullOrWhiteSpace(config))
        {
            throw new ArgumentException("The PostgreSQL text search configuration is required.", nameof(config));
        }

        // The database computes this column from the included properties with to_tsvector under
        // the given config, for example english.
        entityTypeBuilder.HasGeneratedTsVectorColumn(propertyExpression, config, includedPropertyExpression);
        return entityTypeBuilder;
    }

    /// <summary>
    /// Configures a <c>timestamp with time zone</c> column for a non-nullable <see cref="DateTimeOffset"/> property.
    /// </summary>
    /// <typeparam name="TEntity">The CLR entity type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration builder.</param>
    /// <param name="propertyExpression">The property to configure.</param>
    /// <returns>The same property configuration builder.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="entityTypeBuilder"/> or <paramref name="propertyExpression"/> is <see langword="null"/>.
    /// </exception>
    public static PropertyBuilder<DateTimeOffset> HasDateTimeOffsetColumn<TEntity>(
        this EntityTypeBuilder<TEntity> entityTypeBuilder,
        Expression<Func<TEntity, DateTimeOffset>> propertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);

        // Npgsql stores this type in UTC, so the original offset is not kept on the round trip.
        return entityTypeBuilder.Property(propertyExpression).HasColumnType(TimestampWithTimeZoneColumnType);
    }

    /// <summary>
    /// Configures a <c>timestamp with time zone</c> column for a nullable <see cref="DateTimeOffset"/> property.
    /// </summary>
    /// <typeparam name="TEntity">The CLR entity type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration builder.</param>
    /// <param name="propertyExpression">The property to configure.</param>
    /// <returns>The same property configuration builder.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="entityTypeBuilder"/> or <paramref name="propertyExpression"/> is <see langword="null"/>.
    /// </exception>
    public static PropertyBuilder<DateTimeOffset?> HasNullableDateTimeOffsetColumn<TEntity>(
        this EntityTypeBuilder<TEntity> entityTypeBuilder,
        Expression<Func<TEntity, DateTimeOffset?>> propertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);

        return entityTypeBuilder.Property(propertyExpression).HasColumnType(TimestampWithTimeZoneColumnType);
    }

    /// <summary>
    /// Forces <see cref="DateTimeOffset"/> properties to use the PostgreSQL <c>timestamp with time zone</c> column type.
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

        // Same approach as the SQL Server version: it covers entities registered so far and
        // overrides earlier column types.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                if (property.ClrType == typeof(DateTimeOffset) || property.ClrType == typeof(DateTimeOffset?))
                {
                    property.SetColumnType(TimestampWithTimeZoneColumnType);
                }
            }
        }

        return modelBuilder;
    }

    /// <summary>
    /// Configures a JSONB column for an entity property.
    /// </summary>
    /// <typeparam name="TEntity">The CLR entity type.</typeparam>
    /// <typeparam name="TProperty">The CLR property type.</typeparam>
    /// <param name="entityTypeBuilder">The entity configuration builder.</param>
    /// <param name="propertyExpression">The property to configure.</param>
    /// <returns>The same property configuration builder.</returns>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="entityTypeBuilder"/> or <paramref name="propertyExpression"/> is <c>null</c>.
    /// </exception>
    public static PropertyBuilder<TProperty> HasJsonbColumn<TEntity, TProperty>(
        this EntityTypeBuilder<TEntity> entityTypeBuilder,
        Expression<Func<TEntity, TProperty>> propertyExpression)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(entityTypeBuilder);
        ArgumentNullException.ThrowIfNull(propertyExpression);

        // Unlike the owned-navigation overload, this only sets the column type; how the value is
        // serialized is left to the provider's mapping.
        return entityTypeBuilder.Property(propertyExpression).HasColumnType("jsonb");
    }

    /// <summary>
    /// Configures a JSONB column for an owned navigation.
    /// </summary>
    /// <typeparam name="TEntity">The owner entity type.</typeparam>
    /// <typeparam name="TDependentEntity">The dependent (owned) entity type.</typeparam>
    /// <param name="builder">The owned navigation builder.</param>
    /// <returns>The same owned navigation builder.</returns>
    /// <exception cref="System.ArgumentNullException"><paramref name="builder"/> is <c>null</c>.</exception>
    public static OwnedNavigationBuilder<TEntity, TDependentEntity> HasJsonbColumn<TEntity, TDependentEntity>(
        this OwnedNavigationBuilder<TEntity, TDependentEntity> builder)
        where TEntity : class
        where TDependentEntity : class
    {
        ArgumentNullException.ThrowIfNull(builder);

        // ToJson maps the whole owned type into a single JSON column on the owner's table, not
        // into separate columns.
        builder.ToJson();
        return builder;
    }
}
