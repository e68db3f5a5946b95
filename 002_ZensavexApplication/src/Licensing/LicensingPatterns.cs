using System.Text.RegularExpressions;

namespace Zensavex.Application.Licensing;

public static partial class LicensingPatterns
{
    /// <summary>
    /// GNU Affero GPL, written out in full.
    /// Matches "GNU Affero General Public License", optionally followed by its version
    /// ("Version 1", "v2", "Version 3"). The version, when present, is captured in
    /// the named group "v" so the caller can decide whether it is a familiar one.
    /// </summary>
    [GeneratedRegex(@"\bGNU\s+Affero\s+General\s+Public\s+License(?:[\s,]*(?:Version|v)\s*(?<v>\d(?:\.\d)?))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Agpl();
}
