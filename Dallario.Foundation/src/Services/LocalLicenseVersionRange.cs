/*
 * Tests whether an installed version satisfies a space-separated constraint string such as ">=1.2
 * <2.0". Every constraint must hold, and a blank range fails. Each constraint is an optional
 * operator followed by a version of one to four dotted parts padded with zeros. The installed
 * version is normalized to four parts so that comparisons line up.
 */
using System;
using Dallario.Models;

namespace Dallario.Services;

internal static class LocalLicenseVersionRange
{
    public static bool Contains(string? range, Version version)
    {
        if (string.IsNullOrWhiteSpace(range))
        {
            return false;
        }

        // Unset Build and Revision are -1 in Version; raising them to 0 makes 1.2 compare equal to
        // a constraint written "1.2", which parses as 1.2.0.0.
        var normalizedVersion = NormalizeVersion(version);
        // Tokens split on spaces, so ">= 1.0" becomes ">=" and "1.0". The bare ">=" has no version
        // and fails, which makes the whole range false.
        var constraints = range.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return constraints.Length > 0 && constraints.All(constraint => SatisfiesConstraint(constraint, normalizedVersion));
    }

    private static bool SatisfiesConstraint(string constraint, Version version)
    {
        // A constraint that parses under no operator and not as a bare version returns false, and
        // that fails the entire range. For example, ">" on ">=1.0" tries to parse "=1.0", fails,
        // and falls through to the next test.
        if (TryReadConstraint(constraint, ">=", out var minInclusive))
        {
            return version.CompareTo(minInclusive) >= 0;
        }

        if (TryReadConstraint(constraint, ">", out var min))
        {
            return version.CompareTo(min) > 0;
        }

        if (TryReadConstraint(constraint, "<=", out var maxInclusive))
        {
            return version.CompareTo(maxInclusive) <= 0;
        }

        if (TryReadConstraint(constraint, "<", out var max))
        {
            return version.CompareTo(max) < 0;
        }

        if (TryReadConstraint(constraint, "=", out var exact))
        {
            return version.CompareTo(exact) == 0;
        }

        return TryParseVersion(constraint, out var exactUnprefixed) && version.CompareTo(exactUnprefixed) == 0;
    }

    private static bool TryReadConstraint(string constraint, string prefix, out Version version)
    {
        version = new Version();
        return constraint.StartsWith(prefix, StringComparison.Ordinal) && TryParseVersion(constraint[prefix.Length..], out version);
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        version = new Version();
        // Empty segments are dropped, so "1..2" reads as 1.2. More than four parts, such as
        // "1.2.3.4.5", is rejected.
        var parts = value.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var numbers = parts.Concat(Enumerable.Repeat("0", 4 - parts.Length)).ToArray();
        if (!int.TryParse(numbers[0], out var major) ||
            !int.TryParse(numbers[1], out var minor) ||
            !int.TryParse(numbers[2], out var build) ||
            !int.TryParse(numbers[3], out var revision) ||
            major < 0 ||
            minor < 0 ||
            build < 0 ||
            revision < 0)
        {
            return false;
        }

        if (!TryCreateVersion(major, minor, build, revision, out version))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Version constructor throws ArgumentException for negative parts; that is turned into a
    /// false result here.
    /// </summary>
    private static bool TryCreateVersion(int major, int minor, int build, int revision, out Version version)
    {
        try
        {
            version = new Version(major, minor, build, revision);
            return true;
        }
        catch (ArgumentException)
        {
            version = new Version();
            return false;
        }
    }

    private static Version NormalizeVersion(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }
}
