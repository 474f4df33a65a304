/*
 * Builds a database context from a connection string and a chosen database provider.
 */
namespace Substantive.Extensions.EntityFrameworkCore
{
    public interface IDynamicDbContextFactory
    {
        IDynamicDbContext CreateDbContext(string connectionString, EFSupportedDatabaseProvider provider);
    }
}
