/*
 * Base DbContext for query-only use. Tracking is turned off in the options and again on the change
 * tracker, automatic change detection is disabled, and every SaveChanges overload throws
 * NotSupportedException, so no write reaches the database. As in the write-enabled base, an
 * interceptor for long-running commands is attached only when one is supplied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Diagnostics.CodeAnalysis;

namespace Substantive.Extensions.EntityFrameworkCore;

public abstract class SubstantiveReadIntensiveDbContext : DbContext
{
    /// <summary>
    /// Stays null with the options-only constructor, and then no interceptor is added.
    /// </summary>
    private readonly LogLongRunningCommandInterceptor? logLongRunningInterceptor;

    /// <summary>
    /// A new exception is built for each call, so every throw carries its own stack trace.
    /// </summary>
    private static NotSupportedException CreateReadOnlyOperationException()
        => new("SubstantiveReadIntensiveDbContext is read-only. Use a write-enabled DbContext to persist changes.");

    protected SubstantiveReadIntensiveDbContext(DbContextOptions options) : base(options)
    {
        // This runs right after base(options), so the change tracker is read-only before any query
        // can run.
        ConfigureReadOnlyBehavior();
    }

    protected SubstantiveReadIntensiveDbContext(DbContextOptions options, LogLongRunningCommandInterceptor logInterceptor) : base(options)
    {
        logLongRunningInterceptor = logInterceptor;
        ConfigureReadOnlyBehavior();
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Sets NoTracking as the default for every query this context builds. A query that opts
        // back in with AsTracking still cannot be saved, because every save overload throws.
        optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
        ConfigureInterceptors(optionsBuilder);
        base.OnConfiguring(optionsBuilder);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        ConfigureGlobalTablesProperties(modelBuilder);
        ConfigureTablesProperties(modelBuilder, Database.ProviderName);
        ConfigureTablesRelationships(modelBuilder);
        ConfigureTablesJsonColumns(modelBuilder);
        ConfigureDataSeeding(modelBuilder);
        ConfigureGlobalQueryFilters(modelBuilder);
    }

    /// <summary>
    /// Each overload throws instead of saving. The async overloads are not async methods, so they
    /// throw at the call itself rather than returning a faulted Task to await.
    /// </summary>
    public override int SaveChanges() => throw CreateReadOnlyOperationException();

    public override int SaveChanges(bool acceptAllChangesOnSuccess) => throw CreateReadOnlyOperationException();

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) => throw CreateReadOnlyOperationException();

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default) => throw CreateReadOnlyOperationException();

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

    private void ConfigureReadOnlyBehavior()
    {
        // Turns off the automatic comparison of tracked entities, which would serve no purpose
        // here because nothing is ever saved.
        ChangeTracker.AutoDetectChangesEnabled = false;
        ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
    }
}
