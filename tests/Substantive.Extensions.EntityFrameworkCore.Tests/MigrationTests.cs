/*
 * Checks the schema auto-migration helper on each provider. In memory it only creates the schema.
 * On SQLite and PostgreSQL it applies CreateWidgets, and for an existing database it also records
 * a manual baseline. On a host it runs in the background and logs a failure as schema drift.
 * MigrationContext and CreateWidgets give it one table to migrate.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Substantive.Extensions.EntityFrameworkCore.Tests;

/// <summary>
/// Maps Tag to the Widgets table the migration creates, so the model matches the migrated schema.
/// </summary>
public class MigrationContext(DbContextOptions<MigrationContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Tag>().ToTable("Widgets");
}

[DbContext(typeof(MigrationContext))]
[Migration("20260101000000_CreateWidgets")]
public class CreateWidgets : Migration
{
    /// <summary>
    /// Version's column type follows the provider, BLOB on SQLite and bytea otherwise.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.CreateTable(
        name: "Widgets",
        columns: table => new
        {
            Id = table.Column<int>(type: "integer", nullable: false),
            Name = table.Column<string>(type: "text", nullable: false),
            Version = table.Column<byte[]>(type: migrationBuilder.IsSqlite() ? "BLOB" : "bytea", nullable: true),
        },
        constraints: table => table.PrimaryKey("PK_Widgets", widget => widget.Id));
}

public class MigrationTests
{
    private const string Migration = "20260101000000_CreateWidgets";

    /// <summary>
    /// The name picks the in-memory store or the PostgreSQL database; SQLite ignores it and always
    /// gets a new file.
    /// </summary>
    private static DbContextOptions<MigrationContext> Options(EFSupportedDatabaseProvider provider, string name) => provider switch
    {
        EFSupportedDatabaseProvider.InMemory => new DbContextOptionsBuilder<MigrationContext>().UseInMemoryDatabase(name).Options,
        EFSupportedDatabaseProvider.Sqlite => new DbContextOptionsBuilder<MigrationContext>().UseSqlite(Shared.SqliteFile()).Options,
        _ => new DbContextOptionsBuilder<MigrationContext>().UseNpgsql(Shared.PostgreSql(name)).Options,
    };

    [Fact]
    public async Task In_memory_schema_is_created()
    {
        using var context = new MigrationContext(Options(EFSupportedDatabaseProvider.InMemory, Guid.NewGuid().ToString()));

        await context.Database.AutoMigrateDatabaseSchema<MigrationContext>();

        // EnsureCreated returns false when the schema already exists, which is what the helper
        // must have left.
        Assert.False(context.Database.EnsureCreated());
    }

    [Theory]
    [InlineData(EFSupportedDatabaseProvider.Sqlite, false, false)]
    [InlineData(EFSupportedDatabaseProvider.Sqlite, true, false)]
    [InlineData(EFSupportedDatabaseProvider.Sqlite, true, true)]
    [InlineData(EFSupportedDatabaseProvider.PostgreSQL, false, false)]
    [InlineData(EFSupportedDatabaseProvider.PostgreSQL, true, false)]
    [InlineData(EFSupportedDatabaseProvider.PostgreSQL, true, true)]
    public async Task Migrations_are_applied_with_a_baseline_for_an_existing_database(EFSupportedDatabaseProvider provider, bool existing, bool holdsModelTables)
    {
        using var context = new MigrationContext(Options(provider, $"migrate_{Guid.NewGuid():N}"));
        // An existing database holds an unrelated Legacy table; with holdsModelTables it also has
        // Widgets with row Id 2, made without any migration history.
        if (existing)
        {
            var creator = context.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalDatabaseCreator>();
            creator.Create();
            context.Database.ExecuteSqlRaw("CREATE TABLE \"Legacy\" (\"Id\" integer)");
            if (holdsModelTables)
            {
                creator.CreateTables();
                context.Database.ExecuteSqlRaw("INSERT INTO \"Widgets\" (\"Id\", \"Name\") VALUES (2, 'kept')");
            }
        }

        try
        {
            await context.Database.AutoMigrateDatabaseSchema<MigrationContext>();

            // An existing database must also record Baseline_Manual; Order sorts the names so the
            // check does not depend on history order.
            string[] expected = existing ? [Migration, "Baseline_Manual"] : [Migration];
            Assert.Equal(expected, context.Database.GetAppliedMigrations().Order());
            context.Add(new Tag { Id = 1, Name = "migrated" });
            context.SaveChanges();
            // The pre-existing row with Id 2 survives beside the new one, giving 2 instead of 1.
            Assert.Equal(holdsModelTables ? 2 : 1, context.Set<Tag>().Count());
        }
        finally
        {
            // Runs even after a failed assertion, so each case drops its database.
            context.Database.EnsureDeleted();
        }
    }

    [Fact]
    public async Task Host_migrates_in_the_background_and_logs_a_failure_as_schema_drift()
    {
        var path = Path.Combine(Path.GetTempPath(), $"substantive-{Guid.NewGuid():N}.db");
        using var migrated = BuildHost($"Data Source={path}", new LogCapture());
        // Called on a host that is never started; the checks below poll because the migration runs
        // in the background.
        migrated.AutoMigrateDatabaseSchema<MigrationContext>();

        var capture = new LogCapture();
        // The path points into a missing folder under the first database's path, so the connection
        // cannot open and the migration must fail.
        using var failing = BuildHost($"Data Source={Path.Combine(path, "missing", "x.db")}", capture);
        failing.AutoMigrateDatabaseSchema<MigrationContext>();

        // Polls up to 100 times at 100 ms, about ten seconds, for the background failure to be
        // logged.
        for (var attempt = 0; attempt < 100 && capture.Entries.IsEmpty; attempt++)
        {
            await Task.Delay(100);
        }

        // The failure must come as one Critical entry with event 60_002 whose message starts with
        // Schema drift detected.
        var entry = Assert.Single(capture.Entries, entry => entry.Id == 60_002);
        Assert.Equal(LogLevel.Critical, entry.Level);
        Assert.StartsWith("Schema drift detected", entry.Message);

        using var scope = migrated.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MigrationContext>();
        for (var attempt = 0; attempt < 100 && !TryGetApplied(context).Contains(Migration); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.Equal([Migration], TryGetApplied(context));
    }

    private static IHost BuildHost(string connectionString, LogCapture capture)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders().AddProvider(capture);
        builder.Services.AddDbContext<MigrationContext>(options => options.UseSqlite(connectionString));
        return builder.Build();
    }

    /// <summary>
    /// A SqliteException counts as no applied migrations yet, so the polling loop keeps waiting
    /// instead of failing.
    /// </summary>
    private static string[] TryGetApplied(DbContext context)
    {
        try
        {
            return context.Database.GetAppliedMigrations().ToArray();
        }
        catch (SqliteException)
        {
            return [];
        }
    }
}
