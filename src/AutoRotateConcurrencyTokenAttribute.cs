using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>
/// Indicates that an entity property is an application-managed concurrency token.
/// </summary>
/// <remarks>
/// The library will treat the property as a non-database concurrency token and will
/// rotate its value automatically during save operations.
/// </remarks>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class AutoRotateConcurrencyTokenAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoRotateConcurrencyTokenAttribute"/> class.
    /// </summary>
    public AutoRotateConcurrencyTokenAttribute()
    {
    }
}
