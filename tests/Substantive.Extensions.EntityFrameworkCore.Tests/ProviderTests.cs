/*
 * Checks that each supported database provider maps to its invariant name and back, and that
 * unknown names or values are refused. It also checks the context factory registered in a service
 * collection. Each factory test builds its own container, resolves the factory and creates a
 * context for one provider. It then reads the context's provider name, which must match the mapped
 * invariant name. For SQLite and PostgreSQL it also runs a query, so the PostgreSQL case needs a
 * reachable server.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Substantive.Extensions.EntityFrameworkCore.Tests;

public class ProviderTests
{
    [Theory]
    [InlineData(EFSupportedDatabaseProvider.InMemory, "Microsoft.EntityFrameworkCore.InMemory")]
    [InlineData(EFSupportedDatabaseProvider.Sqlite, "Microsoft.EntityFrameworkCore.Sqlite")]
    [InlineData(EFSupportedDatabaseProvider.SqlServer, "Microsoft.EntityFrameworkCore.SqlServer")]
    [InlineData(EFSupportedDatabaseProvider.PostgreSQL, "Npgsql.EntityFrameworkCore.PostgreSQL")]
    [InlineData(EFSupportedDatabaseProvider.Cosmos, "Microsoft.EntityFrameworkCore.Cosmos")]
    public void Provider_names_map_both_ways_ignoring_case(EFSupportedDatabaseProvider provider, string name)
    {
        Assert.Equal(name, provider.GetProviderInvariantName());
        // Upper-casing the expected name before parsing, and lower-casing it on the next line,
        // shows that matching ignores case in both directions.
        Assert.Equal(provider, EFSupportedDatabaseProviderExtensions.ParseProviderInvariantName(name.ToUpperInvariant()));
        Assert.True(EFSupportedDatabaseProviderExtensions.TryParseProviderInvariantName(name.ToLowerInvariant(), out var parsed));
        Assert.Equal(provider, parsed);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("  ")]
    [InlineData("Oracle.EntityFrameworkCore")]
    public void Blank_or_unknown_provider_names_are_refused(string? name)
    {
        // The Try form returns false for every input here without throwing, even for null. Only
        // the throwing form below tells blank input apart from unknown input.
        Assert.False(EFSupportedDatabaseProviderExtensions.TryParseProviderInvariantName(name, out _));
        if (string.IsNullOrWhiteSpace(name))
        {
            Assert.ThrowsAny<ArgumentException>(() => EFSupportedDatabaseProviderExtensions.ParseProviderInvariantName(name));
        }
        else
        {
            Assert.Throws<NotSupportedException>(() => EFSupportedDatabaseProviderExtensions.ParseProviderInvariantName(name));
        }

        // The value 99 is cast to the enum although it is not one of its declared members, so
        // mapping it to a name throws instead of returning a name.
        Assert.Throws<ArgumentOutOfRangeException>(() => ((EFSupportedDatabaseProvider)99).GetProviderInvariantName());
    }

    [Theory]
    [InlineData(EFSupportedDatabaseProvider.InMemory)]
    [InlineData(EFSupportedDatabaseProvider.Sqlite)]
    [InlineData(EFSupportedDatabaseProvider.SqlServer)]
    [InlineData(EFSupportedDatabaseProvider.PostgreSQL)]
    public void Registered_factory_creates_a_context_for_the_chosen_provider(EFSupportedDatabaseProvider provider)
    {
        var services = new ServiceCollection();
        services.AddDynamicDbContextFactory();
        using var serviceProvider = services.BuildServiceProvider();
        // The factory is also registered as a plain delegate, so it can be resolved without naming
        // the factory interface.
        var create = serviceProvider.GetRequiredService<Func<string, EFSupportedDatabaseProvider, IDynamicDbContext>>();
        // Only the SQLite and PostgreSQL contexts open a connection later. The in-memory and SQL
        // Server strings are only used to configure the context.
        var connectionString = provider switch
        {
            EFSupportedDatabaseProvider.InMemory => "dynamic",
            EFSupportedDatabaseProvider.Sqlite => "Data Source=:memory:",
            EFSupportedDatabaseProvider.SqlServer => "Server=localhost;Database=dynamic",
            _ => Shared.PostgreSql("postgres"),
        };

        using var context = create(connectionString, provider);

        Assert.Equal(provider.GetProviderInvariantName(), context.Database.ProviderName);
        if (provider is EFSupportedDatabaseProvider.Sqlite or EFSupportedDatabaseProvider.PostgreSQL)
        {
            // The column is aliased as Value because EF Core's raw SQL for scalar types reads that
            // column. Quoting keeps the alias case as written on PostgreSQL.
            Assert.Equal(42, context.Database.SqlQueryRaw<int>("SELECT 41 + 1 AS \"Value\"").AsEnumerable().Single());
        }
    }

    [Fact]
    public void Factory_refuses_Cosmos()
    {
        var services = new ServiceCollection();
        services.AddDynamicDbContextFactory();
        using var serviceProvider = services.BuildServiceProvider();
        using var context = serviceProvider.GetRequiredService<IDynamicDbContextFactory>()
            .CreateDbContext("AccountEndpoint=https://localhost", EFSupportedDatabaseProvider.Cosmos);

        // Creating a Cosmos context succeeds. The refusal only surfaces once the context's
        // database facade is used.
        Assert.Throws<NotSupportedException>(() => context.Database.ProviderName);
    }
}
