using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Derives every textual form that a path, remote, host or branch can take in
/// the wild: ~collapsed and expanded, escaped and decoded, dash- and
/// pipe-delimited. The same facts behind the placeholder key rules, applied to
/// bundle text.
/// </summary>
internal static partial class LiteralVariants
{
    /// <summary>
    /// The shortest worktree directory leaf offered as a branch-derived form.
    /// Below it one character endings and path segments turn into substring
    /// matches against ordinary sentences.
    /// </summary>
    private const int MinBranchTailLength = 6;

    private static readonly IdnMapping Idn = new();

    public static IReadOnlyList<string> Of(ScrubLiteral literal, string? home)
    {
        // Surrounding whitespace is never part of the value, so no derived form carries it.
        var value = literal.Value.Trim();

        // A bare "/" or "\" is kept as it is; trimming would leave nothing. Otherwise
        // "C:\Users\a\" becomes "C:\Users\a", so every derived form lacks the trailing separator.
        if (IsPathKind(literal.Kind) && value.Length > 1)
        {
            value = value.TrimEnd('/', '\\');
        }

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The raw value comes first, then its NFC and NFD forms only where they differ, so a Mac's
        // decomposed "é" and the composed one are both searched for.
        var sources = new List<string> { value };

        AddDistinct(sources, value.Normalize(NormalizationForm.FormC));
        AddDistinct(sources, value.Normalize(NormalizationForm.FormD));

        foreach (var source in sources)
        {
            set.Add(source);

            switch (literal.Kind)
            {
                // Every path kind (Path, Home, Data, Temp, Repo, Worktree) shares one set of
                // forms.
                case var kind when IsPathKind(kind):
                    AddPathForms(set, source, home);
                    break;
                case LiteralKind.Remote:
                    AddRemoteForms(set, source);
                    break;
                case LiteralKind.Host:
                    AddHostForms(set, source);
                    break;
                case LiteralKind.Email:
                    set.Add(Uri.EscapeDataString(source));
                    break;
                case LiteralKind.User:
                case LiteralKind.Machine:
                case LiteralKind.Login:
                case LiteralKind.Person:
                    set.Add(PipeForm(source));
                    set.Add(DashForm(source));
                    break;
                case LiteralKind.Branch:
                {
                    // The leaf after the last slash recurs on its own in
                    // worktree directories and log lines.
                    var tail = BranchTail(source);
                    if (tail is not null)
                    {
                        set.Add(tail);
                    }

                    break;
                }
            }
        }

        // The percent-encoded form of each source, with either separator.
        foreach (var source in sources)
        {
            // The second call covers a Windows path written with forward slashes before it was
            // escaped.
            AddEscaped(set, source);
            AddEscaped(set, source.Replace('\\', '/'));
        }

        // JSON escaping is what actually lands in a bundle's NDJSON lines, so
        // every form gathered so far is also added in its JSON-escaped shape.
        foreach (var form in set.ToList())
        {
            AddJsonForms(set, form);
        }

        // Forms under two characters once trimmed would match almost any text, so they are dropped
        // last, after every derivation. This also means an empty or blank value yields an empty
        // list.
        set.RemoveWhere(v => v.Trim().Length < 2);
        return set.ToList();
    }

    /// <summary>True for kinds whose target is a filesystem path, however rendered.</summary>
    public static bool IsPathKind(LiteralKind kind) => kind switch
    {
        LiteralKind.Path or LiteralKind.Home or LiteralKind.Data or LiteralKind.Temp
            or LiteralKind.Repo or LiteralKind.Worktree => true,
        _ => false,
    };

    /// <summary>
    /// The worktree-directory form of a branch name, or null when the branch
    /// has no sub-tail worth having: a single segment, an empty leaf, or a leaf
    /// too short to match its own text — <c>main</c> in a sentence is not
    /// evidence of anything.
    /// </summary>
    public static string? BranchTail(string branch)
    {
        // Example: "feature/fix-login" gives slash 7 and the tail "fix-login"; "main" has no slash
        // and "feature/" ends in one, so both return null.
        var slash = branch.LastIndexOf('/');
        if (slash < 0 || slash == branch.Length - 1)
        {
            return null;
        }

        // The span check skips the first and last characters, so a dash at either edge does not
        // count: "-abcde" has no inner separator.
        var tail = branch[(slash + 1)..];

        // The leaf has to carry an inner dash or underscore of its own.
        // Without one the form is a single word, and a single word matches
        // ordinary text.
        return tail.Length < MinBranchTailLength || tail.AsSpan(1, tail.Length - 2).IndexOfAny(['-', '_']) < 0
            ? null
            : tail;
    }

    /// <summary>
    /// The value with every character other than an ASCII letter or digit
    /// turned into a dash.
    /// </summary>
    public static string DashForm(string value) => NonAlphanumeric().Replace(value, "-");

    /// <summary>
    /// The value lower-cased, with every character other than a letter, digit,
    /// underscore or dash turned into an underscore.
    /// </summary>
    public static string PipeForm(string value) => NonPipeChar().Replace(value.ToLowerInvariant(), "_");

    private static void AddPathForms(HashSet<string> set, string path, string? home)
    {
        // Both separator spellings are derived from the input whichever one it used.
        var forward = path.Replace('\\', '/');
        var backward = path.Replace('/', '\\');

        set.Add(forward);
        set.Add(backward);

        // The private-var pair is the macOS /var and /tmp symlinks, which a
        // deployment sees whichever spelling the environment happened to carry.
        if (forward.StartsWith("/private/var/", StringComparison.Ordinal))
        {
            // Drop "/private" so "/private/var/x" also matches "/var/x"; the else branch adds the
            // reverse.
            set.Add(forward["/private".Length..]);
        }
        else if (forward.StartsWith("/var/", StringComparison.Ordinal))
        {
            set.Add("/private" + forward);
        }

        if (forward.StartsWith("/private/tmp/", StringComparison.Ordinal)
            || forward == "/private/tmp")
        {
            // A bare "/private/tmp" is matched too, because the trailing separator was trimmed in
            // Of; the /var branch has no such equality case.
            set.Add(forward["/private".Length..]);
        }
        else if (forward.StartsWith("/tmp/", StringComparison.Ordinal))
        {
            set.Add("/private" + forward);
        }

        // A home of "/" or shorter is ignored; otherwise every absolute path would gain a "~"
        // form.
        if (home is not null && home.Length > 1)
        {
            var normalizedHome = home.Replace('\\', '/').TrimEnd('/');
            // The length test and the appended "/" stop "/Users/al" from matching "/Users/alice/x"
            // and stop home itself from becoming a bare "~".
            if (forward.Length > normalizedHome.Length
                && forward.StartsWith(normalizedHome + "/", StringComparison.OrdinalIgnoreCase))
            {
                set.Add("~" + forward[normalizedHome.Length..]);
            }
        }

        // A Windows drive path spelled the POSIX way, as Git Bash and WSL
        // render it.
        if (forward.Length >= 3
            && char.IsAsciiLetter(forward[0])
            && forward[1] == ':'
            && forward[2] == '/')
        {
            var rest = forward[2..];
            // Example: "C:/Users/a" gives "/c/Users/a" and "/mnt/c/Users/a".
            set.Add("/" + char.ToLowerInvariant(forward[0]) + rest);
            set.Add("/mnt/" + char.ToLowerInvariant(forward[0]) + rest);
        }

        var segmentwise = string.Join('/', forward.Split('/').Select(Uri.EscapeDataString));
        set.Add(segmentwise);
        set.Add(forward.StartsWith('/') ? "file://" + segmentwise : "file:///" + segmentwise);
        // The DashForm of a path makes "/Users/a.b" into "-Users-a-b", the shape some tools use
        // for directory names.
        set.Add(DashForm(forward));
    }

    private static void AddRemoteForms(HashSet<string> set, string url)
    {
        var sanitized = Domain.ValueObjects.GitUrlSecurity.Sanitize(url);

        foreach (var source in new[] { url, sanitized })
        {
            // A null or empty source adds nothing, and neither does one starting with '['.
            if (string.IsNullOrEmpty(source) || source.StartsWith('['))
            {
                continue;
            }

            var trimmed = source.TrimEnd('/');
            set.Add(trimmed);
            set.Add(trimmed + "/");

            if (trimmed.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the four characters ".git", with or without a trailing slash, and covers
                // the suffixed and bare spellings in both directions.
                var noSuffix = trimmed[..^4];
                set.Add(noSuffix);
                set.Add(noSuffix + "/");
            }
            else
            {
                set.Add(trimmed + ".git");
            }
        }

        // The rebuilt protocol variants need both a host and at least one path segment; otherwise
        // only the literal forms above are kept.
        if (!ScrubLiterals.TrySplitRemote(url, out var host, out var segments) || host.Length == 0 || segments.Count == 0)
        {
            return;
        }

        var fullPath = string.Join('/', segments);
        var bare = fullPath.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? fullPath[..^4]
            : fullPath;

        // Every common clone spelling of the same repository (https, scp-style, ssh and bare
        // host/path), each with and without ".git".
        set.Add("https://" + host + "/" + bare);
        set.Add($"https://{host}/{bare}.git");
        set.Add("git@" + host + ":" + bare);
        set.Add($"git@{host}:{bare}.git");
        set.Add("ssh://git@" + host + "/" + bare);
        set.Add($"ssh://git@{host}/{bare}.git");
        set.Add(host + "/" + bare);
        set.Add(host + "/" + bare + ".git");

        // A space and "%20" are each mapped to the other, so an https URL matches however the path
        // was encoded.
        if (bare.Contains(' '))
        {
            set.Add("https://" + host + "/" + bare.Replace(" ", "%20", StringComparison.Ordinal));
        }
        else if (bare.Contains("%20", StringComparison.Ordinal))
        {
            set.Add("https://" + host + "/" + bare.Replace("%20", " ", StringComparison.Ordinal));
        }
    }

    private static void AddHostForms(HashSet<string> set, string host)
    {
        // Lower-cased, with the DNS root dot dropped: "Host.Example." gives "host.example".
        var lower = host.ToLowerInvariant().TrimEnd('.');
        set.Add(lower);

        try
        {
            // Adds the punycode and Unicode spellings of an IDN host. GetAscii and GetUnicode
            // throw ArgumentException on labels they reject, and in that case the form is simply
            // skipped.
            set.Add(Idn.GetAscii(lower));
        }
        catch (ArgumentException)
        {
        }

        try
        {
            set.Add(Idn.GetUnicode(lower));
        }
        catch (ArgumentException)
        {
        }
    }

    private static void AddJsonForms(HashSet<string> set, string value)
    {
        // A Windows path inside a JSON string is written with doubled
        // backslashes, so the rendering that lands in an NDJSON line is the
        // value with every backslash doubled.
        if (value.Contains('\\'))
        {
            set.Add(value.Replace("\\", "\\\\", StringComparison.Ordinal));
        }

        // Non-ASCII characters are written as \uXXXX escapes in JSON, so the
        // encoded form is added as well.
        if (value.Any(c => c > 0x7F))
        {
            var jsonForm = JsonEncodedText.Encode(value, System.Text.Encodings.Web.JavaScriptEncoder.Default).ToString();
            set.Add(jsonForm);
        }
    }

    private static void AddEscaped(HashSet<string> set, string value)
    {
        try
        {
            // EscapeDataString can throw UriFormatException (for example on a lone surrogate);
            // that form is then skipped and the rest are kept.
            set.Add(Uri.EscapeDataString(value));
        }
        catch (UriFormatException)
        {
        }
    }

    private static void AddDistinct(List<string> list, string value)
    {
        // Ordinal, so "é" in NFC and in NFD stay as separate sources even though they look the
        // same.
        if (!list.Contains(value, StringComparer.Ordinal))
        {
            list.Add(value);
        }
    }

    /// <summary>
    /// The one-second timeout bounds a pathological input instead of hanging the scrub.
    /// </summary>
    [GeneratedRegex("[^A-Za-z0-9]", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex NonAlphanumeric();

    /// <summary>
    /// Runs after lower-casing, so upper-case letters never reach this class and are never
    /// replaced.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9_-]", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex NonPipeChar();
}
