namespace Substantive.Extensions.EntityFrameworkCore
{
    /// <summary>
    /// Selects which database engine a connection string is meant for; the factory takes one of
    /// these values alongside it.
    /// </summary>
    public enum EFSupportedDatabaseProvider
    {
        InMemory,
        Sqlite,
        SqlServer,
        PostgreSQL,
        Cosmos,
    }
}
