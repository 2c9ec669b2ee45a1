/*
 * Parses and orders versions of the form MAJOR.MINOR.PATCH with optional prerelease and build
 * parts. TryParse checks and drops build metadata, splits off the prerelease identifiers, and
 * requires three core numbers without leading zeros. CompareTo orders the core numbers first, then
 * the prerelease identifiers. ToString leaves build metadata out, which the canonical-release
 * check relies on.
 */
using System.Globalization;

namespace NorbeVio.Service.Updates;

/// <summary>
/// A semantic version (MAJOR.MINOR.PATCH[-prerelease][+build]) ordered by semantic-versioning precedence;
/// build metadata is ignored.
/// </summary>
public readonly struct SemanticVersion : IComparable<SemanticVersion>
{
    /// <summary>
    /// Null only in default(SemanticVersion); CompareTo and IsPrerelease treat null as no
    /// prerelease.
    /// </summary>
    private readonly string[] _prerelease;

    private SemanticVersion(int major, int minor, int patch, string[] prerelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        _prerelease = prerelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public bool IsPrerelease => _prerelease is { Length: > 0 };

    public static SemanticVersion Parse(string value) =>
        TryParse(value, out var version)
            ? version
            : throw new InvalidDataException($"'{value}' is not a semantic version.");

    public static bool TryParse(string? value, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // The first '+' starts build metadata, which is checked with leading zeros allowed and
        // then dropped: '1.2.3-rc.1+build.05' keeps '1.2.3-rc.1'.
        var plus = text.IndexOf('+');
        if (plus >= 0)
        {
            if (!AreIdentifiers(text[(plus + 1)..], numericRule: false))
            {
                return false;
            }

            text = text[..plus];
        }

        string[] prerelease = [];
        // The first '-' starts the prerelease, so '1.2.3-rc-1' has the single identifier 'rc-1'.
        // An empty tail such as '1.2.3-' fails because each identifier must be non-empty.
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            if (!AreIdentifiers(text[(dash + 1)..], numericRule: true))
            {
                return false;
            }

            prerelease = text[(dash + 1)..].Split('.');
            text = text[..dash];
        }

        var parts = text.Split('.');
        if (parts.Length != 3
            || !TryParseNumber(parts[0], out var major)
            || !TryParseNumber(parts[1], out var minor)
            || !TryParseNumber(parts[2], out var patch))
        {
            return false;
        }

        version = new SemanticVersion(major, minor, patch, prerelease);
        return true;
    }

    /// <summary>A published Cyrafen release: exactly MAJOR.MINOR.PATCH.</summary>
    public static bool TryParseCanonicalRelease(string? value, out SemanticVersion version) =>
        TryParse(value, out version)
        && !version.IsPrerelease
        && string.Equals(value, version.ToString(), StringComparison.Ordinal);

    /// <summary>The running client's own version, which may carry prerelease or build metadata.</summary>
    public static bool TryParseObservedClient(string? value, out SemanticVersion version) =>
        TryParse(value, out version);

    public int CompareTo(SemanticVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;

        var left = _prerelease ?? [];
        var right = other._prerelease ?? [];
        if (left.Length == 0 || right.Length == 0)
        {
            // When either side has no prerelease, a release ranks above a prerelease with the same
            // core. With left empty and right ['rc'], 1.CompareTo(0) = 1, so 1.0.0 > 1.0.0-rc. Two
            // releases compare equal.
            return right.Length.CompareTo(left.Length);
        }

        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            var leftNumeric = int.TryParse(left[index], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            var rightNumeric = int.TryParse(right[index], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            // Per identifier, numbers compare numerically, a number ranks below text, and two
            // texts compare ordinally: rc.2 < rc.10 and 1 < alpha.
            result = (leftNumeric, rightNumeric) switch
            {
                (true, true) => leftNumber.CompareTo(rightNumber),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(left[index], right[index])
            };
            if (result != 0) return result;
        }

        // When all shared identifiers are equal, more identifiers rank higher: alpha < alpha.1.
        return left.Length.CompareTo(right.Length);
    }

    /// <summary>
    /// Build metadata is not kept, so '1.2.3+b' prints as '1.2.3'. TryParseCanonicalRelease
    /// compares this text with its input, which rejects build metadata and surrounding spaces.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}")
        + (IsPrerelease ? "-" + string.Join('.', _prerelease) : string.Empty);

    private static bool TryParseNumber(string text, out int number)
    {
        number = 0;
        // Rejects empty text, leading zeros such as '01', signs and spaces (NumberStyles.None),
        // and values past int.MaxValue.
        return text.Length > 0
            && (text.Length == 1 || text[0] != '0')
            && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Every dot-separated identifier must be non-empty and made of ASCII letters, digits or
    /// hyphens. With numericRule, an all-digit identifier may not start with 0 unless it is exactly
    /// '0', while '0a' passes.
    /// </summary>
    private static bool AreIdentifiers(string text, bool numericRule) =>
        text.Split('.').All(identifier =>
            identifier.Length > 0
            && identifier.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')
            && (!numericRule || !identifier.All(char.IsAsciiDigit) || identifier.Length == 1 || identifier[0] != '0'));
}
