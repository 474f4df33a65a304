/*
 * Base DbContext that runs a fixed change-tracker pipeline before every SaveChanges overload and
 * can attach an interceptor for long-running commands. OnConfiguring adds the interceptor only if
 * one was given to the constructor. OnModelCreating runs EF's base configuration and then calls a
 * fixed sequence of configuration hooks, passing the provider name to the per-table step. The
 * timestamp, soft-delete and token-rotation steps therefore touch the tracked entries before EF
 * detects changes and writes them.
 */
using CommunityToolkit.Datasync.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Substantive.Extensions.EntityFrameworkCore;

[Experimental("SUBSTANTIVE_10001", Message = "Incomplete. A base class for most DbContext, reduce common code implementation.")]
public abstract class SubstantiveDbContext : DbContext
{
    /// <summary>
    /// Stays null when the options-only constructor is used, and then no interceptor is registered.
    /// </summary>
    private readonly LogLongRunningCommandInterceptor? logLongRunningInterceptor;

    // ~-< Constructor >-~

    protected SubstantiveDbContext(DbContextOptions options) : base(options)
    {
        // No-Operation
    }

    protected SubstantiveDbContext(DbContextOptions options, LogLongRunningCommandInterceptor logInterceptor) : base(options)
    {
        // OnConfiguring runs later, on the context's first use, so the field is already set when
        // ConfigureInterceptors reads it.
        logLongRunningInterceptor = logInterceptor;
    }

    // ~-< Define MetaData >-~
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        ConfigureInterceptors(optionsBuilder);
        base.OnConfiguring(optionsBuilder);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call comes first so the hooks that follow build on EF's conventions.
        base.OnModelCreating(modelBuilder);

        ConfigureGlobalTablesProperties(modelBuilder);
        ConfigureTablesProperties(modelBuilder, Database.ProviderName);
        ConfigureTablesRelationships(modelBuilder);
        ConfigureTablesJsonColumns(modelBuilder);
        ConfigureDataSeeding(modelBuilder);
        ConfigureGlobalQueryFilters(modelBuilder);
    }

    // ~AuditableEntity~
    // This gets the current date and time in both the DbContext/Datasync save processes
    public override int SaveChanges()
    {
        SaveChangePipeline();
        // The pipeline runs here, and the call goes straight to the base bool overload. Calling
        // base.SaveChanges() instead would route through the overridden bool overload and run the
        // pipeline a second time.
        return base.SaveChanges(acceptAllChangesOnSuccess: true);
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        SaveChangePipeline();
        // Same reasoning as the synchronous overload. The pipeline runs synchronously before the
        // save Task is created.
        return base.SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        SaveChangePipeline();
        // A caller that passes false still gets the pipeline. Only change acceptance after a
        // successful save is deferred.
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        SaveChangePipeline();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    // ~-< Helpers >-~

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
        // Add interceptors
        if (logLongRunningInterceptor is not null)
        {
            optionsBuilder.AddInterceptors(logLongRunningInterceptor);
        }
    }

    /// <summary>
    /// Timestamps are set before soft-delete processing runs on the tracked entries, and
    /// auto-rotated concurrency tokens are renewed last, so soft deletes rotate them too.
    /// </summary>
    private void SaveChangePipeline()
    {
        ChangeTracker.UpdateTimestamps();
        ChangeTracker.SoftDeleteEntities();
        ChangeTracker.UpdateAutoRotateConcurrencyTokens();
    }
}
