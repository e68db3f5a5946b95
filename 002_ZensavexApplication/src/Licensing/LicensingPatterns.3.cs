using System.Text.RegularExpressions;

namespace Zensavex.Application.Licensing;

public static partial class LicensingPatterns
{
    /// <summary>
    /// GNU Lesser GPL, abbreviated.
    /// Matches "LGPL", "LGPL v2", "LGPL-2.1", "LGPLv3", etc. The version, when present,
    /// is captured in the named group "v".
    /// </summary>
    [GeneratedRegex(@"\bLGPL(?:[\s-]*v?(?<v>\d(?:\.\d)?))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Lgpl();
}
