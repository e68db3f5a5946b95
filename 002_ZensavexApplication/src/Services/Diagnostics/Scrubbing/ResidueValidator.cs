using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// The bundle's egress proof, evaluated on the STORED text rather than on a map's membership: a
/// finished line either carries no token shape that should not be there, or the scrub left it
/// in. This closes the loop the substring matcher opens — a case or shape it does not enumerate
/// is a name to register, not an assumed privacy guarantee.
/// <para>
/// It works from REPORTED POSITIONS through <see cref="ReportScrubber.ProtectedSpans"/>, not
/// from <c>SanitizeStored</c>: a sanitiser round trip proves nothing for any span it did not
/// reach, and grading by surface shape alone condemned every think block because its body HAS
/// the shape of a prompt. A proof that cannot tell a hostname from paragraph prose is not an
/// egress proof.
/// </para>
/// </summary>
public sealed partial class ResidueValidator
{
    private readonly ScrubContext _context;

    public ResidueValidator(ScrubContext context) => _context = context;

    /// <summary>
    /// The residue class this line still carries, or <c>null</c> when the line is clean. A line
    /// whose only token shapes sit inside the reported prose spans is clean — the matcher's
    /// structural refusal left those bytes where it found them, by design.
    /// </summary>
    public string? Check(string line)
    {
        // An empty line has nothing to grade and skips the span lookup.
        if (line.Length == 0) return null;
        var allowed = ReportScrubber.ProtectedSpans(line);

        // Order is priority: the first matching class is the one reported, so a line carrying both
        // a canary and a home path reports "canary".
        if (_context.Matcher.FindCanary(line, allowed).HasValue) return "canary";
        if (HomePath().IsMatch(line) || WindowsHome().IsMatch(line) || DashHome().IsMatch(line)) return "home-path";
        // Only the canary test is given the reported prose spans; every later predicate grades the
        // whole line, so a token shape inside a protected span still reports for these classes.
        if (ReportScrubber.TokenShape().IsMatch(line)) return "secret";
        if (HasEmail(line)) return "email";
        if (HasForeignUrl(line) || QueryAfterHost().IsMatch(line)) return "url";
        if (HasForeignHost(line) || HasHostAfterPlaceholder(line)) return "host";
        if (ReportScrubber.ShortName83().IsMatch(line)) return "short-name";
        if (HasForeignSegment(line)) return "path-segment";
        return null;
    }

    /// <summary>
    /// An email residue is an ADDRESS — something with a domain after the local part. A bare
    /// <c>user@terminal</c> shell line names a local account, and counting those manufactured a
    /// residue out of a dozen clean captures. The acceptance measured: every captured email
    /// shape was the shell prompt.
    /// </summary>
    private static bool HasEmail(string line)
    {
        foreach (Match match in ReportScrubber.Email().Matches(line))
        {
            // A local part of "git" is treated as a remote's login rather than a person, so
            // `git@host` never counts; any other match is a residue at once.
            if (!match.Groups["local"].Value.Equals("git", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static bool HasForeignUrl(string line)
    {
        foreach (Match match in UrlHost().Matches(line))
        {
            var host = match.Groups["host"].Value;
            var at = host.LastIndexOf('@');
            // LastIndexOf keeps only the text after the final '@', so `a@b@host` grades "host";
            // the userinfo part is graded by the email check instead.
            if (at >= 0) host = host[(at + 1)..];                     // userinfo is not the host
            if (host.Length == 0 || host.StartsWith('‹')) continue;   // already placeholded
            if (KnownHosts.IsPublic(host)) continue;
            return true;
        }
        return false;
    }

    private bool HasForeignHost(string line)
    {
        // Invariant culture, by type: a TLD decides whether a dotted token IS a host, so the
        // membership test must not move with the operator's locale.
        foreach (Match match in HostLike().Matches(line))
        {
            var token = match.Value;
            var tld = match.Groups["tld"].Value;
            // The TLD set is the gate on whether a dotted token counts as a host at all, so
            // "readme.md" is skipped before any lookup while "build.corp" goes on.
            if (!HostTlds.Contains(tld)) continue;
            if (KnownHosts.IsPublic(token)) continue;                  // documented vendors, not tenants
            // Namespace-shaped tokens are dotted like hosts, so they must be exempted before the
            // vocabulary check or every logging line would grade "host".
            if (ScrubVocabulary.IsNamespaceToken(token)) continue;     // Microsoft.Extensions.Logging.Abstractions
            if (_context.IsVocabulary(token)) continue;                // the corpus's runtime/framework THING NAMES
            return true;
        }
        return false;
    }

    private bool HasHostAfterPlaceholder(string line)
    {
        // A placeholded host must ALSO be a host (memo I4-J): without this, every predicate's
        // shape test is a bypass — a bare bot product name like `‹host›/job/windows` satisfies
        // "host-like, foreign" alone. The token grammar's own branch is the definition of which
        // names are the app's own machinery; the corpus vocabulary sits behind namespace tokens.
        foreach (Match match in HostAfterPlaceholder().Matches(line))
        {
            var host = match.Groups["host"].Value;
            if (!HostTlds.Contains(match.Groups["tld"].Value)) continue;
            if (KnownHosts.IsPublic(host)) continue;
            // Prefixing "x." asks the tenant-suffix grammar for the suffix of a one-label-longer
            // name; when it returns the host unchanged, the host is itself a recognised suffix and
            // is exempt.
            if (KnownHosts.TenantSuffix("x." + host) == host) continue; // the production TOKEN grammar's own definition of a host
            if (_context.IsVocabulary(host)) continue;
            return true;
        }
        return false;
    }

    private bool HasForeignSegment(string line)
    {
        foreach (Match match in BackslashSegment().Matches(line))
        {
            // Trailing sentence punctuation is stripped so "‹seg›\name." grades "name"; a segment
            // of only punctuation becomes empty and is skipped.
            var seg = match.Groups["seg"].Value.TrimEnd('.', ',', ';', ':', ')', ']', '!', '?');
            if (seg.Length == 0) continue;
            if (ScrubVocabulary.IsPathSegment(seg) || ReportScrubber.IsPlaceholderOrId(seg)
                || ReportScrubber.IsMixedHex(seg, minRun: 7)) continue;
            // A segment after "‹seg›\" is a residue unless it is a known path word, a placeholder
            // or ID, or hex-like with a run of at least seven.
            return true; // a name after `‹seg›\` is a captured path's components
        }
        foreach (Match match in PlaceholderSegment().Matches(line))
        {
            // Same trimming and exemptions as the backslash pass; this pass also accepts %2F and
            // %5C, so URL-encoded separators reach the same test.
            var seg = match.Groups["seg"].Value.TrimEnd('.', ',', ';', ':', ')', ']', '!', '?');
            if (seg.Length == 0 || ScrubVocabulary.IsPathSegment(seg)
                || ReportScrubber.IsPlaceholderOrId(seg) || ReportScrubber.IsMixedHex(seg, 7)) continue;
            return true; // a name after `‹seg›/` is a captured path's tail
        }
        return false;
    }

    // Regexes are source-generated, culture-invariant, with a one-second match timeout.
    [GeneratedRegex(@"/(?:[Uu]sers|home)/(?!USER\b|Shared\b|‹)(?=[^\s/])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HomePath();

    // Only the forms end-user conversation text actually carries. "\\?\" extended paths and
    // UNC roots were dropped: neither appears in captured task output.
    [GeneratedRegex(@"(?i)[A-Z]:[\\/]+Users[\\/]+(?!‹|Public\b|Default\b|All Users\b)(?=[^\s\\/])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex WindowsHome();

    // Any scheme URL, not an http/s/git list: ssh:// and custom schemes carry the same host.
    [GeneratedRegex(@"(?i)\b[a-z][a-z0-9+.\-]{1,15}://(?<host>[^/\s:?#'""<>]*)", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex UrlHost();

    /// <summary>
    /// The lookbehind rejects a token glued to a word, dot, '@', slash, colon, dash or placeholder,
    /// so only a free-standing dotted name starts a match; labels follow the 1–63 character DNS
    /// shape.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<![\w.@/\\:‹\-])(?:[\p{L}\p{N}](?:[\p{L}\p{N}\-]{0,61}[\p{L}\p{N}])?\.)+(?<tld>[a-z]{2,24})(?![\w\-]|\.[\w])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HostLike();

    // `‹host›.foo.net` or `‹host›@bar.io` (memo I4-D / I4-J). Any placeholder head is an
    // exemption the residue can hide behind, so each such compound counts as its own host.
    [GeneratedRegex(@"(?i)‹[a-z]+(?:-\d+)?›[@.](?<host>(?:[\p{L}\p{N}](?:[\p{L}\p{N}\-]{0,61}[\p{L}\p{N}])?\.)+(?<tld>[a-z]{2,24}))(?![\w\-]|\.[\w])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HostAfterPlaceholder();

    /// <summary>
    /// A query string after a host, remote or owner placeholder still carries parameters the scrub
    /// did not reach, so it grades as "url".
    /// </summary>
    [GeneratedRegex(@"‹(?:host|remote|owner)(?:-\d+)?›[^\s]*[?&][\w.\-]+=", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex QueryAfterHost();

    // The placeholder guard: `-Users-‹host›` is a slug's own DELIMITER, not a machine
    // identifier (memo I4-D) — the same encoding the production matcher refuses.
    [GeneratedRegex(@"(?<![\w\-])-(?:Users|home)-(?!‹)[A-Za-z0-9]", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex DashHome();

    [GeneratedRegex(@"‹seg›\\(?<seg>[^\s/\\‹›'""]+)", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex BackslashSegment();

    /// <summary>
    /// The '%' is excluded from the segment so an encoded separator ends it rather than being taken
    /// into the name.
    /// </summary>
    [GeneratedRegex(@"‹(?:home|data|tmp|repo-\d+|wt-\d+)›(?:[/\\]|%2[Ff]|%5[Cc])(?<seg>[^\s/\\‹›'""%]+)", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex PlaceholderSegment();

    // The host grammar's TLD vocabulary. Ordinal: a TLD is ASCII by definition.
    private static readonly HashSet<string> HostTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "com", "net", "org", "io", "dev", "app", "ai", "co", "corp", "lan", "internal", "local",
        "cloud", "biz", "info", "me", "us", "uk", "de", "ru", "cn", "jp", "fr", "nl", "eu", "ca",
        "au", "in", "br", "ch", "se", "no", "fi", "pl", "it", "es", "xyz", "tech", "online",
        "site", "intranet", "localdomain",
    };
}
