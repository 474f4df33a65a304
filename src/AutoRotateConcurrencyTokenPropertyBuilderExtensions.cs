using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Extension methods for configuring "app-managed" concurrency tokens.
/// </summary>
public static class AutoRotateConcurrencyTokenPropertyBuilderExtensions
{
    /// <summary>
    /// Configures a property as an application-managed concurrency token.
    /// </summary>
    public static PropertyBuilder<TProperty> AutoRotateConcurrencyToken<TProperty>(
        this PropertyBuilder<TProperty> propertyBuilder)
    {
        // This mirrors the metadata checked by the rotation filter; the attribute on the CLR
        // property is still required before values rotate.
        ArgumentNullException.ThrowIfNull(propertyBuilder);

        propertyBuilder.IsConcurrencyToken(true);
        propertyBuilder.ValueGeneratedNever();
        return propertyBuilder;
    }
}
