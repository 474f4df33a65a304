namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Specifies the Entity Framework Core database provider in use.
/// </summary>
public enum EFSupportedDatabaseProvider
{
    /// <summary>
    /// Gets the provider name for the Entity Framework Core in-memory database.
    /// </summary>
    InMemory,

    /// <summary>
    /// Gets the provider name for Microsoft SQL Server database provider.
    /// </summary>
    SqlServer,

    /// <summary>
    /// Gets the provider name for PostgreSQL database provider.
    /// </summary>
    PostgreSQL,

    /// <summary>
    /// Gets the provider name for the Entity Framework Core SQLite database provider.
    /// </summary>
    Sqlite,

    /// <summary>
    /// Gets the provider name for the Entity Framework Core Cosmos database provider.
    /// </summary>
    Cosmos,
}

/// <summary>
/// Provides helper methods for mapping between <see cref="EFSupportedDatabaseProvider"/> and
/// Entity Framework Core provider invariant names.
/// </summary>
public static class EFSupportedDatabaseProviderExtensions
{
    /// <summary>
    /// Gets the Entity Framework Core provider invariant name for the specified provider.
    /// </summary>
    /// <param name="provider">The Entity Framework Core provider.</param>
    /// <returns>
    /// The provider invariant name expected by Entity Framework Core, such as
    /// <c>Microsoft.EntityFrameworkCore.SqlServer</c>.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">The provider is not supported.</exception>
    public static string GetProviderInvariantName(this EFSupportedDatabaseProvider provider) => provider switch
    {
        EFSupportedDatabaseProvider.InMemory => "Microsoft.EntityFrameworkCore.InMemory",
        EFSupportedDatabaseProvider.Sqlite => "Microsoft.EntityFrameworkCore.Sqlite",
        EFSupportedDatabaseProvider.SqlServer => "Microsoft.EntityFrameworkCore.SqlServer",
        EFSupportedDatabaseProvider.PostgreSQL => "Npgsql.EntityFrameworkCore.PostgreSQL",
        EFSupportedDatabaseProvider.Cosmos => "Microsoft.EntityFrameworkCore.Cosmos",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "Unsupported Entity Framework Core provider."),
    };

    /// <summary>
    /// Attempts to parse an Entity Framework Core provider invariant name into a
    /// <see cref="EFSupportedDatabaseProvider"/> value.
    /// </summary>
    /// <param name="providerInvariantName">The provider invariant name to parse.</param>
    /// <param name="provider">When successful, receives the parsed provider value.</param>
    /// <returns>
    /// <see langword="true"/> when the provider name is recognized; otherwise <see langword="false"/>.
    /// </returns>
    public static bool TryParseProviderInvariantName(string? providerInvariantName, out EFSupportedDatabaseProvider provider)
    {
        // provider is set to InMemory, the first member, on every failure path, so read it only
        // when the method returns true.
        provider = default;
        // Null, empty or whitespace input returns false rather than throwing.
        if (string.IsNullOrWhiteSpace(providerInvariantName))
        {
            return false;
        }

        // Every member is compared through GetProviderInvariantName, so a new enum member needs a
        // switch arm there, or this loop throws ArgumentOutOfRangeException.
        foreach (var candidate in Enum.GetValues<EFSupportedDatabaseProvider>())
        {
            // Comparison ignores case, so "npgsql.entityframeworkcore.postgresql" also gives
            // PostgreSQL.
            if (providerInvariantName.Equals(candidate.GetProviderInvariantName(), StringComparison.OrdinalIgnoreCase))
            {
                provider = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses an Entity Framework Core provider invariant name into a
    /// <see cref="EFSupportedDatabaseProvider"/> value.
    /// </summary>
    /// <param name="providerInvariantName">The provider invariant name to parse.</param>
    /// <returns>The corresponding <see cref="EFSupportedDatabaseProvider"/> value.</returns>
    /// <exception cref="ArgumentException"><paramref name="providerInvariantName"/> is <see langword="null"/> or whitespace.</exception>
    /// <exception cref="NotSupportedException">The provider name is not recognized.</exception>
    public static EFSupportedDatabaseProvider ParseProviderInvariantName(string? providerInvariantName)
    {
        // Bad input throws ArgumentException here, before NotSupportedException can be thrown
        // further down.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerInvariantName);

        if (TryParseProviderInvariantName(providerInvariantName, out var provider))
        {
            return provider;
        }

        throw new NotSupportedException($"Database provider '{providerInvariantName}' is not supported.");
    }
}
