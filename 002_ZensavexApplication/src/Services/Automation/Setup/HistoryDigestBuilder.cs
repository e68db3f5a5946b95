/*
 * Builds a size-bounded JSON digest of recurring work from prompt history in two streaming passes.
 * The first pass (Nominate) records session and timeline order for each prompt and keeps
 * approximate pattern counts in 64 capped shards. SelectPatterns then folds similar patterns onto
 * canonical ones. The second pass (Count) deduplicates prompts and tallies totals, projects,
 * systems, hosts, clusters, openers and step transitions; it buffers the steps of out-of-order
 * timelines until Finish replays them. Render selects, orders and numbers items, builds evidence
 * facts and hands the model to Fit, which drops sections until the text fits the character budget.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Turns prompt history into a compact, size-bounded digest of recurring work: patterns, systems, projects, decisions and sequences, each backed by dated examples.</summary>
public static partial class HistoryDigestBuilder
{
    /// <summary>
    /// Maximum length of a normalised pattern. Normalise cuts to it without an ellipsis. Render
    /// also uses it to cap project names, and it decides whether a cluster example is short enough
    /// to count as a complete request.
    /// </summary>
    public const int PatternChars = 120;

    /// <summary>
    /// Minimum Jaccard similarity between token 3-gram sets for SelectPatterns to fold a pattern
    /// into an earlier, more frequent one.
    /// </summary>
    public const double MergeSimilarity = 0.6;
    /// <summary>
    /// DiverseClusters requires a cluster to meet all three thresholds: at least 3 prompts, 2
    /// distinct real sessions and 2 distinct local days. MinClusterHits also sets when a shard
    /// promotes a pattern to its recurring table. MinClusterSessions doubles as the minimum count
    /// for decisions and sequences.
    /// </summary>
    public const int MinClusterHits = 3;
    public const int MinClusterSessions = 2;
    public const int MinClusterDays = 2;
    /// <summary>
    /// A typical time needs prompts on at least 4 local days. At least 60% of the prompts must fall
    /// in one window whose minutes of day differ by at most 90, and that window must hold 4
    /// distinct days. The same 90 minutes bound how far apart two steps may be to be paired.
    /// </summary>
    public const int TimePatternMinDays = 4;
    public const double TimePatternShare = 0.6;
    public const int TimePatternMinutes = 90;
    /// <summary>
    /// Normalise looks only at this many leading characters, which bounds regex work on long pasted
    /// prompts.
    /// </summary>
    private const int MaxNormalisedInput = 600;
    private const int MaxCommandsPerProject = 8;
    private const int MaxPrefixesPerProject = 6;
    private const int MaxProjectsPerItem = 6;
    private const int MaxHostsPerSystem = 3;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>Host fragments that link a detected system to the hosts seen in prompts.</summary>
    private static readonly Dictionary<string, string[]> SystemHostHints = new(StringComparer.Ordinal)
    {
        ["jira"] = ["jira", "atlassian.net"],
        ["gitlab"] = ["gitlab"],
        ["github"] = ["github"],
        ["confluence"] = ["confluence", "wiki"],
        ["mattermost"] = ["mattermost"],
        ["telegram"] = ["t.me", "telegram"],
        ["logs"] = ["grafana", "kibana", "loki"],
        ["ci"] = ["jenkins", "teamcity", "circleci", "buildkite"],
    };

    /// <summary>Placeholder tokens inserted by normalisation; they stay upper-case and do not count as letters of a pattern.</summary>
    private static readonly string[] Placeholders = ["<KEY>", "<N>", "<URL>", "<PATH>", "<SHA>", "<PASTE>"];

    /// <summary>Builds a digest from an in-memory list of prompts.</summary>
    public static HistoryDigest Build(IReadOnlyList<HistoryPrompt> prompts, Func<HistoryPrompt, ProjectIdentity?> projectOf, HistoryDigestBudget budget, TimeZoneInfo zone, string? homeDirectory = null) =>
        Build(() => prompts, projectOf, budget, zone, homeDirectory, CancellationToken.None);

    /// <summary>Builds a digest in two passes over the prompts: the first nominates recurring patterns, the second counts everything against them.</summary>
    internal static HistoryDigest Build(
        Func<IEnumerable<HistoryPrompt>> pass,
        Func<HistoryPrompt, ProjectIdentity?> projectOf,
        HistoryDigestBudget budget,
        TimeZoneInfo zone,
        string? home,
        CancellationToken ct)
    {
        // Count indexes the timelines that Nominate created, so both enumerations of pass() must
        // yield the same counted prompts.
        var analysis = new StreamingAnalysis(projectOf, zone, home, ct);
        foreach (var p in pass())
        {
            ct.ThrowIfCancellationRequested();
            // This pass only gathers candidate patterns and session order; nothing is tallied yet.
            if (IsCounted(p))
                analysis.Nominate(p);
        }
        // Canonical patterns must be fixed before counting, because Count files each prompt under
        // the canonical form of its pattern.
        analysis.SelectPatterns();
        foreach (var p in pass())
        {
            ct.ThrowIfCancellationRequested();
            if (IsCounted(p))
                analysis.Count(p);
        }
        // Finish replays the buffered steps of timelines whose prompts arrived out of order; the
        // sequence and decision counts that Render reads depend on it.
        analysis.Finish();
        return analysis.Render(budget);
    }

    /// <summary>Blank and agent-injected prompts are not counted; both passes use this same test.</summary>
    internal static bool IsCounted(HistoryPrompt p) =>
        p is not null && !string.IsNullOrWhiteSpace(p.Text) && !HistorySignals.IsAgentInjected(p.Text);

    /// <summary>
    /// Returns null when a prompt cannot form a pattern. Otherwise the result is either an
    /// argument-less workflow command or the normalised text.
    /// </summary>
    private static string? PatternOf(RedactedText redacted, PromptSignals signals)
    {
        // Prompts with no usable example and atomic requests never form a pattern.
        if (!redacted.UsableAsExample || HistorySignals.IsAtomicRequest(redacted.Text))
            return null;
        if (signals.Command is { } command)
        {
            if (HistorySignals.IsBuiltInCommand(command))
                return null;
            // A workflow command without arguments is its own pattern, unchanged, so every use of
            // it lands in one cluster.
            if (!signals.CommandHasArguments)
                return command;
        }
        // Letters are counted with placeholders removed. For example, "<URL> <N>" has no letters
        // left and yields null, and a pattern equal to one of the prompt's system names is
        // rejected as well.
        var pattern = Normalise(redacted.Text);
        var letters = pattern;
        foreach (var placeholder in Placeholders)
            letters = letters.Replace(placeholder, "", StringComparison.Ordinal);
        return letters.Count(char.IsLetter) >= 3 && !signals.Systems.Contains(pattern) ? pattern : null;
    }

    public static string Normalise(string text)
    {
        // The input is capped first, and a null text is treated as empty.
        var value = (text ?? "").Length <= MaxNormalisedInput ? text ?? "" : text!.Substring(0, MaxNormalisedInput);
        // Replacement order matters. URLs go before paths, so a URL's path does not become <PATH>.
        // Issue keys and hex hashes go before numbers, so their digits are not split into <N>
        // pieces.
        value = PasteMarker().Replace(value, " <PASTE> ");
        value = UrlText().Replace(value, " <URL> ");
        // An upper-case KEY-123 shape becomes <KEY> only when HistorySignals.IssueKeysOf accepts
        // it. Otherwise it stays, and its digits later become <N>.
        value = IssueKeyText().Replace(value, m => HistorySignals.IssueKeysOf(m.Value).Length > 0 ? "<KEY>" : m.Value);
        value = PathText().Replace(value, " <PATH> ");
        // A hex run of 7 to 40 characters becomes <SHA> only when it mixes digits and letters. A
        // plain number such as 1234567 falls through to <N>, and an all-letter run such as
        // "deadbeef" stays as text.
        value = ShaText().Replace(value, m => m.Value.Any(char.IsDigit) && m.Value.Any(char.IsLetter) ? "<SHA>" : m.Value);
        // Numbers with separators collapse to one token; for example "v1.2.3 in 10,000 ms" becomes
        // "v<N> in <N> ms".
        value = NumberText().Replace(value, "<N>");
        // Lower-casing also lowers the placeholders, so the loop below restores them to upper
        // case; TokenText and PatternOf recognise them only in that form.
        value = value.ToLowerInvariant();
        foreach (var placeholder in Placeholders)
            value = value.Replace(placeholder.ToLowerInvariant(), placeholder, StringComparison.Ordinal);
        // This collapses the spaces added around placeholders. Worked example: "Run  build 42
        // times" ends as "run build <N> times".
        value = Whitespace().Replace(value, " ").Trim();
        return Cut(value, PatternChars, ellipsis: false);
    }

    /// <summary>
    /// Tokens are upper-case placeholders or runs of letters, digits and underscores; punctuation
    /// is dropped, so "fix: &lt;KEY&gt;!" gives [fix, &lt;KEY&gt;].
    /// </summary>
    private static List<string> Tokens(string pattern) =>
        TokenText().Matches(pattern).Select(m => m.Value).ToList();

    /// <summary>
    /// Builds the set of consecutive token triples. Fewer than three tokens give one shingle of the
    /// joined tokens (empty when there are none), so a short pattern matches only a pattern with
    /// the identical token list. Example: [run, build, &lt;N&gt;, times] gives {"run build
    /// &lt;N&gt;", "build &lt;N&gt; times"}.
    /// </summary>
    private static HashSet<string> Shingles(List<string> tokens)
    {
        var shingles = new HashSet<string>(StringComparer.Ordinal);
        if (tokens.Count < 3)
        {
            shingles.Add(string.Join(' ', tokens));
            return shingles;
        }
        for (var i = 0; i + 3 <= tokens.Count; i++)
            shingles.Add(tokens[i] + " " + tokens[i + 1] + " " + tokens[i + 2]);
        return shingles;
    }

    /// <summary>
    /// Intersection over union, with two empty sets counting as identical. Example: {a b c, b c d}
    /// against {a b c, b c e} shares 1 of 3 distinct shingles, giving 0.33, which is below
    /// MergeSimilarity.
    /// </summary>
    private static double Jaccard(HashSet<string> a, HashSet<string> b)
    {
        if (a.Count == 0 && b.Count == 0)
            return 1d;
        var shared = a.Count(b.Contains);
        return (double)shared / (a.Count + b.Count - shared);
    }

    /// <summary>
    /// Dates are always written as invariant yyyy-MM-dd, whatever the current culture.
    /// </summary>
    private static string Date(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns at most max characters. With an ellipsis, one character is reserved for "…". A cut
    /// that would end on a high surrogate moves back one so no half pair remains. Trailing
    /// whitespace is trimmed, so the result can be shorter than max. Example: Cut("hello world", 7,
    /// true) keeps "hello ", trims it and returns "hello…".
    /// </summary>
    private static string Cut(string text, int max, bool ellipsis)
    {
        if (text.Length <= max)
            return text;
        var length = ellipsis ? Math.Max(0, max - 1) : max;
        if (length > 0 && char.IsHighSurrogate(text[length - 1]))
            length--;
        var cut = text.Substring(0, length).TrimEnd();
        return ellipsis ? cut + "…" : cut;
    }

    /// <summary>
    /// Paste and image markers, with up to 40 further characters before the closing bracket, become
    /// &lt;PASTE&gt;.
    /// </summary>
    [GeneratedRegex(@"\[(?:Pasted text|Pasted image|Image)[^\]]{0,40}\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PasteMarker();

    /// <summary>
    /// A scheme of 2 to 16 characters, then :// and everything up to the next whitespace, counts as
    /// one URL.
    /// </summary>
    [GeneratedRegex(@"(?i)\b[a-z][a-z0-9+.\-]{1,15}://\S+", RegexOptions.CultureInvariant)]
    private static partial Regex UrlText();

    /// <summary>
    /// Candidate issue keys: an upper-case letter, 1 to 9 more upper-case letters or digits, a
    /// hyphen and 1 to 6 digits.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z][A-Z0-9]{1,9}-\d{1,6}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IssueKeyText();

    /// <summary>
    /// A path is a ~ or a segment-starting slash followed by at least two /segments, or a
    /// drive-letter path. The lookbehinds keep a match from starting inside a word or a dotted
    /// name, so "a/b/c" is not taken but "/usr/local/bin" is.
    /// </summary>
    [GeneratedRegex(@"(?:(?<![\w.])~|(?<![\w.~])(?=/[\w.\-]))(?:/[\w.\-@]+){2,}/?|\b[A-Za-z]:\\[^\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex PathText();

    /// <summary>
    /// The named url group lets URLs through untouched. Quoted paths may contain spaces. Unquoted
    /// ones may contain backslash-escaped spaces and need at least two segments. Drive and UNC
    /// paths run to the next space or quote.
    /// </summary>
    [GeneratedRegex(@"(?<url>\b[a-z][a-z0-9+.\-]{1,15}://\S+)|""(?:~?/|[a-z]:\\|\\\\)[^""\r\n]+""|'(?:~?/|[a-z]:\\|\\\\)[^'\r\n]+'|(?<![\w.~:/])~?/(?:[\w.\-@]|\\ )+(?:/(?:[\w.\-@]|\\ )+)+/?|(?:\b[a-z]:\\|\\\\)[^\s""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SamplePath();

    /// <summary>
    /// Word boundaries keep the hex match from firing inside longer identifiers.
    /// </summary>
    [GeneratedRegex(@"\b[0-9a-f]{7,40}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ShaText();

    [GeneratedRegex(@"\d+(?:[.,]\d+)*", RegexOptions.CultureInvariant)]
    private static partial Regex NumberText();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    /// <summary>
    /// Placeholders are matched as a whole, so &lt;N&gt; stays one token instead of becoming N.
    /// </summary>
    [GeneratedRegex(@"<[A-Z]+>|[\p{L}\p{N}_]+", RegexOptions.CultureInvariant)]
    private static partial Regex TokenText();

    /// <summary>
    /// Get-or-create lookup: stores a new TValue under a missing key and returns the stored
    /// instance, so callers mutate the table's own object.
    /// </summary>
    private static TValue Get<TKey, TValue>(this Dictionary<TKey, TValue> table, TKey key) where TKey : notnull where TValue : new()
    {
        if (!table.TryGetValue(key, out var value))
            table[key] = value = new TValue();
        return value;
    }

    /// <summary>
    /// One quotable example: its shown text, project key (empty when there is none), source, UTC
    /// time and local day.
    /// </summary>
    private sealed record Sample(string Text, string Project, string Source, DateTime At, DateOnly Day);

    /// <summary>
    /// One prompt as seen by step pairing. It carries the prompt's category, decision, first issue
    /// key, raw pattern (Action) and example, used to link consecutive prompts of one timeline.
    /// </summary>
    private sealed record Step(DateTime At, string Project, string? Category, string? Decision, string? Issue, string? Action, Sample? Sample);

    /// <summary>
    /// Mutable state, with one type serving two tables. In _deduplication, one instance per session
    /// id uses Min, FirstFingerprint, FirstProfile, SharedProfiles and UnorderedDuplicates. In
    /// _timeline, one instance per session and profile uses the ordering, duplicate and step
    /// fields.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// Min and FirstFingerprint identify the opening prompt: the earliest UTC time, with the
        /// smaller fingerprint winning a tie.
        /// </summary>
        public DateTime Min = DateTime.MaxValue;
        public DateTime Last = DateTime.MinValue;
        public ulong FirstFingerprint;
        /// <summary>
        /// Set in the first pass when a prompt's time is not later than the previous one, equal
        /// times included. Such timelines deduplicate through a set and buffer their steps for
        /// Finish.
        /// </summary>
        public bool Disordered;
        /// <summary>
        /// In-order deduplication keeps only the fingerprints seen at the current instant DedupAt.
        /// </summary>
        public DateTime DedupAt;
        public HashSet<ulong> Duplicates = [];
        public HashSet<(DateTime, ulong)>? UnorderedDuplicates;
        public Step? Previous;
        public string? FirstProfile;
        public bool SharedProfiles;
        public List<Step>? Pending;
        /// <summary>
        /// Set once the global pending-step cap is hit; the timeline then contributes no further
        /// steps.
        /// </summary>
        public bool NoSequence;
    }

    /// <summary>
    /// Aggregates occurrences: a count, distinct real sessions, distinct local days, the date range
    /// and the latest and earliest samples.
    /// </summary>
    private sealed class Counts
    {
        public int Count;
        public readonly HashSet<int> Sessions = [];
        public readonly HashSet<DateOnly> Days = [];
        public DateOnly First = DateOnly.MaxValue;
        public DateOnly Last = DateOnly.MinValue;
        public Sample? Latest;
        public Sample? Earliest;

        public void Add(int session, DateOnly day, Sample? sample)
        {
            Count++;
            // Negative session ids, used for session-less prompts, are counted but never enter
            // Sessions.
            if (session >= 0)
                Sessions.Add(session);
            Days.Add(day);
            if (day < First)
                First = day;
            if (day > Last)
                Last = day;
            if (sample is null)
                return;
            // Ties in time are broken by ordinal text, so the kept samples do not depend on input
            // order.
            if (Latest is null || Compare(sample, Latest) > 0)
                Latest = sample;
            if (Earliest is null || Compare(sample, Earliest) < 0)
                Earliest = sample;
        }

        private static int Compare(Sample a, Sample b)
        {
            var byTime = a.At.CompareTo(b.At);
            return byTime == 0 ? string.CompareOrdinal(a.Text, b.Text) : byTime;
        }
    }

    /// <summary>
    /// Prompts of one group at one minute of the local day. Count caps Days at TimePatternMinDays
    /// because Typical needs no more.
    /// </summary>
    private sealed class Minute
    {
        public int Count;
        public readonly HashSet<DateOnly> Days = [];
        public readonly HashSet<DayOfWeek> Weekdays = [];
    }

    /// <summary>
    /// Counts for one digest item (cluster, system, decision, sequence or process), overall and per
    /// project key, plus a minute histogram and flags that only clusters use.
    /// </summary>
    private sealed class Group
    {
        public readonly Counts Total = new();
        public readonly Dictionary<string, Counts> ByProject = new(StringComparer.Ordinal);
        public readonly Dictionary<int, Minute> Minutes = [];
        /// <summary>
        /// Cleared by any contribution that is not a short, unmerged, path-free request from a real
        /// project; only clusters still true can get a cross-project global fact.
        /// </summary>
        public bool SameCompleteRequest = true;
        /// <summary>
        /// Number of this cluster's prompts that opened their session.
        /// </summary>
        public int Openers;

        public void Add(string project, int session, DateOnly day, Sample? sample)
        {
            Total.Add(session, day, sample);
            ByProject.Get(project).Add(session, day, sample);
        }

        /// <summary>The usual weekdays and time of day of a pattern, when most of its prompts fall into one window on enough distinct days.</summary>
        public string? Typical()
        {
            // Needs at least 4 distinct days overall and at least one recorded minute.
            if (Total.Days.Count < TimePatternMinDays || Minutes.Count == 0)
                return null;
            // Slides a window over the minutes in sorted order, without wrapping past midnight.
            // Worked example: counts 540:3, 560:2 and 700:1 (total 6) give a best window of
            // 540–560 holding 5 prompts. That passes 0.6 × 6 = 3.6, and the middle prompt (index
            // 2) lies in minute 540, so with enough days the time is 09:00.
            var minutes = Minutes.OrderBy(k => k.Key).ToArray();
            int start = 0, inWindow = 0, best = 0, first = 0;
            for (var end = 0; end < minutes.Length; end++)
            {
                inWindow += minutes[end].Value.Count;
                // Drops minutes from the left until the first and last minutes are at most 90
                // apart.
                while (minutes[end].Key - minutes[start].Key > TimePatternMinutes)
                    inWindow -= minutes[start++].Value.Count;
                // Requiring strictly greater keeps the earliest window among equal ones.
                if (inWindow > best)
                    (best, first) = (inWindow, start);
            }
            if (best < Total.Count * TimePatternShare)
                return null;
            var window = minutes.Skip(first).TakeWhile(m => m.Key - minutes[first].Key <= TimePatternMinutes).ToArray();
            // The best window itself must span enough distinct days, not just the pattern as a
            // whole.
            if (window.SelectMany(m => m.Value.Days).Distinct().Take(TimePatternMinDays).Count() < TimePatternMinDays)
                return null;
            var weekdays = window.SelectMany(m => m.Value.Weekdays).Distinct().ToArray();
            // Walks from the window start to the minute that holds the middle prompt, which is the
            // median minute.
            var middle = best / 2;
            var at = first;
            while (middle >= minutes[at].Value.Count)
                middle -= minutes[at++].Value.Count;
            // Rounds to the nearest 5 minutes, halves away from zero, and wraps 1440 (from 23:58)
            // back to 00:00.
            var minute = (int)Math.Round(minutes[at].Key / 5d, MidpointRounding.AwayFromZero) * 5 % 1440;
            // One weekday gives its short name, only weekdays give Mon–Fri, only weekend days give
            // Sat–Sun, and any mix gives daily.
            var days = weekdays.Length == 1 ? CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(weekdays[0])
                : weekdays.All(d => d is not (DayOfWeek.Sunday or DayOfWeek.Saturday)) ? "Mon–Fri"
                : weekdays.All(d => d is DayOfWeek.Sunday or DayOfWeek.Saturday) ? "Sat–Sun"
                : "daily";
            return $"{days} ~{minute / 60:00}:{minute % 60:00}";
        }
    }

    /// <summary>
    /// Per-project totals, workflow command tallies and issue-key prefixes, keyed by
    /// ProjectIdentity.Key.
    /// </summary>
    private sealed class ProjectData(ProjectIdentity identity)
    {
        public ProjectIdentity Identity { get; } = identity;
        public Counts Total { get; } = new();
        public Dictionary<string, int> Commands { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Prefix> Prefixes { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Per issue prefix: how many prompts mention it, plus each full key's count and latest UTC
    /// time.
    /// </summary>
    private sealed class Prefix
    {
        public Counts Total { get; } = new();
        public Dictionary<string, (int Count, DateTime Last)> Keys { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Holds all state of one digest build. Its methods must run in the order Build calls them.
    /// </summary>
    private sealed class StreamingAnalysis(
        Func<HistoryPrompt, ProjectIdentity?> projectOf,
        TimeZoneInfo zone,
        string? home,
        CancellationToken ct)
    {
        /// <summary>
        /// Candidate pattern counts sit in 64 shards chosen by project and quarter. Each shard
        /// holds at most 64 patterns and is thinned like a frequent-items counter when full.
        /// </summary>
        private readonly Dictionary<string, int>[] _shards = [.. Enumerable.Range(0, 64).Select(_ => new Dictionary<string, int>(StringComparer.Ordinal))];
        /// <summary>
        /// Patterns promoted from a shard after reaching MinClusterHits: at most 32 per shard,
        /// counted without limit and never decremented.
        /// </summary>
        private readonly Dictionary<string, int>[] _recurring = [.. Enumerable.Range(0, 64).Select(_ => new Dictionary<string, int>(StringComparer.Ordinal))];
        /// <summary>
        /// Maps each nominated pattern to its canonical pattern; Count ignores patterns missing
        /// here.
        /// </summary>
        private readonly Dictionary<string, string> _patterns = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Group> _clusters = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Group> _systems = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys are, in order: category transitions, decisions with the category before them, and
        /// transitions between distinct raw patterns.
        /// </summary>
        private readonly Dictionary<(string From, string To), Group> _sequences = [];
        private readonly Dictionary<(string Decision, string Previous), Group> _decisions = [];
        private readonly Dictionary<(string First, string Then), Group> _processes = [];
        private readonly Dictionary<string, int> _hosts = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ProjectData> _projects = new(StringComparer.Ordinal);
        /// <summary>
        /// Session keys map to dense ids in first-seen order; the ids also serve as Counts session
        /// numbers.
        /// </summary>
        private readonly Dictionary<string, int> _sessionIds = new(StringComparer.Ordinal);
        private readonly Dictionary<(int Id, string Profile), Session> _timeline = [];
        private readonly Dictionary<int, Session> _deduplication = [];
        /// <summary>
        /// Latest sample per system and project whose quote names the system explicitly. It
        /// replaces the evidence sample and marks the fact explicit.
        /// </summary>
        private readonly Dictionary<(string System, string Project), Sample> _explicitSystems = [];
        /// <summary>
        /// Latest opening example per pattern and project, at most 512 entries.
        /// </summary>
        private readonly Dictionary<(string Pattern, string Project), Sample> _openers = [];
        private readonly Counts _total = new();
        private int _claude, _codex;
        private int _pendingSteps;
        /// <summary>
        /// Letter and Cyrillic counts over the first 2,000 characters of each prompt decide the
        /// digest language.
        /// </summary>
        private long _letters, _cyrillic;
        /// <summary>
        /// Set whenever a cap drops data; passed on as PartialCoverage.
        /// </summary>
        private bool _partial;
        private const int MaxSessions = 131_072;
        private const int MaxProjects = 2_048;
        private const int MaxPatternsPerShard = 64;
        private const int MaxPendingSteps = 65_536;
        private const int MaxUnorderedEvents = 1_048_576;
        private int _unorderedEvents;

        private sealed record FormData(PromptSignals Signals, string? Pattern, string? Example, ImmutableDictionary<string, string> Quotes);
        /// <summary>
        /// Caches the derived form per text fingerprint, so repeated prompts and the second pass
        /// reuse it. The whole cache is emptied once it reaches 256 entries.
        /// </summary>
        private readonly Dictionary<ulong, FormData> _forms = [];

        /// <summary>
        /// Uses the first 8 bytes of the SHA-256 of the UTF-8 text. Texts with equal fingerprints
        /// are treated as the same text both here and in deduplication.
        /// </summary>
        private static ulong Fingerprint(string text) =>
            BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        private FormData Form(string text, ulong fingerprint)
        {
            if (_forms.TryGetValue(fingerprint, out var hit))
                return hit;
            // Redaction comes first, so signals, patterns, examples and quotes are all derived
            // from redacted text.
            var redacted = HistoryRedactor.Redact(text, home);
            // Paths the redactor left in place become <PATH>; URLs are kept as they are.
            var sanitized = SamplePath().Replace(redacted.Text, m => m.Groups["url"].Success ? m.Value : "<PATH>");
            var signals = HistorySignals.Of(sanitized);
            // Examples keep their wording with whitespace collapsed and are cut to 600 characters
            // with an ellipsis.
            var example = redacted.UsableAsExample ? Whitespace().Replace(sanitized, " ").Trim() : null;
            var form = new FormData(signals, PatternOf(redacted with { Text = sanitized }, signals),
                example is null ? null : Cut(example, 600, ellipsis: true),
                example is null ? ImmutableDictionary<string, string>.Empty : HistorySignals.SystemQuotes(example, signals.Systems));
            if (_forms.Count == 256) _forms.Clear();
            _forms[fingerprint] = form;
            return form;
        }

        /// <summary>
        /// Prompts without a session id share one key per source and project path.
        /// </summary>
        private static string SessionKey(HistoryPrompt p) =>
            p.Source + ":" + (p.SessionId.Length > 0 ? p.SessionId : "(unknown session):" + p.ProjectPath);

        public void Nominate(HistoryPrompt p)
        {
            var localDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(p.At, zone).DateTime);
            var key = SessionKey(p);
            // Past MaxSessions no new id is assigned. Such prompts are skipped here and again in
            // Count, and coverage is marked partial.
            if (!_sessionIds.TryGetValue(key, out var id))
            {
                if (_sessionIds.Count >= MaxSessions)
                {
                    _partial = true;
                    return;
                }
                _sessionIds[key] = id = _sessionIds.Count;
            }
            var dedup = _deduplication.Get(id);
            // The first prompt of a stream predates any observation of how profiles deduplicate, so the choice is deferred until a second profile is seen.
            if (dedup.Last != DateTime.MinValue && p.ClaudeConfigDirectory != dedup.FirstProfile)
                dedup.SharedProfiles = true;
            if (dedup.Last == DateTime.MinValue)
                dedup.FirstProfile = p.ClaudeConfigDirectory;
            var fingerprint = Fingerprint(p.Text);
            // Keeps the session's earliest prompt, with a tie going to the smaller fingerprint, so
            // Count can recognise the opener.
            if (p.At.UtcDateTime < dedup.Min || p.At.UtcDateTime == dedup.Min && fingerprint < dedup.FirstFingerprint)
                (dedup.Min, dedup.FirstFingerprint) = (p.At.UtcDateTime, fingerprint);
            dedup.Last = p.At.UtcDateTime;
            var timeline = _timeline.Get((id, p.ClaudeConfigDirectory));
            // Equal times also mark the timeline disordered, because their order is unknown.
            if (p.At.UtcDateTime <= timeline.Last)
                timeline.Disordered = true;
            if (p.At.UtcDateTime < timeline.Min)
                timeline.Min = p.At.UtcDateTime;
            if (p.At.UtcDateTime > timeline.Last)
                timeline.Last = p.At.UtcDateTime;
            var form = Form(p.Text, fingerprint);
            // Only prompts that yield a pattern take part in nomination.
            if (form.Pattern is not { } pattern) return;
            // The shard is (fingerprint of the project key + quarter number) mod 64, where a
            // quarter is DayNumber / 91. Patterns of one project in one period therefore always
            // land in the same shard.
            var shard = (Fingerprint(projectOf(p)?.Key ?? "") + (uint)(localDay.DayNumber / 91)) % (uint)_shards.Length;
            var contributions = _shards[shard];
            var recurring = _recurring[shard];
            // Promoted patterns simply count up.
            if (recurring.TryGetValue(pattern, out var recurringCount))
            {
                recurring[pattern] = recurringCount + 1;
            }
            else if (contributions.TryGetValue(pattern, out var count) || contributions.Count < MaxPatternsPerShard)
            {
                if (count + 1 >= MinClusterHits && recurring.Count < 32)
                {
                    recurring[pattern] = count + 1;
                    contributions.Remove(pattern);
                }
                else contributions[pattern] = count + 1;
            }
            else
            {
                // A full shard does not grow: every count is lowered instead, so only patterns that keep recurring stay.
                foreach (var existing in contributions.Keys.ToArray())
                {
                    // The incoming pattern is not stored; entries that fall to zero free their
                    // slot.
                    if (--contributions[existing] == 0)
                        contributions.Remove(existing);
                }
            }
        }

        /// <summary>
        /// Sums each pattern's counts across all shards and both tables. Patterns are then visited
        /// by total count descending, ties by ordinal text, so the more frequent one becomes
        /// canonical. Each pattern is compared only with earlier canonical patterns sharing its
        /// first token; the first one at or above MergeSimilarity absorbs it, otherwise it becomes
        /// canonical.
        /// </summary>
        public void SelectPatterns()
        {
            var trees = new Dictionary<string, List<(string Key, HashSet<string> Shingles)>>();
            foreach (var item in _recurring.Concat(_shards)
                .SelectMany(shard => shard)
                .GroupBy(kv => kv.Key)
                .OrderByDescending(g => g.Sum(kv => kv.Value))
                .ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                var tokens = Tokens(item.Key);
                var shingles = Shingles(tokens);
                // Patterns that start with different tokens never merge; a token-less pattern goes
                // under the empty token.
                var tree = trees.Get(tokens.FirstOrDefault() ?? "");
                var (match, _) = tree.FirstOrDefault(b => Jaccard(b.Shingles, shingles) >= MergeSimilarity);
                if (match is null) tree.Add((item.Key, shingles));
                _patterns[item.Key] = match ?? item.Key;
            }
        }

        public void Count(HistoryPrompt p)
        {
            var ts = TimeZoneInfo.ConvertTime(p.At, zone);
            var localDay = DateOnly.FromDateTime(ts.DateTime);
            // Prompts whose session received no id in Nominate are skipped.
            if (!_sessionIds.TryGetValue(SessionKey(p), out var id)) return;
            var timeline = _timeline[(id, p.ClaudeConfigDirectory)];
            bool disordered = timeline.Disordered;
            var utc = p.At.UtcDateTime;
            var fingerprint = Fingerprint(p.Text);
            // Once a session spans several profiles, duplicates are tracked on the whole session rather than per profile, so copies stored under different profiles count once.
            var state = _deduplication[id].SharedProfiles ? _deduplication[id] : timeline;
            // Out-of-order or shared timelines deduplicate on (UTC time, fingerprint) pairs,
            // capped across the whole run at MaxUnorderedEvents; a pair seen before is dropped.
            if (disordered || state.SharedProfiles)
            {
                state.UnorderedDuplicates ??= [];
                if (_unorderedEvents >= MaxUnorderedEvents)
                {
                    _partial = true;
                    return;
                }
                if (!state.UnorderedDuplicates.Add((utc, fingerprint))) return;
                _unorderedEvents++;
            }
            else
            {
                // In time order a duplicate is the same text at the same instant, so the set is
                // reset whenever the instant changes.
                if (timeline.DedupAt != utc)
                {
                    timeline.DedupAt = utc;
                    timeline.Duplicates.Clear();
                }
                if (timeline.Duplicates.Count >= MaxUnorderedEvents)
                {
                    _partial = true;
                    return;
                }
                if (!timeline.Duplicates.Add(fingerprint)) return;
            }
            var ident = projectOf(p);
            var projectKey = ident?.Key ?? "";
            var form = Form(p.Text, fingerprint);
            var signals = form.Signals;
            var pattern = form.Pattern;
            var example = form.Example;
            var systemQuotes = form.Quotes;
            // A prompt with no usable example still counts but carries no sample.
            var step = example is null ? null : new Sample(example, projectKey, p.Source, utc, localDay);
            // Session-less prompts use session -1, which Counts leaves out of session tallies.
            var session = p.SessionId.Length > 0 ? id : -1;

            _total.Add(session, localDay, null);
            if (p.Source == "claude") _claude++;
            if (p.Source == "codex") _codex++;
            foreach (var c in p.Text.AsSpan(0, Math.Min(2_000, p.Text.Length)))
            {
                if (char.IsLetter(c)) _letters++;
                // U+0400 to U+04FF is the basic Cyrillic block.
                if (c is >= '\u0400' and <= '\u04FF') _cyrillic++;
            }
            if (ident is { } project)
            {
                if (!_projects.TryGetValue(projectKey, out var data))
                {
                    // Past MaxProjects the prompt is dropped from every later tally, not only from
                    // projects.
                    if (_projects.Count >= MaxProjects)
                    {
                        _partial = true;
                        return;
                    }
                    _projects[projectKey] = data = new ProjectData(project);
                }
                data.Total.Add(session, localDay, null);
                if (signals.HasWorkflowCommand) Increment(data.Commands, signals.Command!);
                // Issue keys are grouped by prefix. A project keeps at most 64 prefixes and each
                // prefix at most 4,096 keys; anything beyond sets partial.
                foreach (var prefix in signals.IssueKeys.GroupBy(HistorySignals.PrefixOf))
                {
                    if (data.Prefixes.Count >= MaxPatternsPerShard && !data.Prefixes.ContainsKey(prefix.Key)) { _partial = true; continue; }
                    var bucket = data.Prefixes.Get(prefix.Key);
                    bucket.Total.Add(session, localDay, null);
                    foreach (var key in prefix)
                    {
                        if (bucket.Keys.Count >= 4_096 && !bucket.Keys.ContainsKey(key)) { _partial = true; continue; }
                        var saved = bucket.Keys.GetValueOrDefault(key);
                        // Stores the incremented count with the later of the saved and current
                        // times.
                        bucket.Keys[key] = (saved.Count + 1, saved.Last > utc ? saved.Last : utc);
                    }
                }
            }
            foreach (var system in signals.Systems)
            {
                // The system's sample is the prompt's sample with its text replaced by that
                // system's quote; with no quote there is no sample.
                var inSystem = step is not null && systemQuotes.TryGetValue(system, out var q) ? step with { Text = q } : null;
                _systems.Get(system).Add(projectKey, session, localDay, inSystem);
                if (inSystem is not null && HistorySignals.IsExplicitSystem(system, inSystem.Text))
                {
                    if (!_explicitSystems.TryGetValue((system, projectKey), out var saved) || saved.At < inSystem.At)
                        _explicitSystems[(system, projectKey)] = inSystem;
                }
            }
            foreach (var host in signals.Hosts) Increment(_hosts, host);
            // True only for the prompt matching the session's earliest time and fingerprint, and
            // never for session-less prompts.
            var openingAt = session >= 0 && utc == _deduplication[id].Min && fingerprint == _deduplication[id].FirstFingerprint;
            // Clustering needs a real session and a pattern that SelectPatterns saw; the group is
            // keyed by the canonical pattern.
            if (session >= 0 && pattern is not null && _patterns.TryGetValue(pattern, out var canon))
            {
                var group = _clusters.Get(canon);
                group.Add(projectKey, session, localDay, step);
                // The flag survives only when all of these hold: the project is a real one, the
                // pattern is unmerged, and the example has at most 120 characters with no ‹ or
                // <PATH>. The pattern must also lack <URL> and <N>. A missing example makes the
                // length comparison false.
                group.SameCompleteRequest &= ident?.IsProject == true && pattern == canon
                    && step?.Text.Length <= PatternChars && !step.Text.Contains('‹')
                    && !step.Text.Contains("<PATH>", StringComparison.Ordinal)
                    && !pattern.Contains("<URL>", StringComparison.Ordinal) && !pattern.Contains("<N>", StringComparison.Ordinal);
                if (openingAt) group.Openers++;
                // Minute of the local day, from 0 to 1439.
                var minute = ts.Hour * 60 + ts.Minute;
                var at = group.Minutes.Get(minute);
                at.Count++;
                if (at.Days.Count < TimePatternMinDays) at.Days.Add(localDay);
                at.Weekdays.Add(localDay.DayOfWeek);
            }
            if (openingAt && pattern is not null && step is not null)
            {
                // Keeps the newest opener per pattern and project. Past 512 entries, the one with
                // the oldest time, then the smallest key, is evicted.
                if (!_openers.TryGetValue((pattern, projectKey), out var saved) || step.At > saved.At)
                    _openers[(pattern, projectKey)] = step;
                if (_openers.Count > 512)
                    _openers.Remove(_openers.MinBy(k => (k.Value.At, k.Key)).Key);
            }

            // Step pairing is strictly per client conversation: pairing two sessions of the same interleaved window under one fallback key is an unbounded cross-product.
            if (p.SessionId.Length == 0) return;
            // Action is the raw pattern, not its canonical form.
            var next = new Step(utc, projectKey, signals.Category, signals.Decision, signals.IssueKeys.FirstOrDefault(), pattern, step);
            // Disordered timelines buffer their steps for Finish. Past MaxPendingSteps the
            // timeline's whole buffer is released and it stops contributing steps.
            if (disordered)
            {
                if (timeline.NoSequence)
                    return;
                if (_pendingSteps >= MaxPendingSteps)
                {
                    _partial = true;
                    timeline.NoSequence = true;
                    _pendingSteps -= timeline.Pending?.Count ?? 0;
                    timeline.Pending = null;
                    return;
                }
                (timeline.Pending ??= []).Add(next);
                _pendingSteps++;
            }
            else
            {
                VisitStep(timeline, id, next, localDay);
            }
        }

        /// <summary>
        /// Adds one to a string tally that holds at most 1,024 keys; a new key beyond that is
        /// dropped and sets partial.
        /// </summary>
        private void Increment(Dictionary<string, int> counts, string key)
        {
            if (counts.Count >= 1_024 && !counts.ContainsKey(key)) { _partial = true; return; }
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        /// <summary>
        /// Pairs the new step with the timeline's previous one. The previous step does not count if
        /// it is in another project, more than 90 minutes earlier, or names a different issue key.
        /// A decision is tallied under the previous category, "other" when that step has none, or
        /// "start" when there is no linked step.
        /// </summary>
        private void VisitStep(Session timeline, int id, Step next, DateOnly day)
        {
            var previous = timeline.Previous;
            timeline.Previous = next;
            if (previous?.Project != next.Project || next.At - previous.At > TimeSpan.FromMinutes(TimePatternMinutes)
                || previous.Issue is not null && next.Issue is not null && previous.Issue != next.Issue) previous = null;
            if (next.Decision is { } d)
            {
                var key = (d, previous?.Category ?? (previous is null ? "start" : "other"));
                if (_decisions.Count < 1_024 || _decisions.ContainsKey(key))
                    _decisions.Get(key).Add(next.Project, id, day, null);
                else _partial = true;
            }
            // Only a strictly earlier step can form a transition; equal times do not pair.
            if (previous is null || previous.At >= next.At) return;
            // The context sample joins both texts, each cut to 100 characters, and keeps the later
            // step's project, source and time. Example: "run tests" then "fix lint" gives "run
            // tests → fix lint".
            var context = previous.Sample is { } previousSample && next.Sample is { } nextSample
                ? nextSample with { Text = Cut(previousSample.Text, 100, ellipsis: true) + " → " + Cut(nextSample.Text, 100, ellipsis: true) }
                : null;
            // A process needs two different raw patterns, both known to SelectPatterns, and both
            // examples. At most 4,096 distinct pairs are kept.
            if (previous.Action is { } first && next.Action is { } then && first != then && context is not null && _patterns.ContainsKey(first) && _patterns.ContainsKey(then))
            {
                if (_processes.Count < 4_096 || _processes.ContainsKey((first, then)))
                    _processes.Get((first, then)).Add(next.Project, id, day, context);
                else _partial = true;
            }
            // Sequences record only changes of category, capped at 1,024 pairs.
            if (previous.Category is not { } from || next.Category is not { } to || from == to) return;
            if (_sequences.Count >= 1_024 && !_sequences.ContainsKey((from, to))) { _partial = true; return; }
            _sequences.Get((from, to)).Add(next.Project, id, day, context);
        }

        /// <summary>
        /// Replays buffered steps in time order. Steps sharing one instant have no known order, so
        /// they are skipped and break the chain. The local day is rederived from the UTC time.
        /// </summary>
        public void Finish()
        {
            foreach (var ((id, _), timeline) in _timeline)
            {
                if (timeline.Pending is null) continue;
                foreach (var occurrence in timeline.Pending.GroupBy(s => s.At).OrderBy(g => g.Key))
                {
                    if (occurrence.Count() != 1)
                    {
                        timeline.Previous = null;
                        continue;
                    }
                    var step = occurrence.First();
                    VisitStep(timeline, id, step, DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(step.At, zone)));
                }
            }
        }

        // Qualifying clusters are interleaved by (main project, quarter), so one busy project or period cannot take the whole budget.
        private static IEnumerable<KeyValuePair<string, Group>> DiverseClusters(Dictionary<string, Group> clusters) =>
            clusters.Where(k => k.Value.Total is { Count: >= MinClusterHits, Sessions.Count: >= MinClusterSessions, Days.Count: >= MinClusterDays })
            .OrderByDescending(k => k.Value.Total.Count).ThenByDescending(k => k.Value.Total.Sessions.Count).ThenByDescending(k => k.Value.Total.Days.Count).ThenBy(k => k.Key, StringComparer.Ordinal)
            .GroupBy(k => (k.Value.ByProject.OrderByDescending(x => x.Value.Count).ThenBy(x => x.Key, StringComparer.Ordinal).First().Key, k.Value.Total.Last.DayNumber / 91))
            .SelectMany((g, index) => g.Select((item, position) => (item, index, position)))
            .OrderBy(x => x.position).ThenBy(x => x.index).Select(x => x.item);

        /// <summary>
        /// Assembles the model from the tallies, trims facts against the shrunk budget and fits the
        /// result to the requested budget.
        /// </summary>
        public HistoryDigest Render(HistoryDigestBudget budget)
        {
            // Round-robins the already project-diversified clusters across quarters of their last
            // day, oldest quarter first. Example: quarters Q1 [a, b] and Q2 [c] give a, c, b
            // before budget.Clusters is applied.
            var clusters = DiverseClusters(_clusters).GroupBy(k => k.Value.Total.Last.DayNumber / 91).OrderBy(g => g.Key)
                .SelectMany((g, period) => g.Select((item, rank) => (item, rank, period)))
                .OrderBy(x => x.rank).ThenBy(x => x.period).Take(budget.Clusters).Select(x => x.item).ToArray();
            var byVolume = _projects.Values.OrderByDescending(p => p.Total.Count).ThenBy(p => p.Identity.Name, StringComparer.Ordinal).ThenBy(p => p.Identity.Key, StringComparer.Ordinal);
            // Each chosen cluster's main project is kept first, and the busiest projects fill the
            // rest up to budget.Projects. The kept projects are then ordered by volume and
            // numbered p1, p2 and so on.
            var projectOrder = clusters.SelectMany(g => g.Value.ByProject.OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key).Where(_projects.ContainsKey).Take(1))
                .Concat(byVolume.Select(p => p.Identity.Key))
                .Distinct().Take(budget.Projects).ToHashSet(StringComparer.Ordinal);
            var chosen = byVolume.Where(p => projectOrder.Contains(p.Identity.Key)).ToArray();
            var projectIds = chosen.Select((p, i) => (p.Identity.Key, "p" + (i + 1))).ToDictionary(t => t.Key, t => t.Item2);
            var projectNames = chosen.ToImmutableDictionary(p => projectIds[p.Identity.Key], p => p.Identity.Name);

            var examples = ImmutableDictionary.CreateBuilder<string, HistoryExample>();
            // Registers a numbered example (e1, e2 and so on) cut to chars; its project id is null
            // when the project was not chosen.
            HistoryDigestEntry Example(Sample s, int chars)
            {
                var id = "e" + (examples.Count + 1);
                var projectId = projectIds.GetValueOrDefault(s.Project);
                var text = Cut(s.Text, chars, true);
                examples[id] = new HistoryExample(id, text, projectId, projectId is null ? null : projectNames[projectId], s.Source, s.Day);
                return new HistoryDigestEntry(id, projectId, Date(s.Day), text);
            }
            // Up to six chosen project ids, busiest first.
            ImmutableArray<string> ProjectBreakdown(Group group) => [.. group.ByProject.Where(k => projectIds.ContainsKey(k.Key)).OrderByDescending(k => k.Value.Count).ThenBy(k => projectIds[k.Key], StringComparer.Ordinal).Take(6).Select(k => projectIds[k.Key])];

            var projects = chosen.Select(p =>
            {
                var projectId = projectIds[p.Identity.Key];
                var name = Cut(p.Identity.Name, PatternChars, true);
                var group = p.Identity.Group is { } g ? Cut(g, PatternChars, true) : null;
                // Each project lists its 8 most used commands and 6 busiest issue prefixes. Each
                // prefix names its most frequent key, with the latest time breaking ties.
                return new HistoryDigestProject(projectId, name, group, p.Identity.Scope.ToString().ToLowerInvariant(), p.Total.Count, p.Total.Sessions.Count, Date(p.Total.Last),
                    [.. p.Commands.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Take(8).Select(k => new HistoryDigestCount(k.Key, k.Value))],
                    [.. p.Prefixes.OrderByDescending(k => k.Value.Total.Count).ThenBy(k => k.Key, StringComparer.Ordinal).Take(6).Select(k => new HistoryDigestIssuePrefix(k.Key, k.Value.Keys.Count, k.Value.Total.Count, k.Value.Total.Sessions.Count, HistoryStrength.Of(k.Value.Total.Sessions.Count, k.Value.Total.Days.Count), k.Value.Keys.OrderByDescending(v => v.Value.Count).ThenByDescending(v => v.Value.Last).ThenBy(v => v.Key, StringComparer.Ordinal).First().Key))]);
            }).ToImmutableArray();
            var hosts = _hosts.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Take(budget.Hosts).Select(k => new HistoryDigestHost(k.Key, k.Value)).ToImmutableArray();

            var evidenceGroups = new List<(string Kind, string Name, Group Group)>();
            // Systems rank by count, ties by their position in HistorySignals.SystemNames, and
            // each queues an evidence group. Its hosts are up to three top hosts that contain one
            // of its hint fragments.
            var systems = _systems.OrderByDescending(k => k.Value.Total.Count).ThenBy(k => HistorySignals.SystemNames.IndexOf(k.Key)).Select(k =>
            {
                var group = k.Value;
                evidenceGroups.Add(("system", k.Key, group));
                var hints = SystemHostHints.GetValueOrDefault(k.Key) ?? [];
                return new HistoryDigestSystem(k.Key, group.Total.Count, group.Total.Sessions.Count, group.Total.Days.Count, ProjectBreakdown(group),
                    [.. hosts.Select(h => h.Host).Where(h => hints.Any(hint => h.Contains(hint, StringComparison.Ordinal))).Take(3)],
                    HistoryStrength.Of(group.Total.Sessions.Count, group.Total.Days.Count));
            }).ToImmutableArray();
            var clusterEntries = clusters.Select((k, i) =>
            {
                var group = k.Value;
                evidenceGroups.Add(("cluster", k.Key, group));
                // Representatives are each project's latest sample, newest first, followed by each
                // project's earliest sample, oldest first. Repeated texts are removed, up to
                // budget.ExamplesPerCluster.
                var representatives = group.ByProject.Select(s => s.Value.Latest).OfType<Sample>().OrderByDescending(v => v.At).ThenBy(v => v.Text, StringComparer.Ordinal)
                    .Concat(group.ByProject.Select(s => s.Value.Earliest).OfType<Sample>().OrderBy(v => v.At).ThenBy(v => v.Text, StringComparer.Ordinal))
                    .DistinctBy(v => v.Text, StringComparer.Ordinal).Take(budget.ExamplesPerCluster);
                return new HistoryDigestCluster("c" + (i + 1), k.Key,
                    group.Total.Count, group.Total.Sessions.Count, group.Total.Days.Count, ProjectBreakdown(group),
                    Math.Round((double)group.Openers / group.Total.Count, 2), HistoryStrength.Of(group.Total.Sessions.Count, group.Total.Days.Count),
                    group.Typical(), [.. representatives.Select(s => Example(s, budget.ExampleChars))]);
            }).ToImmutableArray();

            var seen = new HashSet<string>();
            // Going newest first, each pattern is kept once across all projects. Each project then
            // keeps at most OpenersPerProject, and the newest budget.Openers become examples.
            var openers = _openers.OrderByDescending(k => k.Value.At).ThenBy(k => k.Key.Pattern, StringComparer.Ordinal)
                .Where(k => seen.Add(k.Key.Pattern)).GroupBy(k => k.Key.Project)
                .SelectMany(g => g.Take(budget.OpenersPerProject)).OrderByDescending(k => k.Value.At).ThenBy(k => k.Key.Pattern, StringComparer.Ordinal).Take(budget.Openers).Select(k => Example(k.Value, budget.OpenerChars)).ToImmutableArray();
            // Decisions and sequences need a count of at least MinClusterSessions.
            var decisions = _decisions.Where(k => k.Value.Total.Count >= MinClusterSessions).OrderByDescending(k => k.Value.Total.Count).ThenBy(k => k.Key.Item1, StringComparer.Ordinal).ThenBy(k => k.Key.Item2, StringComparer.Ordinal)
                .Take(budget.Decisions).Select(k => new HistoryDigestDecision(k.Key.Item1, k.Value.Total.Count, k.Key.Item2, ProjectBreakdown(k.Value))).ToImmutableArray();
            var sequences = _sequences.Where(k => k.Value.Total.Count >= MinClusterSessions).OrderByDescending(k => k.Value.Total.Count).ThenBy(k => k.Key.From, StringComparer.Ordinal).ThenBy(k => k.Key.To, StringComparer.Ordinal)
                .Take(budget.Sequences).Select(k => new HistoryDigestSequence(k.Key.From, k.Key.To, k.Value.Total.Count)).ToImmutableArray();
            // Recurring action chains are backed by evidence as sequences.
            evidenceGroups.AddRange(_processes.Where(k => k.Value.Total.Count >= 3 && k.Value.Total.Sessions.Count >= 2 && k.Value.Total.Days.Count >= 2)
                .OrderByDescending(k => k.Value.Total.Count).ThenBy(k => k.Key.First, StringComparer.Ordinal).ThenBy(k => k.Key.Then, StringComparer.Ordinal)
                .Take(budget.Sequences).Select(k => ("sequence", k.Key.First + " → " + k.Key.Then, k.Value)));

            var evidenceFacts = ImmutableArray.CreateBuilder<HistoryEvidenceFact>();
            var evidenceExamples = ImmutableArray.CreateBuilder<HistoryDigestEntry>();
            // Interleaves kinds by rank: the first cluster, sequence and system, then the second
            // of each, with kinds ordered by name. This keeps one kind from using up the 80-fact
            // limit.
            foreach (var (kind, name, group) in evidenceGroups.GroupBy(g => g.Kind).SelectMany(g => g.Select((item, index) => (item, index))).OrderBy(x => x.index).ThenBy(x => x.item.Kind, StringComparer.Ordinal).Select(x => x.item))
            {
                ct.ThrowIfCancellationRequested();
                // Takes up to six projects per group, the empty project key included, and each
                // project yields a fact backed by its latest sample.
                foreach (var (project, counts) in group.ByProject.Where(k => k.Key.Length == 0 || projectIds.ContainsKey(k.Key)).OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key, StringComparer.Ordinal).Take(6))
                {
                    if (counts.Latest is not { } sample || evidenceFacts.Count >= 80) continue;
                    // For systems, an explicit quote replaces the latest sample.
                    if (kind == "system" && _explicitSystems.TryGetValue((name, project), out var inSystem)) sample = inSystem;
                    var projectId = projectIds.GetValueOrDefault(project);
                    var text = Cut(sample.Text, budget.ExampleChars, true);
                    // An existing example with the same project, text and day is reused instead of
                    // adding another.
                    var id = examples.Values.FirstOrDefault(e => e.ProjectId == projectId && e.Text == text && e.On == sample.Day)?.Id;
                    if (id is null)
                    {
                        var entry = Example(sample, budget.ExampleChars);
                        id = entry.Id;
                        evidenceExamples.Add(entry);
                    }
                    evidenceFacts.Add(new HistoryEvidenceFact("f" + (evidenceFacts.Count + 1), kind, name, projectId,
                        counts.Count, counts.Sessions.Count, counts.Days.Count, Date(counts.First), Date(counts.Last), [id]) {
                        Confidence = kind == "system" ? _explicitSystems.ContainsKey((name, project)) ? "explicit" : "inferred" : null
                    });
                }
                // A cluster asked identically in 2 to 6 chosen projects also gets a global fact,
                // which reuses the examples of its per-project facts.
                if (kind == "cluster" && group.SameCompleteRequest && group.ByProject.Count is >= 2 and <= 6 && group.ByProject.Keys.All(projectIds.ContainsKey) && evidenceFacts.Count < 80)
                {
                    var all = ImmutableArray.ToImmutableArray(evidenceFacts.Where(f => f.Kind == kind && f.Name == name).SelectMany(f => f.ExampleIds).Distinct());
                    var counts = group.Total;
                    evidenceFacts.Add(new HistoryEvidenceFact("f" + (evidenceFacts.Count + 1), kind, name, "global",
                        counts.Count, counts.Sessions.Count, counts.Days.Count, Date(counts.First), Date(counts.Last), all));
                    // "global" is added as a project id so the global fact's project resolves to a
                    // name.
                    projectNames = projectNames.SetItem("global", "Across projects");
                }
            }
            // With no counted prompts, both ends of the window are empty strings.
            var range = new HistoryDigestWindow(_total.Count == 0 ? "" : Date(_total.First), _total.Count == 0 ? "" : Date(_total.Last));
            var totals = new HistoryDigestTotals(_total.Count, _total.Sessions.Count, _projects.Values.Count(p => p.Identity.IsProject), _total.Days.Count, _claude, _codex);
            var digest = new HistoryDigestModel(
                range,
                _letters > 0 && _cyrillic > 0.30 * _letters ? "ru" : "en",
                totals, projects, systems, hosts, clusterEntries, openers, decisions, sequences) { Facts = evidenceFacts.ToImmutable(), EvidenceExamples = evidenceExamples.ToImmutable() };
            // Facts are dropped from the end until the compact model, with its examples cut to the
            // shrunk length, fits the shrunk total. This mirrors the compact fallback used by
            // Shrink.
            var retryBudget = HistoryDigestBudget.Default.Shrink();
            var m = CompactModel(digest);
            while (!m.Facts.IsEmpty)
            {
                var candidate = m.Facts.SelectMany(f => f.ExampleIds).Distinct()
                    .Select(id => { var e = examples[id]; return new HistoryDigestEntry(e.Id, e.ProjectId, Date(e.On), Cut(e.Text, retryBudget.ExampleChars, true)); })
                    .ToImmutableArray();
                if (JsonSerializer.Serialize(m with { EvidenceExamples = candidate }, Json).Length <= retryBudget.TotalChars)
                    break;
                m = m with { Facts = m.Facts[..^1] };
            }
            digest = digest with { Facts = m.Facts };
            // The final budget never exceeds the default total, whatever the caller passes.
            return Fit(digest, examples.ToImmutable(), projectNames, Math.Min(budget.TotalChars, HistoryDigestBudget.Default.TotalChars), _partial);
        }
    }

    /// <summary>Shrinks a digest to the reduced default budget: no openers, one shortened example per cluster, and the compact model when that is still too large or not smaller.</summary>
    internal static HistoryDigest Shrink(HistoryDigest digest)
    {
        // Shortened example texts are shared by the clusters and the evidence below, so the two
        // stay consistent.
        var shrunk = HistoryDigestBudget.Default.Shrink();
        // Only the example texts are shortened; patterns stay as they are.
        var examples = digest.Examples.ToImmutableDictionary(k => k.Key, k => k.Value with { Text = Cut(k.Value.Text, shrunk.ExampleChars, ellipsis: true) });
        var shrinkDigest = digest.Model with
        {
            Openers = [],
            Clusters = [.. digest.Model.Clusters.Select(c => c with
            {
                Examples = [.. c.Examples.Take(1).Select(e => e with { Text = examples[e.Id].Text })],
            })],
        };
        // First tries the lighter digest within 40,000 characters, accepting it only if it is
        // shorter than the original and within the shrunk total.
        var compact = Fit(shrinkDigest, examples, digest.ProjectNames, 40_000, digest.PartialCoverage);
        if (compact.Text.Length < digest.Text.Length && compact.Text.Length <= shrunk.TotalChars)
            return compact;
        // Otherwise falls back to the compact model at the shrunk total.
        return Fit(CompactModel(shrinkDigest), examples, digest.ProjectNames, shrunk.TotalChars, digest.PartialCoverage);
    }

    /// <summary>Serialises the model with the examples its facts refer to, dropping sections least important first until it fits the character budget; throws when even the totals do not fit.</summary>
    private static HistoryDigest Fit(HistoryDigestModel model, ImmutableDictionary<string, HistoryExample> examples, ImmutableDictionary<string, string> names, int chars, bool partial)
    {
        while (true)
        {
            // Examples already shown under clusters or openers are not repeated; each other
            // example a fact refers to is added once as evidence.
            var entries = model.Clusters.SelectMany(c => c.Examples).Concat(model.Openers).ToDictionary(e => e.Id);
            var evidence = ImmutableArray.CreateBuilder<HistoryDigestEntry>();
            foreach (var id in model.Facts.SelectMany(f => f.ExampleIds).Distinct())
            {
                if (entries.ContainsKey(id)) continue;
                var example = examples[id];
                var entry = new HistoryDigestEntry(id, example.ProjectId, Date(example.On), example.Text);
                evidence.Add(entry);
                entries[id] = entry;
            }
            model = model with { EvidenceExamples = evidence.ToImmutable() };
            var text = JsonSerializer.Serialize(model, Json);
            // The returned examples are only those present in the text, with their text as shown.
            if (text.Length <= chars)
                return new HistoryDigest(text, model, entries.ToImmutableDictionary(k => k.Key, k => examples[k.Key] with { Text = k.Value.Text }), names) { PartialCoverage = partial };
            // Drops in this order: halve the openers (5, 2, 1, 0), cut clusters to one example,
            // and drop the last cluster together with its facts. Then facts, sequences, decisions,
            // systems, hosts and projects are removed one at a time from the end.
            if (model.Openers.Length > 0)
                model = model with { Openers = model.Openers[..(model.Openers.Length / 2)] };
            else if (model.Clusters.Any(c => c.Examples.Length > 1))
                model = model with { Clusters = [.. model.Clusters.Select(c => c with { Examples = [.. c.Examples.Take(1)] })] };
            else if (model.Clusters.Length > 0)
            { var removed = model.Clusters[^1]; model = model with { Clusters = model.Clusters[..^1], Facts = [.. model.Facts.Where(f => f.Kind != "cluster" || f.Name != removed.Pattern)] }; }
            else if (model.Facts.Length > 0)
                model = model with { Facts = model.Facts[..^1] };
            else if (model.Sequences.Length > 0)
                model = model with { Sequences = model.Sequences[..^1] };
            else if (model.Decisions.Length > 0)
                model = model with { Decisions = model.Decisions[..^1] };
            else if (model.Systems.Length > 0)
                model = model with { Systems = model.Systems[..^1] };
            else if (model.Hosts.Length > 0)
                model = model with { Hosts = model.Hosts[..^1] };
            else if (model.Projects.Length > 0)
                model = model with { Projects = model.Projects[..^1] };
            else break;
        }
        // Reached only when every droppable section is empty and the text is still too long.
        throw new ArgumentOutOfRangeException(nameof(chars), "The budget cannot hold even the digest totals.");
    }

    /// <summary>Keeps totals, facts and projects without their command and prefix lists; every other section is emptied.</summary>
    private static HistoryDigestModel CompactModel(HistoryDigestModel m) => m with
    {
        Openers = [], Decisions = [], Hosts = [],
        Clusters = [], Sequences = [], Systems = [],
        Projects = [.. m.Projects.Select(p => p with { Commands = [], IssuePrefixes = [] })],
    };
}
