/*
 * Checks the library's contexts and token helpers against SQLite and the in-memory provider. Every
 * save overload must stamp and soft-delete notes, and the read-intensive context must track
 * nothing and refuse saves. Auto-rotated tokens must be filled and renewed, and the Datasync
 * helper must retarget only one Version property. AssertLifecycle holds the shared add, edit and
 * remove checks, and Save picks the overload each theory case runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Xunit;

namespace Substantive.Extensions.EntityFrameworkCore.Tests;

public class ContextTests
{
    /// <summary>
    /// 0 and 1 are the synchronous forms, 2 the async form without arguments, and any other value,
    /// here 3, the async form with acceptAllChangesOnSuccess.
    /// </summary>
    private static Task Save(DbContext context, int overload) => overload switch
    {
        0 => Task.FromResult(context.SaveChanges()),
        1 => Task.FromResult(context.SaveChanges(acceptAllChangesOnSuccess: true)),
        2 => context.SaveChangesAsync(),
        _ => context.SaveChangesAsync(acceptAllChangesOnSuccess: true),
    };

    /// <summary>Adds, edits and removes a note, checking what each save stored.</summary>
    private static async Task AssertLifecycle(Func<DbContext> create, int overload)
    {
        using var context = create();
        context.Database.EnsureCreated();
        var note = new Note { Text = "draft" };
        var tag = new Tag { Name = "plain" };
        context.AddRange(note, tag);
        await Save(context, overload);
        // Reads through a new context each time, so the checks see what the database stored rather
        // than the tracked instance.
        Note Stored() { using var check = create(); return check.Set<Note>().Single(); }

        var added = Stored();
        Assert.NotNull(added.CreatedAt);
        Assert.Equal(added.CreatedAt, added.UpdatedAt);

        // The pause makes the next UpdatedAt strictly later than the first, so the comparison
        // below cannot tie.
        await Task.Delay(20);
        note.Text = "final";
        await Save(context, overload);
        var edited = Stored();
        Assert.Equal("final", edited.Text);
        Assert.Equal(added.CreatedAt, edited.CreatedAt);
        Assert.True(edited.UpdatedAt > added.UpdatedAt);
        Assert.False(edited.Deleted);

        // The note must survive as a row marked Deleted with DeletedAt set, while the tag row must
        // be gone.
        context.RemoveRange(note, tag);
        await Save(context, overload);
        var removed = Stored();
        Assert.True(removed.Deleted);
        Assert.NotNull(removed.DeletedAt);
        // The soft delete must leave UpdatedAt as the edit left it.
        Assert.Equal(edited.UpdatedAt, removed.UpdatedAt);
        using var after = create();
        Assert.Empty(after.Set<Tag>());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public Task Base_context_stamps_and_soft_deletes(int overload)
    {
        var options = Shared.Sqlite(Shared.SqliteFile());
        return AssertLifecycle(() => new NoteContext(options), overload);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public async Task Write_intensive_context_stamps_and_soft_deletes_and_uses_its_interceptor(int overload)
    {
        var options = Shared.Sqlite(Shared.SqliteFile());
        var capture = new LogCapture();
        // With an int.MaxValue threshold no command counts as long-running, so each is logged at
        // Trace with event 10_003, which the assertion below looks for.
        var interceptor = new LogLongRunningCommandInterceptor(capture.Factory, int.MaxValue);

        await AssertLifecycle(() => new WriteNoteContext(options, interceptor), overload);

        Assert.Contains(capture.Entries, entry => entry.Id == 10_003);
    }

    [Fact]
    public async Task Read_intensive_context_returns_untracked_entities_and_refuses_saves()
    {
        var connectionString = Shared.SqliteFile();
        // The note is written through a writable context, because the read-intensive one cannot
        // save.
        using (var writer = new WriteNoteContext(Shared.Sqlite(connectionString)))
        {
            writer.Database.EnsureCreated();
            writer.Add(new Note { Text = "stored" });
            writer.SaveChanges();
        }

        using var reader = new ReadNoteContext(Shared.Sqlite(connectionString));
        var note = reader.Set<Note>().Single();
        // Even after a query the change tracker stays empty, so loaded entities are untracked.
        Assert.Empty(reader.ChangeTracker.Entries());

        reader.Add(new Note { Text = "refused" });
        Assert.Throws<NotSupportedException>(() => reader.SaveChanges());
        Assert.Throws<NotSupportedException>(() => reader.SaveChanges(true));
        await Assert.ThrowsAsync<NotSupportedException>(() => reader.SaveChangesAsync());
        await Assert.ThrowsAsync<NotSupportedException>(() => reader.SaveChangesAsync(true));
    }

    [Fact]
    public void Save_rotates_the_token_and_refuses_a_stale_copy()
    {
        var options = Shared.Sqlite(Shared.SqliteFile());
        using var context = new WriteNoteContext(options);
        context.Database.EnsureCreated();
        var preset = new byte[] { 1, 2, 3 };
        var note = new Note { Text = "a" };
        context.AddRange(note, new Note { Text = "preset", Version = preset });
        context.SaveChanges();
        // The empty token is replaced with a 16-byte value on insert, while the preset one is
        // stored unchanged.
        Assert.Equal(16, note.Version.Length);
        Assert.Equal(preset, context.Set<Note>().AsNoTracking().Single(n => n.Text == "preset").Version);

        // Loaded before any update, this copy holds the token from the insert.
        using var stale = new WriteNoteContext(options);
        var staleNote = stale.Set<Note>().Single(n => n.Id == note.Id);

        var inserted = note.Version;
        note.Text = "b";
        context.SaveChanges();
        Assert.NotEqual(inserted, note.Version);
        // Removal is saved as a soft-delete update, so this save must rotate the token again.
        context.Remove(note);
        var updated = note.Version;
        context.SaveChanges();
        Assert.NotEqual(updated, note.Version);

        staleNote.Text = "stale";
        // The stale copy still sends the insert token, which no longer matches the row, so EF Core
        // reports a concurrency conflict.
        Assert.Throws<DbUpdateConcurrencyException>(() => stale.SaveChanges());
    }

    public class TokenKinds
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        [AutoRotateConcurrencyToken] public Guid Guid { get; set; }
        [AutoRotateConcurrencyToken] public string? Text { get; set; }
        [AutoRotateConcurrencyToken] public int Int { get; set; }
        [AutoRotateConcurrencyToken] public long? Long { get; set; }
        [AutoRotateConcurrencyToken] public DateTime DateTime { get; set; }
        [AutoRotateConcurrencyToken] public DateTimeOffset DateTimeOffset { get; set; }
        public Guid NotOptedIn { get; set; }
        [AutoRotateConcurrencyToken] public Guid NotAToken { get; set; }
    }

    private class TokenContext(DbContextOptions options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var entity = modelBuilder.Entity<TokenKinds>();
            foreach (var name in new[] { "Guid", "Text", "Int", "Long", "DateTime", "DateTimeOffset" })
            {
                // Marks the six attributed properties as concurrency tokens EF Core never
                // generates, leaving their values to the rotation step.
                entity.Property(name).IsConcurrencyToken().ValueGeneratedNever();
            }

            // NotOptedIn gets this call but no attribute, and NotAToken the attribute but no token
            // setup; the test expects both to stay Guid.Empty.
            entity.Property(kinds => kinds.NotOptedIn).AutoRotateConcurrencyToken();
        }
    }

    [Fact]
    public async Task Every_token_kind_is_filled_on_add_and_renewed_on_update_when_opted_in()
    {
        using var context = new TokenContext(new DbContextOptionsBuilder().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        var entity = new TokenKinds();
        var entry = context.Add(entity);
        string[] rotated = ["Guid", "Text", "Int", "Long", "DateTime", "DateTimeOffset"];

        // Called directly, without a save, to see what rotation alone writes for an Added entry.
        context.ChangeTracker.UpdateAutoRotateConcurrencyTokens();
        var added = rotated.Select(name => entry.Property(name).CurrentValue).ToArray();
        // Every rotated value must be non-null and, for value types, differ from the default, such
        // as Guid.Empty or 0.
        Assert.DoesNotContain(added, value => value is null || (value is ValueType && value.Equals(Activator.CreateInstance(value.GetType()))));
        Assert.Equal(Guid.Empty, entity.NotOptedIn);
        Assert.Equal(Guid.Empty, entity.NotAToken);

        await context.SaveChangesAsync();
        // The pause lets the time-based tokens take a later value than the ones set on add.
        await Task.Delay(5);
        entity.Name = "changed";
        // DetectChanges turns the Name edit into a Modified entry before rotation runs on it.
        context.ChangeTracker.DetectChanges();
        context.ChangeTracker.UpdateAutoRotateConcurrencyTokens();
        Assert.All(rotated.Zip(added), pair => Assert.NotEqual(pair.Second, entry.Property(pair.First).CurrentValue));
    }

    [Fact]
    public void Datasync_version_becomes_a_never_generated_token_and_other_entities_stay()
    {
        var modelBuilder = new ModelBuilder();
        modelBuilder.Entity<SyncItem>().Property(item => item.Version).ValueGeneratedOnAddOrUpdate();
        modelBuilder.Entity<Tag>().Property(tag => tag.Version).ValueGeneratedOnAddOrUpdate();

        modelBuilder.ConfigureDatasyncITableDataEntities();

        // Both entities start with Version generated on add or update; only SyncItem's must become
        // a never-generated concurrency token, while Tag's keeps its setup.
        var version = modelBuilder.Model.FindEntityType(typeof(SyncItem))!.FindProperty("Version")!;
        Assert.True(version.IsConcurrencyToken);
        Assert.Equal(ValueGenerated.Never, version.ValueGenerated);
        var other = modelBuilder.Model.FindEntityType(typeof(Tag))!.FindProperty("Version")!;
        Assert.False(other.IsConcurrencyToken);
        Assert.Equal(ValueGenerated.OnAddOrUpdate, other.ValueGenerated);
    }
}
