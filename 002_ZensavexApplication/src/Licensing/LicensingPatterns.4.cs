using System.Text.RegularExpressions;

namespace Zensavex.Application.Licensing;

public static partial class LicensingPatterns
{
    /// <summary>
    /// Base GPL, abbreviated.
    /// Matches "GPL", "GPL v2", "GPL-3.0", "GPLv2", etc. The version, when present,
    /// is captured in the named group "v". Because of the leading word boundary,
    /// "LGPL" is never matched here.
    /// </summary>
    [GeneratedRegex(@"\bGPL(?:[\s-]*v?(?<v>\d(?:\.\d)?))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Gpl();
}
