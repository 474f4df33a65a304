/*
 * Registers the dynamic context factory so that consumers can take either the factory interface or
 * a plain delegate that builds a context from a connection string and a provider.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Substantive.Extensions.EntityFrameworkCore;

public static class ServiceCollectionExtensions
{
    public static void AddDynamicDbContextFactory(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IDynamicDbContextFactory, DynamicDbContextFactory>();

        // Each resolution returns a new delegate bound to the singleton factory. No context exists
        // until the delegate is invoked.
        services.AddTransient<Func<string, EFSupportedDatabaseProvider, IDynamicDbContext>>(
            serviceProvider =>
            {
                IDynamicDbContextFactory factory =
                    serviceProvider.GetService<IDynamicDbContextFactory>()!;

                return (string connectionString, EFSupportedDatabaseProvider provider)
                    => factory.CreateDbContext(connectionString, provider);
            });
    }
}
