using System.Text.RegularExpressions;

namespace Zensavex.Application.Integrations.Foundations;

/// <summary>
/// Source-generated regex detectors for remote-workspace references in operator-typed text
/// (<see cref="RemoteWorkspaceRefNormalizer"/>). One generator per reference form; the embedded
/// <c>\u2039</c>/<c>\u203A</c> escapes keep the canonical-sentinel codepoints literal in pattern.
/// </summary>
internal static partial class RemoteWorkspaceRefRegexes
{
    /// <summary>URL-form reference (<c>scheme://rest</c>); the rest may carry canonical sentinels.</summary>
    [GeneratedRegex(@"(?i)\b(?<scheme>[a-z][a-z0-9+.\-]{1,15})://(?<rest>(?:[^\s""'<>()\[\]{}\u2039\u203A,;|`]|\u2039[a-z]+(?:-\d+)?\u203A)*)", RegexOptions.CultureInvariant, 1000)]
    public static partial Regex SchemeUrlRegex();

    /// <summary>rsync-style shorthand. User optional because workspace rows often rely on a default SSH user.</summary>
    [GeneratedRegex(@"(?<![\w.\-@/\u2039\u203A])(?:(?<user>[\w.\-]+|\u2039[a-z]+(?:-\d+)?\u203A)@)?(?<host>\u2039(?:host|remote|machine)(?:-\d+)?\u203A|[A-Za-z0-9][A-Za-z0-9\-]*(?:\.[A-Za-z0-9\-]+)*):(?!//|\d+\b)(?<path>(?:[\w.~\-]|\u2039[a-z]+(?:-\d+)?\u203A)+(?:/(?:[\w.~\-]|\u2039[a-z]+(?:-\d+)?\u203A)+)*)", RegexOptions.CultureInvariant, 1000)]
    public static partial Regex ShorthandRegex();
}
