using System.Buffers;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Literal matching for a scrub context: a SearchValues set finds candidate
/// positions, each candidate is verified against its first-character bucket
/// (longest first), and segment-boundary checks sit inline. Replacement strings
/// pass through the MatchEvaluator verbatim rather than being parsed as $1
/// templates.
/// </summary>
internal sealed class LiteralMatcher
{
    /// <summary>A variant together with the literal it stands for.</summary>
    private readonly record struct Entry(string Variant, ScrubLiteral Literal);

    private readonly SearchValues<string>? _anywhere;
    private readonly Dictionary<char, Entry[]> _anywhereBuckets;
    private readonly Regex? _structural;
    private readonly Dictionary<string, ScrubLiteral> _structuralLookup;
    private readonly Dictionary<string, ScrubLiteral> _whole;
    private readonly SearchValues<string>? _canary;
    private readonly Dictionary<char, Entry[]> _canaryBuckets;

    public LiteralMatcher(ScrubContext context)
    {
        // Keys compare case-insensitively, so "Alice" and "ALICE" from two literals collapse to
        // one variant and TryAdd keeps the earlier literal in the kind-then-length order.
        var anywhere = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var structural = new Dictionary<string, ScrubLiteral>(StringComparer.OrdinalIgnoreCase);
        var canary = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        // Literal kind first, value length (longest first) second; per variant the
        // earliest entry wins.
        foreach (var literal in context.Literals
                     .OrderBy(l => l.Kind)
                     .ThenByDescending(l => l.Value.Length))
        {
            // Structural-only literals go only into the prefix regex and the whole-value lookup;
            // they are never matched anywhere in free text.
            var structuralOnly = context.IsStructuralOnly(literal);
            foreach (var variant in context.VariantsOf(literal))
            {
                if (structuralOnly)
                {
                    structural.TryAdd(variant, literal);
                    continue;
                }

                // Variants shorter than 3 characters are never whole-value or
                // anywhere candidates.
                if (variant.Length < 3)
                {
                    continue;
                }

                anywhere.TryAdd(variant, new Entry(variant, literal));

                // The canary set is the same pairs minus the kinds that are not
                // eligible as a leak proof.
                if (IsCanaryEligible(literal))
                {
                    canary.TryAdd(variant, new Entry(variant, literal));
                }
            }
        }

        // Whole-value lookup uses the anywhere set, so variants under 3 characters are found only
        // through the structural lookup in MatchWhole.
        _whole = anywhere.ToDictionary(p => p.Key, p => p.Value.Literal, StringComparer.OrdinalIgnoreCase);
        (_anywhere, _anywhereBuckets) = Build(anywhere.Values);
        (_canary, _canaryBuckets) = Build(canary.Values);
        _structuralLookup = structural;
        // With no structural variants the regex is skipped entirely, since an empty alternation
        // would match at every prefix position.
        _structural = structural.Count == 0
            ? null
            : BuildStructural(structural.Keys);
    }

    /// <summary>The whole-value lookup scan nodes use — no text scanning at all.</summary>
    public ScrubLiteral? MatchWhole(string value)
        => _whole.TryGetValue(value.Trim(), out var literal)
           || _structuralLookup.TryGetValue(value.Trim(), out literal)
            ? literal
            : null;

    /// <summary>Stage one: anywhere variants, then structural-prefix variants.</summary>
    public string Replace(
        string text,
        PlaceholderMap map,
        IReadOnlyList<(int Start, int End)> protectedSpans,
        ref int replaced)
    {
        var result = ReplaceAnywhere(text, map, protectedSpans, ref replaced);
        if (_structural != null)
        {
            var structuralCount = 0;
            result = _structural.Replace(result, match =>
            {
                // The regex matches case-insensitively, and the lookup dictionary does too, so a
                // miss here means the match is not one of its keys; the text is then left
                // unchanged.
                if (!_structuralLookup.TryGetValue(match.Value, out var literal))
                {
                    return match.Value;
                }

                structuralCount++;
                return map.For(literal.Kind, literal.Value);
            });
            // Counted in a local because a ref parameter cannot be captured by the lambda.
            replaced += structuralCount;
        }

        return result;
    }

    /// <summary>
    /// Stage two: the kind of the first canary-eligible variant still present,
    /// matched case-insensitively and outside every protected span. Short variants,
    /// machine names and digit runs also need word boundaries.
    /// </summary>
    public LiteralKind? FindCanary(string text, IReadOnlyList<(int Start, int End)>? protectedSpans = null)
    {
        if (_canary == null || text.Length == 0)
        {
            return null;
        }

        var index = 0;
        while (index < text.Length)
        {
            var candidate = text.AsSpan(index).IndexOfAny(_canary);
            if (candidate < 0)
            {
                break;
            }

            var i = index + candidate;
            // Buckets are keyed by the upper-invariant first character, so the probe position must
            // be upper-cased the same way.
            if (_canaryBuckets.TryGetValue(char.ToUpperInvariant(text[i]), out var entries))
            {
                foreach (var (variant, literal) in entries)
                {
                    var end = i + variant.Length;
                    // Entries run longest first, so the first variant that passes decides the kind
                    // returned.
                    if (end > text.Length
                        || !text.AsSpan(i, variant.Length).Equals(variant.AsSpan(), StringComparison.OrdinalIgnoreCase)
                        // Variants of eight or more characters count anywhere;
                        // shorter ones, machine names and digit runs keep the
                        // boundary rule.
                        || ((variant.Length < 8 || literal.Kind == LiteralKind.Machine || IsDigits(variant))
                            && !HasBoundaries(text, i, variant.Length))
                        || protectedSpans != null && IsInsideProtected(protectedSpans, i, end))
                    {
                        continue;
                    }

                    return literal.Kind;
                }
            }

            // Advance by one, not by the variant length, so an overlapping later variant is still
            // checked.
            index = i + 1;
        }

        return null;
    }

    /// <summary>
    /// Anywhere variants: a SearchValues probe finds candidate positions, each
    /// candidate checks its first-character bucket (longest within), and only
    /// surviving matches allocate. Scanning resumes after the consumed variant, so
    /// matches are non-overlapping leftmost-longest.
    /// </summary>
    private string ReplaceAnywhere(
        string text,
        PlaceholderMap map,
        IReadOnlyList<(int Start, int End)> protectedSpans,
        ref int replaced)
    {
        if (_anywhere == null || text.Length == 0)
        {
            return text;
        }

        StringBuilder? builder = null;
        var index = 0;
        var copyStart = 0;
        while (index < text.Length)
        {
            var candidate = text.AsSpan(index).IndexOfAny(_anywhere);
            if (candidate < 0)
            {
                break;
            }

            var i = index + candidate;
            // A candidate with no valid variant moves on by one character; it may still start a
            // shorter variant's match one step later.
            if (LongestAt(text, i, protectedSpans) is not { } entry)
            {
                index = i + 1;
                continue;
            }

            // The builder is created only on the first replacement, so text with no match comes
            // back as the same instance.
            builder ??= new StringBuilder(text.Length);
            builder.Append(text, copyStart, i - copyStart)
                .Append(map.For(entry.Literal.Kind, entry.Literal.Value));
            replaced++;
            // Resuming after the consumed variant keeps replacements non-overlapping; for "abcdef"
            // with variant "abc" at 0, scanning resumes at 3.
            index = copyStart = i + entry.Variant.Length;
        }

        if (builder == null)
        {
            return text;
        }

        builder.Append(text, copyStart, text.Length - copyStart);
        return builder.ToString();
    }

    private Entry? LongestAt(
        string text,
        int i,
        IReadOnlyList<(int Start, int End)> protectedSpans)
    {
        if (!_anywhereBuckets.TryGetValue(char.ToUpperInvariant(text[i]), out var entries))
        {
            return null;
        }

        foreach (var entry in entries)
        {
            var end = i + entry.Variant.Length;
            // Unlike the canary search, replacement always needs word boundaries, whatever the
            // variant length.
            if (end <= text.Length
                && text.AsSpan(i, entry.Variant.Length).Equals(entry.Variant.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && HasBoundaries(text, i, entry.Variant.Length)
                && !CutsProtected(protectedSpans, i, end))
            {
                return entry;
            }
        }

        return null;
    }

    private static bool HasBoundaries(string text, int start, int length)
    {
        var end = start + length;

        // A letter or digit may attach on the left only directly after an escape
        // encoding (%, \u, \x hex digits) — any other attached letter or digit means
        // the match sits inside a larger identifier.
        if (char.IsLetterOrDigit(text[start])
            && start > 0
            && char.IsLetterOrDigit(text[start - 1])
            && !EndsEscape(text, start))
        {
            return false;
        }

        if (char.IsLetterOrDigit(text[end - 1])
            && end < text.Length
            && char.IsLetterOrDigit(text[end]))
        {
            return false;
        }

        // A name followed by ~digits is a Windows short path name, not the literal.
        if (end + 1 < text.Length && text[end] == '~' && char.IsAsciiDigit(text[end + 1]))
        {
            return false;
        }

        return true;
    }

    private static bool EndsEscape(string text, int i)
    {
        // For example "%41Bob": the "%41" escape ends just before "Bob", so the attached digit is
        // allowed.
        if (i >= 3 && text[i - 3] == '%' && IsHex(text, i - 2, 2))
        {
            return true;
        }

        if (i >= 6 && text[i - 6] == '\\' && text[i - 5] == 'u' && IsHex(text, i - 4, 4))
        {
            return true;
        }

        return i >= 4 && text[i - 4] == '\\' && text[i - 3] == 'x' && IsHex(text, i - 2, 2);
    }

    private static bool IsHex(string text, int start, int length)
    {
        for (var index = start; index < start + length; index++)
        {
            if (!char.IsAsciiHexDigit(text[index]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsDigits(string value)
        => value.Length > 0 && value.All(char.IsAsciiDigit);

    private static bool CutsProtected(
        IReadOnlyList<(int Start, int End)> spans,
        int start,
        int end)
    {
        foreach (var (spanStart, spanEnd) in spans)
        {
            // True when a span overlaps the match without covering it; a span exactly covering the
            // match, or one the match fully contains, does not cut it.
            if (start < spanEnd && spanStart < end && (start > spanStart || spanEnd > end))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsInsideProtected(
        IReadOnlyList<(int Start, int End)> spans,
        int start,
        int end)
    {
        foreach (var (spanStart, spanEnd) in spans)
        {
            // Span ends are exclusive, so a match equal to a span counts as inside.
            if (spanStart <= start && end <= spanEnd)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The kinds that count as a canary: people, branches, and titles never do,
    /// machine names only from four characters, ID numbers only from seven
    /// characters, every other kind always.
    /// </summary>
    private static bool IsCanaryEligible(ScrubLiteral literal)
        => literal.Kind switch
        {
            LiteralKind.Person or LiteralKind.Branch or LiteralKind.Title => false,
            LiteralKind.Machine => literal.Value.Trim().Length >= 4,
            _ when ScrubContext.IsIdNumber(literal) => literal.Value.Trim().Length >= 7,
            _ => true
        };

    private static (SearchValues<string>? Values, Dictionary<char, Entry[]> Buckets) Build(
        IEnumerable<Entry> entries)
    {
        var list = entries.ToList();
        var buckets = list.GroupBy(e => char.ToUpperInvariant(e.Variant[0]))
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(e => e.Variant.Length).ToArray());
        // SearchValues is not created for an empty set; callers treat a null probe as "nothing to
        // find".
        return list.Count == 0
            ? (null, buckets)
            : (SearchValues.Create(
                list.Select(e => e.Variant).ToArray(),
                StringComparison.OrdinalIgnoreCase), buckets);
    }

    private static Regex BuildStructural(IEnumerable<string> variants)
    {
        // Longest first so that, at one position, a longer variant is tried before a shorter
        // prefix of it.
        var variantPattern = string.Join("|", variants
            .OrderByDescending(v => v.Length)
            .Select(Regex.Escape));

        // A user-profile root, home root, product prefix, or URL authority followed
        // by the variant, which must not be followed by a letter or digit.
        return new Regex(
            @"(?<=(?:/[Uu]sers/|\\{1,2}[Uu]sers\\{1,2}|/home/|-Users-|-home-|\bbirch-|://[^/\s‹›@]{1,253}/))(?:"
            + variantPattern
            + @")(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
    }
}
