using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Substantive.Extensions.EntityFrameworkCore;

/// <summary>Represents an audit log entry, indicating the entity change and values.</summary>
/// <param name="EntityName">The entity name.</param>
/// <param name="State">The entity change state.</param>
/// <param name="Keys">The entity key values.</param>
/// <param name="OriginalValues">The entity original values.</param>
/// <param name="CurrentValues">The entity current values.</param>
/// <param name="ModifiedProperties">The list of modified properties.</param>
[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
internal sealed record AuditEntry(string EntityName, EntityState State, IReadOnlyDictionary<string, object?> Keys, IReadOnlyDictionary<string, object?> OriginalValues, IReadOnlyDictionary<string, object?> CurrentValues, IReadOnlyCollection<string> ModifiedProperties)
{
    /// <summary>Creates an audit log entry from an entity entry.</summary>
    /// <param name="entityEntry">The entity entry.</param>
    /// <returns>An audit log entry.</returns>
    public static AuditEntry From(EntityEntry entityEntry)
    {
        // Falls back to the CLR type name, then to a fixed placeholder, so the entry always has a
        // non-null name.
        var entityName = entityEntry.Metadata?.Name ?? entityEntry.Entity?.GetType().FullName ?? "UnknownEntity";

        // Ordinal comparison keeps property names case-sensitive, matching how the model names
        // them.
        var keys = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in entityEntry.Properties)
        {
            // Composite keys produce one entry per key property; current values are used so
            // generated keys appear once assigned.
            if (property.Metadata.IsPrimaryKey()) keys[property.Metadata.Name] = property.CurrentValue;
        }

        var originalValues = new Dictionary<string, object?>(StringComparer.Ordinal);
        var currentValues = new Dictionary<string, object?>(StringComparer.Ordinal);
        var modifiedProperties = new List<string>();

        foreach (var property in entityEntry.Properties)
        {
            var name = property.Metadata.Name;
            object? original = null;
            // For added entities, shadow properties are recorded with a null original value
            // instead of reading OriginalValue.
            if (entityEntry.State != EntityState.Added || !property.Metadata.IsShadowProperty()) original = property.OriginalValue;
            originalValues[name] = original;

            currentValues[name] = property.CurrentValue;

            // Only properties flagged as modified are listed, so added and deleted entries may
            // have an empty list here.
            if (property.IsModified) modifiedProperties.Add(name);
        }

        // Wrapping in read-only views stops consumers of the record from changing the captured
        // values through it.
        return new AuditEntry(
            entityName,
            entityEntry.State,
            new ReadOnlyDictionary<string, object?>(keys),
            new ReadOnlyDictionary<string, object?>(originalValues),
            new ReadOnlyDictionary<string, object?>(currentValues),
            new ReadOnlyCollection<string>(modifiedProperties));
    }

    private string GetDebuggerDisplay() => ToString();
}
