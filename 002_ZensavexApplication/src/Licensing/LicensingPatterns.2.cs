using System.Text.RegularExpressions;

namespace Zensavex.Application.Licensing;

public static partial class LicensingPatterns
{
    /// <summary>
    /// GNU Lesser GPL, written out in full.
    /// Matches "GNU Lesser General Public License" and "GNU Library General Public License",
    /// optionally followed by its version ("Version 2.1", "v3"). The version, when present,
    /// is captured in the named group "v".
    /// </summary>
    [GeneratedRegex(@"\bGNU\s+(?:Lesser|Library)\s+General\s+Public\s+License(?:[\s,]*(?:Version|v)\s*(?<v>\d(?:\.\d)?))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex GnuLesser();
}
