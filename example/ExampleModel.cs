using Microsoft.EntityFrameworkCore;
using Substantive.ComponentModel;

namespace Substantive.Extensions.EntityFrameworkCore.Example;

/// <summary>An item with audit timestamps, soft delete and a rotated concurrency token.</summary>
public class Item : ITimestampMetadata, ISoftDeleteMetadata
{
    /// <summary>Gets or sets the key.</summary>
    public int Id { get; set; }

    /// <summary>Gets or sets the name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <inheritdoc/>
    public DateTimeOffset? CreatedAt { get; set; }

    /// <inheritdoc/>
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <inheritdoc/>
    public bool Deleted { get; set; }

    /// <inheritdoc/>
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>Gets or sets the concurrency token, renewed on every save.</summary>
    [AutoRotateConcurrencyToken]
    public byte[] Version { get; set; } = [];
}

/// <summary>The example's context.</summary>
public class ExampleDbContext(DbContextOptions options, LogLongRunningCommandInterceptor? logInterceptor)
    : SubstantiveWriteIntensiveDbContext(options, logInterceptor)
{
    /// <summary>Gets the items.</summary>
    public DbSet<Item> Items => Set<Item>();

    /// <inheritdoc/>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<Item>().Property(item => item.Version).AutoRotateConcurrencyToken();
    }
}
