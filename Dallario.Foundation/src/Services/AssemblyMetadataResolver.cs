/*
 * Looks up assembly-level metadata by key, returning the value of the first
 * AssemblyMetadataAttribute whose key matches exactly and case-sensitively, or null when none
 * does.
 */
using System;
using System.Reflection;

namespace Dallario.Services;

internal static class AssemblyMetadataResolver
{
    public static string? ResolveFirstValue(Assembly assembly, string key)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        foreach (var metadata in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(metadata.Key, key, StringComparison.Ordinal))
            {
                return metadata.Value;
            }
        }

        return null;
    }
}
