/*
 * Runs the example against a fresh SQLite file. It makes the schema with a plain context, then
 * uses a context carrying the audit, blocking and long-running-command interceptors to add two
 * items, edit one and remove the other, print the rows and show a bare DELETE being refused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Substantive.Extensions.EntityFrameworkCore;
using Substantive.Extensions.EntityFrameworkCore.Example;

using var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole(console => console.SingleLine = true));
// A new GUID in the file name gives each run its own empty database.
var connectionString = $"Data Source={Path.Combine(Path.GetTempPath(), $"substantive-example-{Guid.NewGuid():N}.db")}";

// The blocking interceptor refuses CREATE, so the schema is made before it is in place.
using (var setup = new ExampleDbContext(new DbContextOptionsBuilder().UseSqlite(connectionString).Options, null))
{
    setup.Database.EnsureCreated();
}

var options = new DbContextOptionsBuilder()
    .UseSqlite(connectionString)
    .AddInterceptors(new AuditLogInterceptor(loggerFactory), new BlockingDangerousCommandInterceptor(loggerFactory))
    .Options;
using var db = new ExampleDbContext(options, new LogLongRunningCommandInterceptor(loggerFactory));

var first = new Item { Name = "first" };
var second = new Item { Name = "second" };
db.Items.AddRange(first, second);
db.SaveChanges();

first.Name = "first, edited";
db.Items.Remove(second);
// Item is ISoftDeleteMetadata, so the removal is kept as Deleted and DeletedAt on the row, which
// the listing below still prints.
db.SaveChanges();

foreach (var item in db.Items.AsNoTracking().OrderBy(item => item.Id))
{
    Console.WriteLine($"Item {item.Id}: CreatedAt {item.CreatedAt:O}, UpdatedAt {item.UpdatedAt:O}, " +
        $"Deleted {item.Deleted}, DeletedAt {item.DeletedAt:O}, Version {Convert.ToHexString(item.Version)}");
}

try
{
    // With no WHERE clause this is stopped by the blocking interceptor with
    // InvalidOperationException before it reaches the table.
    db.Database.ExecuteSqlRaw("DELETE FROM \"Items\"");
}
catch (InvalidOperationException exception)
{
    Console.WriteLine($"Refused: {exception.Message}");
}
