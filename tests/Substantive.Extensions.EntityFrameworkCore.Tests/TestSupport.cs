/*
 * Provides the entity types, context subclasses, log capture and connection helpers shared by the
 * tests. All three Note contexts take their model from one shared configuration, so they differ
 * only in their base context class. Connection strings come from helpers that either take a
 * PostgreSQL server from an environment variable or make a throwaway SQLite file.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Datasync.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Substantive.ComponentModel;

namespace Substantive.Extensions.EntityFrameworkCore.Tests;

public class Note : ITimestampMetadata, ISoftDeleteMetadata
{
    public int Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public bool Deleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    /// <summary>
    /// The attribute marks the token, and the shared model configuration also marks this property
    /// in code.
    /// </summary>
    [AutoRotateConcurrencyToken]
    public byte[] Version { get; set; } = [];
}

public class Tag
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Unlike Note's token, this nullable Version is never configured as a rotating concurrency
    /// token.
    /// </summary>
    public byte[]? Version { get; set; }
}

public class SyncItem : ITableData
{
    public int Id { get; set; }
    public byte[] Version { get; set; } = [];
}

public class NoteContext(DbContextOptions options) : SubstantiveDbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => Shared.ConfigureNotes(modelBuilder);
}

public class WriteNoteContext : SubstantiveWriteIntensiveDbContext
{
    public WriteNoteContext(DbContextOptions options) : base(options) { }
    /// <summary>
    /// This overload hands a long-running-command interceptor to the base class. The other
    /// constructor does not pass one.
    /// </summary>
    public WriteNoteContext(DbContextOptions options, LogLongRunningCommandInterceptor interceptor) : base(options, interceptor) { }
    protected override void OnModelCreating(ModelBuilder modelBuilder) => Shared.ConfigureNotes(modelBuilder);
}

public class ReadNoteContext(DbContextOptions options) : SubstantiveReadIntensiveDbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => Shared.ConfigureNotes(modelBuilder);
}

/// <summary>Captures every log entry with its structured state, rendered as strings.</summary>
public sealed class LogCapture : ILoggerProvider, ILogger
{
    public ConcurrentQueue<(LogLevel Level, int Id, string Message, Dictionary<string, string?> State)> Entries { get; } = new();
    /// <summary>
    /// Each read builds a new factory around this same capture, with the minimum level set to Trace
    /// so no entry is filtered out.
    /// </summary>
    public ILoggerFactory Factory => LoggerFactory.Create(logging => logging.AddProvider(this).SetMinimumLevel(LogLevel.Trace));
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Dispose() { }
    /// <summary>
    /// Structured state becomes a key-to-string dictionary, with null values kept as null. State
    /// that is not a key-value sequence gives an empty dictionary, and duplicate keys would make
    /// ToDictionary throw.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Entries.Enqueue((logLevel, eventId.Id, formatter(state, exception),
            (state as IEnumerable<KeyValuePair<string, object?>> ?? []).ToDictionary(pair => pair.Key, pair => pair.Value?.ToString())));
}

public static class Shared
{
    public static void ConfigureNotes(ModelBuilder modelBuilder)
    {
        // The fluent call repeats what the attribute on Note.Version declares.
        modelBuilder.Entity<Note>().Property(note => note.Version).AutoRotateConcurrencyToken();
        modelBuilder.Entity<Tag>();
    }

    /// <summary>
    /// The SUBSTANTIVE_POSTGRES environment variable, when set, replaces the local default. In
    /// either case the Database setting is overwritten with the argument.
    /// </summary>
    public static string PostgreSql(string database) => new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("SUBSTANTIVE_POSTGRES") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres")
    { Database = database }.ConnectionString;

    /// <summary>
    /// A new GUID gives each call its own temp file. Turning pooling off means closing a connection
    /// releases the file instead of returning the connection to a pool.
    /// </summary>
    public static string SqliteFile() => $"Data Source={Path.Combine(Path.GetTempPath(), $"substantive-{Guid.NewGuid():N}.db")};Pooling=False";

    public static DbContextOptions Sqlite(string connectionString, params Microsoft.EntityFrameworkCore.Diagnostics.IInterceptor[] interceptors)
        => new DbContextOptionsBuilder().UseSqlite(connectionString).AddInterceptors(interceptors).Options;
}
