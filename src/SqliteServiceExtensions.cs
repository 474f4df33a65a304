using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>EntityFrameworkCore <see cref="IServiceCollection"/> extensions for working with SQLite.</summary>
public static class SqliteServiceExtensions
{
    /// <summary>Registers a shared in-memory <see cref="SqliteConnection"/> as a keyed service in the service collection so that multiple
    /// <see cref="Microsoft.EntityFrameworkCore.DbContext"/> instances can share the same database during testing.</summary>
    /// <param name="services">The service collection.</param>
    /// <param name="serviceKey">The <see cref="Microsoft.EntityFrameworkCore.DbContext"/> type.</param>
    /// <param name="dataSource">The name of the data source for the shared <see cref="SqliteConnection"/>.</param>
    /// <returns>The service collection.</returns>
    /// <remarks>The shared <see cref="SqliteConnection"/> is opened when it is registered.</remarks>
    public static IServiceCollection AddSharedInMemorySqliteConnection(this IServiceCollection services, object serviceKey, string dataSource)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceKey);

        if (string.IsNullOrWhiteSpace(dataSource))
        {
            throw new ArgumentException("The SQLite data source name must be provided.", nameof(dataSource));
        }

        // A second call with an equal key leaves the first connection in place and opens nothing
        // new, even if the data source differs.
        if (services.Any(serviceDescriptor => serviceDescriptor.ServiceType == typeof(SqliteConnection) && object.Equals(serviceDescriptor.ServiceKey, serviceKey)))
        {
            return services; // already registered
        }

        // Create a shared in-memory connection to SQLite
        var connectionStringBuilder = new SqliteConnectionStringBuilder()
        {
            DataSource = dataSource,
            Mode = SqliteOpenMode.Memory,
            Cache = SqliteCacheMode.Shared
        };
        var connection = new SqliteConnection(connectionStringBuilder.ToString());
        // The connection is opened here and kept open for the container's lifetime, because an
        // in-memory database is discarded once its last connection closes.
        connection.Open();

        // Registering a factory of the existing instance as a singleton means every consumer with
        // this key receives the same open connection, and the container disposes it with itself.
        services.AddKeyedSingleton(typeof(SqliteConnection), serviceKey, (_, _) => connection);

        return services;
    }

    /// <summary>Gets the shared in-memory <see cref="SqliteConnection"/> for the specified <see cref="Microsoft.EntityFrameworkCore.DbContext"/> type.</summary>
    /// <typeparam name="TDbContext">The <see cref="Microsoft.EntityFrameworkCore.DbContext"/> type.</typeparam>
    /// <param name="serviceProvider">The service provider.</param>
    /// <returns>The <see cref="SqliteConnection"/> for the specified <see cref="Microsoft.EntityFrameworkCore.DbContext"/> type.</returns>
    /// <exception cref="InvalidOperationException">The <see cref="SqliteConnection"/> for the specified <see cref="Microsoft.EntityFrameworkCore.DbContext"/> type was not registered as a service.</exception>
    /// <exception cref="ArgumentNullException">You didn't specify a service provider.</exception>
    public static SqliteConnection GetRequiredSharedInMemorySqliteConnection<TDbContext>(this IServiceProvider serviceProvider)
        where TDbContext : Microsoft.EntityFrameworkCore.DbContext
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        // The lookup key is the context type, so registration must use that same Type object as
        // its service key; otherwise this throws.
        return serviceProvider.GetRequiredKeyedService<SqliteConnection>(typeof(TDbContext));
    }
}
