using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Provides extension methods to update database with new changes at service level
/// </summary>
public static class RelationalDatabaseExtension
{
    //1. Service level
    //    Call the extension in Program.cs before running the app

    /// <summary>
    /// Automatically migrate database schema changes using the specified DbContext class name 
    /// in the web application's service scope.
    /// It inject DbContext's database properties and functions to perform real-time migration
    /// It is implemented asynchronously in order not to block the thread of the web application. 
    /// it can simply be called at the end of the data context configuration in Program.cs
    /// </summary>
    /// <typeparam name="TDbContext"></typeparam>
    /// <param name="app"></param>
    public static void AutoMigrateDatabaseSchema<TDbContext>(
        this Microsoft.Extensions.Hosting.IHost app,
        CancellationToken cancellationToken = default)
        where TDbContext : DbContext
    {
        // Run async work off the current sync context to avoid deadlocks when
        // startup code calls this extension synchronously.
        _ = Task.Run(
            async () =>
            {
                // The scope is created inside the background task so the context and its services
                // live only as long as this migration run.
                await using AsyncServiceScope scope = app.Services.CreateAsyncScope();
                ILoggerFactory? loggerFactory = scope.ServiceProvider.GetService<ILoggerFactory>();

                ILogger? logger = loggerFactory?.CreateLogger(typeof(TDbContext));

                try
                {
                    TDbContext db = scope.ServiceProvider.GetRequiredService<TDbContext>();

                    // Non-relational providers (in-memory, Cosmos) cannot run migrations, so the
                    // schema is created from the model instead.
                    if (!db.Database.IsRelational())
                    {
                        await db.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    // An exception here faults a task that nobody awaits, so the log entry is the
                    // only visible trace of the failure.
                    await EnsureMigratableAsync(db.Database, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger?.LogDatabaseSchemaDriftDetected(ex);
                    throw;
                }
            }, cancellationToken);
    }

    //2. Direct approach: EF Core DatabaseFacade.
    //    This approach call the DatabaseFacade without the need of the web app service's DbContext

    /// <summary>
    /// Automatically migrate database schema changes using EF Core DatabaseFacade 
    /// (ServiceProvider method not needed).
    /// It bypass the web app's service scope and DbContext and work directly with the EF Core database manager.
    /// it is designed to run on server startup; await it in the DatabaseFacade configuration
    /// startup method to block startup until everything is ready
    /// </summary>
    /// <param name="database"></param>
    public static async Task AutoMigrateDatabaseSchema<TDbContext>(
        this DatabaseFacade database,
        CancellationToken cancellationToken = default)
        where TDbContext : DbContext
    {
        if (!database.IsRelational())
        {
            // Non-relational databases (in-memory, Cosmos) don't support migrations.
            await database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await EnsureMigratableAsync(database, cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureMigratableAsync(
        this DatabaseFacade database,
        CancellationToken cancellationToken)
    {
        // If the database has never been created (not even with EF Core migrations),
        // an "empty" database (or missing __EFMigrationsHistory) is a hard blocker for MigrateAsync.
        // We handle this by checking if we can connect, and if so, verifying if migrations history exists.
        if (!await database.CanConnectAsync(cancellationToken).ConfigureAwait(false))
        {
            // Database doesn't exist, MigrateAsync will proceed to create it and apply migrations.
            // This is the correct behavior for a fresh installation.
            await database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Database exists, check if migrations table is present.
        var connection = database.GetDbConnection();
        // The provider is resolved before opening the connection, so an unsupported provider
        // throws without touching the database.
        var provider = GetDatabaseProvider(database);

        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = provider switch
            {
                EFSupportedDatabaseProvider.Sqlite =>
                    "SELECT 1 FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory';",
                EFSupportedDatabaseProvider.SqlServer =>
                    "SELECT 1 FROM sys.tables WHERE name = '__EFMigrationsHistory';",
                EFSupportedDatabaseProvider.PostgreSQL =>
                    "SELECT 1 FROM pg_tables WHERE tablename = '__EFMigrationsHistory';",
                EFSupportedDatabaseProvider.Cosmos =>
                    "SELECT 1 FROM c WHERE c.id = '__EFMigrationsHistory';",
                _ => // Generic ANSI fallback
                    "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '__EFMigrationsHistory';"
            };

            // The probe returns 1 when the table exists and no row (null) when it is absent.
            var exists = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            if (exists is null)
            {
                // Migrations history missing in an existing database:
                // create the history table with a baseline record. A database that already holds
                // every table of the model is taken as built by the known migrations, which are
                // recorded with the baseline so that MigrateAsync does not run them again.
                IEnumerable<string> builtMigrationIds = await HoldsModelTablesAsync(database, connection, cancellationToken).ConfigureAwait(false)
                    ? database.GetMigrations()
                    : [];
                await CreateBaselineMigrationAsync(connection, provider, builtMigrationIds, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // The connection is closed even when baselining fails, so MigrateAsync later opens its
            // own connection state.
            await connection.CloseAsync().ConfigureAwait(false);
        }

        // Now that the table exists (either currently or after baselining), run migrations.
        await database.MigrateAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> HoldsModelTablesAsync(DatabaseFacade database, DbConnection connection, CancellationToken cancellationToken)
    {
        ISqlGenerationHelper sqlGenerationHelper = database.GetService<ISqlGenerationHelper>();
        foreach (var table in database.GetService<IModel>().GetRelationalModel().Tables)
        {
            await using var cmd = connection.CreateCommand();
            // Only the table's delimited name goes into this probe, which reads no row and fails
            // when the table is missing.
            cmd.CommandText = $"SELECT 1 FROM {sqlGenerationHelper.DelimitIdentifier(table.Name, table.Schema)} WHERE 1 = 0";
            try
            {
                await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DbException)
            {
                return false;
            }
        }

        return true;
    }

    private static async Task CreateBaselineMigrationAsync(
        DbConnection connection,
        EFSupportedDatabaseProvider provider,
        IEnumerable<string> builtMigrationIds,
        CancellationToken cancellationToken)
    {
        // The baseline row records this product version string alongside a fixed migration id.
        string productVersion = ProductInfo.GetVersion();

        // Create the history table
        await using (var createCmd = connection.CreateCommand())
        {
            createCmd.CommandText = provider switch
            {
                EFSupportedDatabaseProvider.Sqlite => @"CREATE TABLE ""__EFMigrationsHistory"" (
                        ""MigrationId"" varchar(150) PRIMARY KEY NOT NULL,
                        ""ProductVersion"" varchar(32) NOT NULL
                    );",
                EFSupportedDatabaseProvider.SqlServer => @"CREATE TABLE [__EFMigrationsHistory] (
                        [MigrationId] nvarchar(150) NOT NULL PRIMARY KEY,
                        [ProductVersion] nvarchar(32) NOT NULL
                    );",
                EFSupportedDatabaseProvider.PostgreSQL => @"CREATE TABLE ""__EFMigrationsHistory"" (
                        ""MigrationId"" varchar(150) PRIMARY KEY NOT NULL,
                        ""ProductVersion"" varchar(32) NOT NULL
                    );",
                EFSupportedDatabaseProvider.Cosmos => @"CREATE TABLE __EFMigrationsHistory (
                        MigrationId string PRIMARY KEY NOT NULL,
                        ProductVersion string NOT NULL
                    );",
                _ => throw new NotSupportedException("Database provider not supported for baseline creation.")
            };

            await createCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Insert the baseline record
        await using (var insertCmd = connection.CreateCommand())
        {
            insertCmd.CommandText = provider switch
            {
                EFSupportedDatabaseProvider.Sqlite => @"INSERT INTO ""__EFMigrationsHistory"" (""MigrationId"", ""ProductVersion"") VALUES (@MigrationId, @ProductVersion);",
                EFSupportedDatabaseProvider.SqlServer => @"INSERT INTO [__EFMigrationsHistory] ([MigrationId], [ProductVersion]) VALUES (@MigrationId, @ProductVersion);",
                EFSupportedDatabaseProvider.PostgreSQL => @"INSERT INTO ""__EFMigrationsHistory"" (""MigrationId"", ""ProductVersion"") VALUES (@MigrationId, @ProductVersion);",
                EFSupportedDatabaseProvider.Cosmos => "INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES (@MigrationId, @ProductVersion);",
                _ => throw new NotSupportedException("Database provider not supported for baseline creation.")
            };

            // Add parameters manually to avoid SQL injection vulnerabilities.
            var migrationIdParam = insertCmd.CreateParameter();
            migrationIdParam.ParameterName = "@MigrationId";
            // The fixed id "Baseline_Manual" is inserted once; a second run finds the table and
            // skips baselining.
            migrationIdParam.Value = "Baseline_Manual";
            insertCmd.Parameters.Add(migrationIdParam);

            var productVersionParam = insertCmd.CreateParameter();
            productVersionParam.ParameterName = "@ProductVersion";
            productVersionParam.Value = productVersion;
            insertCmd.Parameters.Add(productVersionParam);

            await insertCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Each migration that the existing schema already holds is recorded the same way.
            foreach (string migrationId in builtMigrationIds)
            {
                migrationIdParam.Value = migrationId;
                await insertCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static EFSupportedDatabaseProvider GetDatabaseProvider(DatabaseFacade database)
    {
        ArgumentNullException.ThrowIfNull(database);

        if (EFSupportedDatabaseProviderExtensions.TryParseProviderInvariantName(
                database.ProviderName,
                out EFSupportedDatabaseProvider provider))
        {
            return provider;
        }

        // A null provider name is shown as "Unknown" in the message.
        throw new NotSupportedException($"Database provider '{database.ProviderName ?? "Unknown"}' is not supported.");
    }
}
