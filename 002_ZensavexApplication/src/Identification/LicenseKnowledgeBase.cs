/*
 * Source-generated, case-insensitive, culture-invariant patterns that find MPL 2.0, Unlicense, CC0
 * and AGPL mentions in text.
 */
using System.Text.RegularExpressions;
using Zensavex.Domain;

namespace Zensavex.Application.Identification;

public static partial class LicenseKnowledgeBase
{
    static partial class KnownLicenses
    {
        [GeneratedRegex(@"\bMPL[\s-]*v?2(?:\.0)?\b|\bMozilla\s+Public\s+License[\s,]*(?:Version\s*|v\.?\s*)?2(?:\.0)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        public static partial Regex MPL { get; }

        [GeneratedRegex(@"\bUnlicense\b|\bfree\s+and\s+unencumbered\s+software\s+released\s+into\s+the\s+public\s+domain\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        public static partial Regex Unlicense { get; }

        [GeneratedRegex(@"\bCC0\b|\bCreative\s+Commons\s+Zero\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        public static partial Regex Cc0 { get; }

        /// <summary>
        /// The version part is optional and nothing closes the match, so "AGPLv3" gives v = "3",
        /// "AGPL-3.0" gives "3.0", and a bare "AGPL" matches with v unset.
        /// </summary>
        [GeneratedRegex(@"\bAGPL(?:[\s-]*v?(?<v>\d(?:\.\d)?))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        public static partial Regex Agpl { get; }
    }
}
