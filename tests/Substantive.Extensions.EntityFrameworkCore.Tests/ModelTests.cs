/*
 * Checks the provider-specific model helpers. On SQL Server and PostgreSQL the DateTimeOffset
 * helpers must override explicit column types. The PostgreSQL helpers must make citext, full-text,
 * jsonb and extension setups that work on a live server, and must check their arguments. SQLite
 * must store DateTimeOffset as integers that still compare in queries, and the shared in-memory
 * SQLite connection must be registered once and stay open. Doc and Address carry one property per
 * mapping, and each context ignores what its provider cannot map.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using NpgsqlTypes;
using Xunit;

namespace Substantive.Extensions.EntityFrameworkCore.Tests;

public class Address
{
    public string City { get; set; } = string.Empty;
    public DateTimeOffset Since { get; set; }
}

public class Doc
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTimeOffset At { get; set; }
    public DateTimeOffset? Edited { get; set; }
    public DateTimeOffset Archived { get; set; }
    public string Json { get; set; } = "{}";
    public byte[] RowVersion { get; set; } = [];
    public NpgsqlTsVector Search { get; set; } = null!;
    public NpgsqlTsVector? Keywords { get; set; }
    public Address Address { get; set; } = new();
}

public class ModelTests
{
    /// <summary>
    /// At and Address.Since are first set to datetime2, and the helper runs last, so the script
    /// shows whether it overrides them.
    /// </summary>
    private class MsSqlContext(DbContextOptions options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var doc = modelBuilder.Entity<Doc>();
            doc.Ignore(d => d.Search).Ignore(d => d.Keywords);
            doc.Property(d => d.At).HasColumnType("datetime2");
            doc.OwnsOne(d => d.Address).Property(a => a.Since).HasColumnType("datetime2");
            MsSqlDbContextUtils.HasDateTimeOffsetColumns(modelBuilder);
        }
    }

    [Fact]
    public void SqlServer_DateTimeOffset_properties_get_datetimeoffset_columns()
    {
        // GenerateCreateScript builds the script from the model alone, so no SQL Server needs to
        // be reachable.
        using var context = new MsSqlContext(new DbContextOptionsBuilder().UseSqlServer("Server=localhost;Database=model").Options);

        var script = context.Database.GenerateCreateScript();

        Assert.Contains("[At] datetimeoffset NOT NULL", script);
        Assert.Contains("[Edited] datetimeoffset NULL", script);
        Assert.Contains("[Address_Since] datetimeoffset NOT NULL", script);
        Assert.Equal("datetimeoffset", context.Model.FindEntityType(typeof(Doc))!.FindProperty("At")!.GetColumnType());
    }

    private class PostgreSqlContext(DbContextOptions options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.UseCaseInsensitiveText().UseSimilaritySearch().HasPostgreSqlExtension("unaccent");
            var doc = modelBuilder.Entity<Doc>();
            doc.Ignore(d => d.RowVersion);
            doc.HasCaseInsensitiveTextColumn(d => d.Title);
            doc.HasGeneratedFullTextSearchColumn(d => d.Search, "english", d => new { d.Body });
            doc.HasFullTextSearchColumn(d => d.Keywords);
            doc.HasDateTimeOffsetColumn(d => d.At);
            doc.HasNullableDateTimeOffsetColumn(d => d.Edited);
            // Archived gets a type without time zone, yet the column check below expects
            // timestamptz, so the later helper call must win.
            doc.Property(d => d.Archived).HasColumnType("timestamp without time zone");
            doc.HasJsonbColumn(d => d.Json);
            doc.OwnsOne(d => d.Address).HasJsonbColumn();
            PostgreSqlDbContextUtils.HasDateTimeOffsetColumns(modelBuilder);
        }
    }

    [Fact]
    public void PostgreSql_helpers_work_on_a_real_server()
    {
        var options = new DbContextOptionsBuilder().UseNpgsql(Shared.PostgreSql($"model_{Guid.NewGuid():N}")).Options;
        using var context = new PostgreSqlContext(options);
        context.Database.EnsureCreated();
        try
        {
            var at = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
            context.Add(new Doc
            {
                Title = "Hello World", Body = "The quick fox jumped over the dog", At = at, Edited = at.AddDays(1),
                Archived = at.AddDays(2), Json = "{\"a\":1}", Address = new Address { City = "Oslo", Since = at },
            });
            context.SaveChanges();

            using var check = new PostgreSqlContext(options);
            // The all-caps title still matches because Title is a citext column.
            var stored = check.Set<Doc>().Single(d => d.Title == "HELLO WORLD");
            Assert.Equal((at, at.AddDays(1), at.AddDays(2)), (stored.At, stored.Edited!.Value, stored.Archived));
            // jsonb stores the value in its own normal form, so the text comes back with a space
            // after the colon.
            Assert.Equal("{\"a\": 1}", stored.Json);
            Assert.Equal(("Oslo", at), (stored.Address.City, stored.Address.Since));
            // With the english configuration, jumping and dogs match jumped and dog in the
            // generated search column.
            Assert.True(check.Set<Doc>().Any(d => d.Search.Matches(EF.Functions.ToTsQuery("english", "jumping & dogs"))));

            var extensions = check.Database.SqlQueryRaw<string>("SELECT extname AS \"Value\" FROM pg_extension").ToList();
            Assert.Contains("citext", extensions);
            Assert.Contains("pg_trgm", extensions);
            Assert.Contains("unaccent", extensions);
            var types = check.Database.SqlQueryRaw<string>(
                "SELECT column_name || ':' || udt_name AS \"Value\" FROM information_schema.columns WHERE table_name = 'Doc'").ToList();
            // Superset lets other columns, such as Id and Body, have any type.
            Assert.Superset(new HashSet<string> { "Title:citext", "Search:tsvector", "Keywords:tsvector", "At:timestamptz",
                "Edited:timestamptz", "Archived:timestamptz", "Json:jsonb", "Address:jsonb" }, types.ToHashSet());
        }
        finally
        {
            context.Database.EnsureDeleted();
        }
    }

    [Fact]
    public void PostgreSql_helpers_check_their_arguments()
    {
        var modelBuilder = new ModelBuilder();
        var doc = modelBuilder.Entity<Doc>();

        // A blank extension name gives ArgumentException, and a null builder
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => modelBuilder.HasPostgreSqlExtension(" "));
        Assert.Throws<ArgumentNullException>(() => PostgreSqlDbContextUtils.UseCaseInsensitiveText(null!));
        Assert.Throws<ArgumentException>(() => doc.HasGeneratedFullTextSearchColumn(d => d.Search, "", d => d.Body));
        // A null column selector throws ArgumentNullException even with an empty configuration
        // name, so that null check comes first.
        Assert.Throws<ArgumentNullException>(() => doc.HasGeneratedFullTextSearchColumn(d => d.Search, "", null!));
        Assert.Throws<ArgumentNullException>(() => doc.HasJsonbColumn<Doc, string>(null!));
    }

    private class SqliteModelContext(DbContextOptions options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var doc = modelBuilder.Entity<Doc>();
            doc.Ignore(d => d.Search).Ignore(d => d.Keywords);
            doc.OwnsOne(d => d.Address);
            doc.ConfigureRowVersionAsConcurrencyToken(d => d.RowVersion);
            doc.HasJsonTextColumn(d => d.Json);
            SqliteDbContextUtils.HasDateTimeOffsetColumns(modelBuilder);
        }
    }

    [Fact]
    public void Sqlite_stores_DateTimeOffset_as_integers_and_maps_the_row_version_and_json()
    {
        var options = new DbContextOptionsBuilder().UseSqlite(Shared.SqliteFile()).Options;
        using var context = new SqliteModelContext(options);
        context.Database.EnsureCreated();
        // A +2 hour offset, with rows added out of order, tests that stored integers still compare
        // and sort by instant.
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.FromHours(2));
        foreach (var days in new[] { 3, 1, 2 })
        {
            context.Add(new Doc { Title = $"day {days}", At = start.AddDays(days), Address = new Address { Since = start.AddDays(-days) } });
        }

        context.SaveChanges();

        using var check = new SqliteModelContext(options);
        // Day 1 equals start plus one day, so it fails the strict comparison; days 2 and 3 come
        // back in date order, not insert order.
        Assert.Equal(["day 2", "day 3"], check.Set<Doc>().Where(d => d.At > start.AddDays(1)).OrderBy(d => d.At).Select(d => d.Title));
        Assert.Equal(start.AddDays(-2), check.Set<Doc>().Single(d => d.Title == "day 2").Address.Since);
        // UNION removes duplicates, so a single integer result means every At and Address_Since
        // value is stored as an integer.
        Assert.Equal(["integer"], check.Database.SqlQueryRaw<string>(
            "SELECT typeof(\"At\") AS \"Value\" FROM \"Doc\" UNION SELECT typeof(\"Address_Since\") FROM \"Doc\"").ToList());

        var rowVersion = check.Model.FindEntityType(typeof(Doc))!.FindProperty("RowVersion")!;
        Assert.True(rowVersion.IsConcurrencyToken);
        Assert.Equal(ValueGenerated.Never, rowVersion.ValueGenerated);
        // The row version is a never-generated concurrency token whose default is an empty array.
        Assert.Equal(Array.Empty<byte>(), rowVersion.GetDefaultValue());
        Assert.Equal("TEXT", check.Model.FindEntityType(typeof(Doc))!.FindProperty("Json")!.GetColumnType());
    }

    [Fact]
    public void Shared_in_memory_connection_is_registered_once_and_shared()
    {
        var services = new ServiceCollection();
        var name = $"shared-{Guid.NewGuid():N}";
        services.AddSharedInMemorySqliteConnection(typeof(SharedContext), name);
        // A second call for the same context type adds nothing, leaving a single registration.
        services.AddSharedInMemorySqliteConnection(typeof(SharedContext), "other");
        Assert.Single(services);
        using var provider = services.BuildServiceProvider();
        var connection = provider.GetRequiredSharedInMemorySqliteConnection<SharedContext>();
        // The connection is open once resolved, which keeps a SQLite in-memory database alive
        // between contexts.
        Assert.Equal(System.Data.ConnectionState.Open, connection.State);

        using (var first = new SharedContext(new DbContextOptionsBuilder().UseSqlite(connection).Options))
        {
            first.Database.EnsureCreated();
            first.Add(new Tag { Name = "shared" });
            first.SaveChanges();
        }

        using var second = new SharedContext(new DbContextOptionsBuilder().UseSqlite(connection).Options);
        // The second context sees the row the first wrote, so both used the same in-memory
        // database.
        Assert.Equal("shared", second.Set<Tag>().Single().Name);
    }

    [Fact]
    public void Shared_in_memory_connection_refuses_blank_names_and_missing_registrations()
    {
        var services = new ServiceCollection();
        Assert.Throws<ArgumentException>(() => services.AddSharedInMemorySqliteConnection(typeof(SharedContext), " "));
        using var provider = services.BuildServiceProvider();
        // A blank name is refused at registration, and resolving with no registration throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => provider.GetRequiredSharedInMemorySqliteConnection<SharedContext>());
    }

    private class SharedContext(DbContextOptions options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Tag>();
    }
}
