using Microsoft.EntityFrameworkCore;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Base class for Entity Framework Core contexts optimized for high-volume write workloads.
/// </summary>
/// <remarks>
/// This context is suited for append-mostly scenarios where read-side change tracking overhead
/// should be minimized. Concrete subclasses can additionally configure entity mappings and
/// data seeding by overriding <see cref="OnModelCreating"/>.
/// </remarks>
public abstract class SubstantiveWriteIntensiveDbContext : DbContext
{
    /// <summary>
    /// Stays null when the single-argument constructor is used, in which case no interceptor is
    /// registered.
    /// </summary>
    private readonly LogLongRunningCommandInterceptor? logLongRunningInterceptor;

    /// <summary>
    /// Initializes a new instance of the <see cref="SubstantiveWriteIntensiveDbContext"/> class.
    /// </summary>
    /// <param name="options">The options used to configure the context.</param>
    protected SubstantiveWriteIntensiveDbContext(DbContextOptions options) : base(options)
    {
        // Auto detect-changes is turned off here, so every save has to call DetectChanges
        // explicitly before reading entry states.
        ConfigureWriteIntensiveBehavior();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SubstantiveWriteIntensiveDbContext"/> class.
    /// </summary>
    /// <param name="options">The options used to configure the context.</param>
    /// <param name="logInterceptor">An optional interceptor used to log long-running commands.</param>
    protected SubstantiveWriteIntensiveDbContext(DbContextOptions options, LogLongRunningCommandInterceptor? logInterceptor)
        : base(options)
    {
        this.logLongRunningInterceptor = logInterceptor;
        ConfigureWriteIntensiveBehavior();
    }

    /// <inheritdoc/>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Thread-safety checks are turned off, so concurrent use of one context instance is no
        // longer reported by EF Core and is left to the caller.
        optionsBuilder.EnableThreadSafetyChecks(false);
        // OnConfiguring runs once the constructor has finished, so the interceptor field assigned
        // there is already available at this point.
        ConfigureInterceptors(optionsBuilder);

        // Base is called last, so a subclass override of OnConfiguring that calls base gets these
        // settings applied after its own.
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Configures the model database when a context is being created.
    /// </summary>
    /// <remarks>
    /// This override intentionally keeps the same behavior as the library base context, but
    /// provides an extension point for applications with write-intensive scenarios.
    /// </remarks>
    /// <param name="modelBuilder">The builder being used to construct the model for this context.</param>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The model is built once per context type and then cached, so these steps are not
        // repeated for each instance.
        base.OnModelCreating(modelBuilder);

        ConfigureGlobalTablesProperties(modelBuilder);
        // The provider name passed here is the provider invariant name, such as
        // Npgsql.EntityFrameworkCore.PostgreSQL.
        ConfigureTablesProperties(modelBuilder, Database.ProviderName);
        ConfigureTablesRelationships(modelBuilder);
        ConfigureTablesJsonColumns(modelBuilder);
        ConfigureDataSeeding(modelBuilder);
        // Query filters are applied last, after every table, relationship and seeding step has
        // already run.
        ConfigureGlobalQueryFilters(modelBuilder);
    }

    /// <inheritdoc/>
    public override int SaveChanges()
    {
        // The pipeline runs before base.SaveChanges, so timestamps and soft-delete state changes
        // are part of the same save.
        SaveChangePipeline();
        return base.SaveChanges(acceptAllChangesOnSuccess: true);
    }

    /// <inheritdoc/>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        SaveChangePipeline();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken);
    }

    /// <inheritdoc/>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        SaveChangePipeline();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <inheritdoc/>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        SaveChangePipeline();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// The private static Configure* steps below have empty bodies, so the model is shaped by base
    /// and by subclass overrides.
    /// </summary>
    private static void ConfigureGlobalTablesProperties(ModelBuilder modelBuilder)
    {
    }

    private static void ConfigureTablesProperties(ModelBuilder modelBuilder, string? databaseProvider)
    {
    }

    private static void ConfigureTablesRelationships(ModelBuilder modelBuilder)
    {
    }

    private static void ConfigureTablesJsonColumns(ModelBuilder modelBuilder)
    {
    }

    private static void ConfigureDataSeeding(ModelBuilder modelBuilder)
    {
    }

    private static void ConfigureGlobalQueryFilters(ModelBuilder modelBuilder)
    {
    }

    private void ConfigureInterceptors(DbContextOptionsBuilder optionsBuilder)
    {
        if (logLongRunningInterceptor is not null)
        {
            optionsBuilder.AddInterceptors(logLongRunningInterceptor);
        }
    }

    private void ConfigureWriteIntensiveBehavior()
    {
        // With auto detection off, property changes on tracked entities go unnoticed until
        // DetectChanges is called, so SaveChangePipeline calls it first.
        ChangeTracker.AutoDetectChangesEnabled = false;
        // Cascade deletes and orphan deletes wait until save, so SoftDeleteEntities sees the
        // Deleted entries before they are turned into Modified.
        ChangeTracker.CascadeDeleteTiming = Microsoft.EntityFrameworkCore.ChangeTracking.CascadeTiming.OnSaveChanges;
        ChangeTracker.DeleteOrphansTiming = Microsoft.EntityFrameworkCore.ChangeTracking.CascadeTiming.OnSaveChanges;
    }

    /// <summary>
    /// Applies framework-level save pipeline concerns.
    /// </summary>
    /// <remarks>
    /// Called before every save operation. Detects changes, updates timestamps, applies soft-delete handling
    /// and rotates auto-rotated concurrency tokens.
    /// </remarks>
    private void SaveChangePipeline()
    {
        // This must come first: if it were dropped, modified entities would still be Unchanged and
        // would miss both the timestamps and the soft delete.
        ChangeTracker.DetectChanges();

        // Timestamps are stamped before the soft delete, so an entry changed from Deleted to
        // Modified keeps its old UpdatedAt.
        ChangeTracker.UpdateTimestamps();
        // UpdatedAt is written on the entity, not through the tracker, so with auto-detect off it
        // is saved only once changes are detected again.
        ChangeTracker.DetectChanges();
        ChangeTracker.SoftDeleteEntities();
        ChangeTracker.UpdateAutoRotateConcurrencyTokens();
    }
}
