/*
 * Builds EF Core contexts whose database provider and connection string are picked when each
 * instance is created, not through injected options. The factory creates a new context on every
 * call, and OnConfiguring turns the provider enum into the matching Use* call the first time the
 * context is used. An enum value with no case, such as Cosmos, throws NotSupportedException at
 * that first use, not at construction.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Substantive.Extensions.EntityFrameworkCore;

public class DynamicDbContext : DbContext, IDynamicDbContext
{
    private readonly string connectionString;
    private readonly EFSupportedDatabaseProvider provider;

    public DynamicDbContext(string connectionString, EFSupportedDatabaseProvider provider)
    {
        this.connectionString = connectionString;
        this.provider = provider;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Provider selection is skipped when the options already name a provider.
        if (!optionsBuilder.IsConfigured)
        {
            switch (provider)
            {
                case EFSupportedDatabaseProvider.InMemory:
                    // For the in-memory provider the connection string serves only as the
                    // in-memory database name.
                    optionsBuilder.UseInMemoryDatabase(connectionString);
                    break;
                case EFSupportedDatabaseProvider.Sqlite:
                    optionsBuilder.UseSqlite(connectionString);
                    break;
                case EFSupportedDatabaseProvider.SqlServer:
                    optionsBuilder.UseSqlServer(connectionString);
                    break;
                case EFSupportedDatabaseProvider.PostgreSQL:
                    optionsBuilder.UseNpgsql(connectionString);
                    break;
                default:
                    throw new NotSupportedException($"The provider '{provider}' is not supported.");
            }
        }
    }
}

public class DynamicDbContextFactory : IDynamicDbContextFactory
{
    public IDynamicDbContext CreateDbContext(
        string connectionString,
        EFSupportedDatabaseProvider provider)
    {
        // The factory keeps no reference to the context it returns, so the caller must dispose it.
        return new DynamicDbContext(connectionString, provider);
    }
}
