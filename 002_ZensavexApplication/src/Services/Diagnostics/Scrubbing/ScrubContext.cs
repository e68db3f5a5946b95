namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// The grader's corpus: every literal secret known at scrub time plus a vocabulary of words
/// that are structure, not name.
/// </summary>
public sealed class ScrubContext
{
    private readonly HashSet<string> _vocabulary;
    private readonly Lazy<LiteralMatcher> _matcher;
    private readonly Lazy<HashSet<string>> _issuePrefixes;
    private readonly LiteralSource _readFrom;

    private ScrubContext(
        IReadOnlyList<ScrubLiteral> literals,
        HashSet<string> vocabulary,
        string? home,
        LiteralSource readFrom)
    {
        Literals = literals;
        _vocabulary = vocabulary;
        HomeDirectory = home;
        _readFrom = readFrom;
        // Lazy so the matcher is built once per context and only when a check needs it; each With*
        // call yields a fresh context and so a fresh matcher.
        _matcher = new Lazy<LiteralMatcher>(() => new LiteralMatcher(this));
        _issuePrefixes = new Lazy<HashSet<string>>(() => IssuePrefixesOf(literals));
    }

    public IReadOnlyList<ScrubLiteral> Literals { get; }
    public IReadOnlyCollection<string> Vocabulary => _vocabulary;
    public string? HomeDirectory { get; }

    /// <summary>
    /// The strongest source any literal came from — the tier the bundle's completeness note
    /// reports (memo D-7: cache-only is why the 2026-07-01 bundle left 51 names). Commands and
    /// tools that never read the database are documented cache-first (docs/diagnostics.md), so
    /// the report must say THAT a pass was cache-only rather than imply it read the database.
    /// </summary>
    public LiteralSource Source
    {
        get
        {
            if (Literals.Count > 0)
                return (LiteralSource)Math.Max((int)_readFrom, (int)Literals.Max(l => l.Source));
            return _readFrom;
        }
    }

    /// <summary>The source's name as the bundle reports it — "cache", "db", or "env".</summary>
    public string SourceName => Source switch
    {
        LiteralSource.Cache => "cache",
        LiteralSource.Db => "db",
        _ => "env",
    };

    internal LiteralMatcher Matcher => _matcher.Value;

    /// <summary>
    /// Issue prefixes this corpus has seen, so a LONGER variant of a name the corpus knows
    /// is maskable.
    /// </summary>
    internal IReadOnlySet<string> IssuePrefixes => _issuePrefixes.Value;

    /// <summary>
    /// The one constructor production code may use: the corpus built from the running
    /// environment.
    /// </summary>
    public static ScrubContext FromEnvironment(string? dataRoot = null) =>
        FromEnvironment(ScrubEnvironment.Current(dataRoot));

    /// <summary>
    /// The corpus built from OBSERVED ATTRIBUTES — memo G-3/G-4: the environment's own harvest
    /// lives in <see cref="EnvironmentHarvest"/>, operating on an explicit seam the proof's
    /// fixtures construct, instead of reading the surrounding process.
    /// </summary>
    public static ScrubContext FromEnvironment(ScrubEnvironment environment)
    {
        var literals = new List<ScrubLiteral>();
        // Harvest failure leaves whatever literals were collected before the throw; the context is
        // still built with the home directory.
        try { EnvironmentHarvest.Collect(environment, literals); }
        catch { /* harvest failure is not a scrub failure */ }

        // The home directory is set before the merge because the merged literals carry no home;
        // VariantsOf later reads it from the context.
        return Empty.WithHome(environment.HomeDirectory).With(literals);
    }

    /// <summary>
    /// Merge additional literals in. Keyed on the placeholder-normalised string (G-15): the SAME
    /// name in two cases is ONE entry, and the stricter origin wins (lower kind, stronger
    /// source).
    /// </summary>
    public ScrubContext With(IEnumerable<ScrubLiteral> literals) =>
        new(Merge(Literals, literals), _vocabulary, HomeDirectory, _readFrom);

    public ScrubContext ReadFrom(LiteralSource source) =>
        new(Literals, _vocabulary, HomeDirectory, (LiteralSource)Math.Max((int)_readFrom, (int)source));

    public ScrubContext WithVocabulary(IEnumerable<string> words)
    {
        var grown = new HashSet<string>(_vocabulary, StringComparer.OrdinalIgnoreCase);
        foreach (var word in words)
        {
            // Blank words are dropped and the rest trimmed, so the case-insensitive set never
            // holds an entry that Trim in IsVocabulary could not match.
            if (!string.IsNullOrWhiteSpace(word)) grown.Add(word.Trim());
        }
        return new ScrubContext(Literals, grown, HomeDirectory, _readFrom);
    }

    private ScrubContext WithHome(string? home) =>
        new(Literals, _vocabulary, home, _readFrom);

    /// <summary>
    /// Is this token one the corpus treats as structure — a known word, or one added to this
    /// context's vocabulary?
    /// </summary>
    public bool IsVocabulary(string value)
    {
        var v = value.Trim();
        return v.Length > 0 && (ScrubVocabulary.IsKnownWord(v) || _vocabulary.Contains(v));
    }

    /// <summary>
    /// A literal that may grade but never mask (AM1): a stop-listed or vocabulary word, a
    /// digits-and-punctuation string, anything too short to mask safely. ID-number names are
    /// kept separately for the residue proof.
    /// </summary>
    public bool IsStructuralOnly(ScrubLiteral literal)
    {
        var value = literal.Value.Trim();
        // ID checks run before the length and all-digits tests, which would otherwise mark a
        // five-plus digit login or issue number as structure.
        if (IsIdNumber(literal)) return false; // keep for the residue pass — a stranger's ID sweeps too

        if (value.Length < 3) return true;
        // Strings of only digits, '-', '.' and '_' (e.g. "1.2.3") are structure; an ID number has
        // already returned false above.
        if (value.All(c => char.IsDigit(c) || c is '-' or '.' or '_')) return true;
        return ScrubVocabulary.StopList.Contains(value) || IsVocabulary(value);
    }

    /// <summary>
    /// Every masking SPELLING of a literal (<see cref="LiteralVariants"/>): all case folds, the
    /// forms git and remote URLs encode ("Work Collab" lands in `Work_20Collab` trailers,
    /// URL-encoded remotes), and the containing share-URL path.
    /// </summary>
    public IReadOnlyList<string> VariantsOf(ScrubLiteral literal) =>
        LiteralVariants.Of(literal, HomeDirectory);

    private static HashSet<string> IssuePrefixesOf(IEnumerable<ScrubLiteral> literals)
    {
        var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var literal in literals)
        {
            if (literal.Kind != LiteralKind.Issue) continue;
            var dash = literal.Value.LastIndexOf('-');
            // The dash must sit at index 2 to 10, so the prefix is 2–10 characters: "AB-12" yields
            // "AB", while "A-12" and a prefix of 11 are skipped.
            if (dash is < 2 or > 10) continue;
            // The tail must be non-empty digits; "AB-" and "AB-12x" give no prefix.
            if (!literal.Value[(dash + 1)..].All(char.IsAsciiDigit) || dash == literal.Value.Length - 1)
                continue;

            var prefix = literal.Value[..dash];
            // The prefix must start with an ASCII letter and hold only letters, digits or '_';
            // "2A-5" is rejected.
            if (char.IsAsciiLetter(prefix[0]) && prefix.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                prefixes.Add(prefix);
        }

        return prefixes;
    }

    /// <summary>
    /// Issue numbers and account ids are plain DIGIT strings — never word-masked (`54` sits
    /// inside `T54hkqR3UJ`; memos C, G) and, being structure, never a scrub failure at the
    /// egress gate — but they DO grade in residue validation (memo K). Length gates keep
    /// version numbers and small counters out.
    /// </summary>
    internal const int MinIdDigits = 5;

    internal static bool IsIdNumber(ScrubLiteral literal)
    {
        var value = literal.Value.Trim();
        // Only login, owner and issue kinds qualify; "12345" counts, "1234" and "12a45" do not.
        return literal.Kind is LiteralKind.Login or LiteralKind.Owner or LiteralKind.Issue
               && value.Length >= MinIdDigits && value.All(char.IsAsciiDigit);
    }

    private static List<ScrubLiteral> Merge(
        IEnumerable<ScrubLiteral> existing,
        IEnumerable<ScrubLiteral> added)
    {
        // G-15: key on the PLACEHOLDER-NORMALISED TOKEN — the exact string the literal
        // placeholder map stores. Keying by target kind alone (the pre-fcac541 scheme)
        // manufactured nine ‹literal-N› for one «git» (memo A-2). The stricter origin wins on
        // a surviving merge — lower kind (owner decision 2026-07-20: a `collab` owner beats a
        // `collab` label), stronger source.
        var byToken = new Dictionary<string, ScrubLiteral>(StringComparer.Ordinal);
        foreach (var literal in existing.Concat(added))
        {
            if (literal is null || string.IsNullOrWhiteSpace(literal.Value)) continue;
            var value = literal.Value.Trim();
            // Generic refs are dropped before merging so they can never become literals.
            if (ScrubVocabulary.GenericRefs.Contains(value)) continue;
            // KnownHosts is the production k-sweep's egress contract: a vendor host out of the
            // corpus is never a literal, on either path that interns one (memo E-2).
            if (literal.Kind == LiteralKind.Host && KnownHosts.IsPublic(value)) continue;
            var token = PlaceholderMap.Normalize(value);
            // A value that normalises to nothing has no key and is dropped.
            if (token.Length == 0) continue;
            var normalized = literal with { Value = value };

            if (byToken.TryGetValue(token, out var current))
            {
                // The surviving entry keeps its first-seen value (G-23); only kind and source merge.
                var kind = (LiteralKind)Math.Min((int)current.Kind, (int)normalized.Kind);
                var source = (LiteralSource)Math.Max((int)current.Source, (int)normalized.Source);
                byToken[token] = current with { Kind = kind, Source = source };
            }
            else
            {
                // The first spelling seen is the one kept.
                byToken.Add(token, normalized);
            }
        }

        return byToken.Values.ToList();
    }

    /// <summary>A context with nothing in it: scrubbing returns text unchanged.</summary>
    public static ScrubContext Empty { get; } = new(
        Array.Empty<ScrubLiteral>(),
        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        null, LiteralSource.Env);
}
