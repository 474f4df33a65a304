/*
 * Runs the three interceptors against SQLite tag databases and checks what they log and let
 * through. The audit interceptor logs one entry per changed entity. The blocking interceptor stops
 * DROP, TRUNCATE, bare DELETE and unsupported commands before they run. The long-running
 * interceptor logs reader commands by duration with their text cut short.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Substantive.Extensions.EntityFrameworkCore.Tests;

public class InterceptorTests
{
    private class TagContext(DbContextOptions options) : DbContext(options)
    {
        public DbSet<Tag> Tags => Set<Tag>();
    }

    /// <summary>
    /// Builds a new database holding one tag named kept through a context without interceptors, so
    /// the setup is neither logged nor blocked.
    /// </summary>
    private static string CreatedTagDatabase()
    {
        var connectionString = Shared.SqliteFile();
        using var context = new TagContext(Shared.Sqlite(connectionString));
        context.Database.EnsureCreated();
        context.Tags.Add(new Tag { Name = "kept" });
        context.SaveChanges();
        return connectionString;
    }

    [Fact]
    public async Task Audit_log_has_one_entry_per_changed_entity()
    {
        var capture = new LogCapture();
        using var context = new TagContext(Shared.Sqlite(CreatedTagDatabase(), new AuditLogInterceptor(capture.Factory)));
        var kept = context.Tags.Single();
        var added = context.Tags.Add(new Tag { Name = "new" }).Entity;
        context.SaveChanges();
        // Only the added tag is logged; the loaded but unchanged one gives no entry.
        Assert.Equal("Added", Assert.Single(capture.Entries).State["instance.State"]);

        capture.Entries.Clear();
        kept.Name = "renamed";
        context.Tags.Remove(added);
        await context.SaveChangesAsync();
        Assert.All(capture.Entries, entry =>
        {
            Assert.Equal((LogLevel.Information, 30_003), (entry.Level, entry.Id));
            Assert.EndsWith("Tag", entry.State["instance.EntityName"]);
        });
        // The Modified entry must list the key, the old and new Name and only the changed
        // property, all as quoted text.
        var modified = Assert.Single(capture.Entries, entry => entry.State["instance.State"] == "Modified").State;
        Assert.Contains($"\"Id\"=\"{kept.Id}\"", modified["instance.Keys"]);
        Assert.Contains("\"Name\"=\"kept\"", modified["instance.OriginalValues"]);
        Assert.Contains("\"Name\"=\"renamed\"", modified["instance.CurrentValues"]);
        Assert.Equal("[\"Name\"]", modified["instance.ModifiedProperties"]);
        Assert.Single(capture.Entries, entry => entry.State["instance.State"] == "Deleted");

        capture.Entries.Clear();
        // A save with nothing pending must log nothing.
        context.SaveChanges();
        Assert.Empty(capture.Entries);
    }

    /// <summary>
    /// The leading spaces and lower case show the match ignores both, and CREATE fails as an
    /// unsupported command rather than a dangerous one.
    /// </summary>
    [Theory]
    [InlineData("DROP TABLE \"Tags\"", "DROP statement")]
    [InlineData("  truncate table \"Tags\"", "TRUNCATE statement")]
    [InlineData("DELETE FROM \"Tags\"", "DELETE statement without WHERE clause")]
    [InlineData("CREATE TABLE \"Other\" (\"Id\" INTEGER)", "Unsupported command 'CREATE'")]
    public async Task Dangerous_commands_are_blocked_before_they_run(string sql, string reason)
    {
        var capture = new LogCapture();
        using var context = new TagContext(Shared.Sqlite(CreatedTagDatabase(), new BlockingDangerousCommandInterceptor(capture.Factory)));

        var blocked = Assert.Throws<InvalidOperationException>(() => context.Database.ExecuteSqlRaw(sql));
        await Assert.ThrowsAsync<InvalidOperationException>(() => context.Database.ExecuteSqlRawAsync(sql));

        Assert.Contains(reason, blocked.Message);
        Assert.All(capture.Entries, entry => Assert.Equal(LogLevel.Warning, entry.Level));
        // Each refused call, sync and async, logs one warning, hence two entries.
        Assert.Equal(2, capture.Entries.Count);
        Assert.Equal(1, context.Tags.Count());
        // Nothing ran: the tag remains and no Other table exists.
        Assert.Empty(context.Database.SqlQueryRaw<string>("SELECT name AS \"Value\" FROM sqlite_master WHERE name = 'Other'"));
    }

    [Fact]
    public void Inserts_updates_and_deletes_with_where_run()
    {
        var capture = new LogCapture();
        using var context = new TagContext(Shared.Sqlite(CreatedTagDatabase(), new BlockingDangerousCommandInterceptor(capture.Factory)));

        Assert.Equal(1, context.Database.ExecuteSqlRaw("INSERT INTO \"Tags\" (\"Name\") VALUES ('second')"));
        // An UPDATE without WHERE is allowed and changes both rows; only DELETE needs a WHERE
        // clause.
        Assert.Equal(2, context.Database.ExecuteSqlRaw("UPDATE \"Tags\" SET \"Name\" = 'same'"));
        Assert.Equal(1, context.Database.ExecuteSqlRaw("DELETE FROM \"Tags\" WHERE \"Id\" = 1"));

        Assert.Equal("same", context.Tags.Single().Name);
        Assert.Empty(capture.Entries);
    }

    /// <summary>
    /// A threshold of int.MaxValue puts every command under it, giving Trace with 10_003, while -1
    /// puts every command over it, giving Warning with 40_003.
    /// </summary>
    [Theory]
    [InlineData(int.MaxValue, LogLevel.Trace, 10_003)]
    [InlineData(-1, LogLevel.Warning, 40_003)]
    public async Task Reader_commands_are_logged_by_duration_with_cut_text(int threshold, LogLevel level, int eventId)
    {
        var capture = new LogCapture();
        using var context = new TagContext(Shared.Sqlite(CreatedTagDatabase(), new LogLongRunningCommandInterceptor(capture.Factory, threshold)));
        // The comment padding makes the text longer than 200 characters, so the log must hold its
        // first 200 characters plus three dots.
        var longSql = "SELECT \"Id\", \"Name\", \"Version\" FROM \"Tags\" /* " + new string('x', 250) + " */";

        context.Tags.FromSqlRaw(longSql).ToList();
        await context.Tags.ToListAsync();

        Assert.Equal(2, capture.Entries.Count);
        Assert.All(capture.Entries, entry => Assert.Equal((level, eventId), (entry.Level, entry.Id)));
        // The first entry belongs to the FromSqlRaw query, which sent the padded text.
        var cut = capture.Entries.First().State["commandText"]!;
        Assert.Equal(longSql[..200] + "...", cut);
    }
}
