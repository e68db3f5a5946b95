using System.Collections.Immutable;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Turns reviewed historical prompts into the exact <see cref="HistoryDigestModel"/> a generation
/// model is shown — and which is <i>all</i> it is shown.
/// <para>
/// Every number below is a deterministic function of its input: the same prompts produce a
/// byte-identical model on every run, on every machine. Nothing calls a model, reads a clock, or
/// enumerates a directory. The caller supplies the prompts, the project registry, the budget, and
/// the time zone; this type supplies the rest.
/// </para>
/// </summary>
public static partial class HistoryDigestBuilder
{
    /// <summary>Characters of normalised text kept when comparing two prompts for wording.</summary>
    public const int PatternChars = 120;

    /// <summary>Token shingle similarity at or above which two clusters are merged.</summary>
    public const double MergeSimilarity = 0.6;

    /// <summary>Minimum mentions for a cluster to reach the model at all.</summary>
    public const int MinClusterHits = 3;

    /// <summary>Minimum distinct sessions for a cluster to reach the model at all.</summary>
    public const int MinClusterSessions = 2;

    /// <summary>Minimum distinct days for a cluster to reach the model at all.</summary>
    public const int MinClusterDays = 2;

    /// <summary>Minimum distinct days a clock time must repeat over before it is reported.</summary>
    public const int TimePatternMinDays = 4;

    /// <summary>Share of a wording's mentions its clock time must cover to be reported.</summary>
    public const double TimePatternShare = 0.6;

    /// <summary>Minutes a clock time may spread over and still count as one.</summary>
    public const int TimePatternMinutes = 90;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // Compact on purpose: this is the model's context, and whitespace is characters.
        WriteIndented = false,
    };

    /// <summary>
    /// Host names that identify a vendor named in <see cref="HistorySignals.SystemNames"/>.
    /// </summary>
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

    private static readonly string[] Placeholders =
        ["<KEY>", "<N>", "<URL>", "<PATH>", "<SHA>", "<PASTE>"];

    /// <summary>
    /// Observes, clusters and renders. The result shares no state with its inputs.
    /// </summary>
    /// <param name="prompts">Reviewed historical prompts, in any order.</param>
    /// <param name="projectOf">Resolves an agent-recorded path to the shared registry's identity.</param>
    /// <param name="budget">Size limits for the rendered digest.</param>
    /// <param name="zone">
    /// The time zone days (and the clock times <i>behind</i> the time patterns) are local to —
    /// always supplied by the caller, so the model's bytes do not depend on the machine's settings.
    /// </param>
    /// <param name="homeDirectory">The caller's home directory, so <c>~/…</c> is evidence too.</param>
    public static HistoryDigest Build(
        IReadOnlyList<HistoryPrompt> prompts,
        Func<HistoryPrompt, ProjectIdentity> projectOf,
        HistoryDigestBudget budget,
        TimeZoneInfo zone,
        string? homeDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(projectOf);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(zone);

        // Observation, clustering and language detection happen once here. Retries only re-render
        // from this shared analysis.
        var analysis = new Analysis(Observe(prompts, projectOf, zone, homeDirectory));
        var tightened = budget;

        // Up to 25 renders. Each retry re-renders the same analysis under a tighter budget, but
        // the size check always uses the caller's original TotalChars. Rendering stops at the
        // first fit, at the budget floor, or on the last attempt, so the result can still exceed
        // TotalChars.
        for (var attempt = 0; attempt <= 24; attempt++)
        {
            var (model, examples, names) = analysis.Render(tightened);
            var rendered = JsonSerializer.Serialize(model, Json);

            // The last attempt returns even when oversized, so the loop always returns and the
            // throw after it is never reached.
            if (rendered.Length <= budget.TotalChars || tightened.IsFloor || attempt == 24)
            {
                return new HistoryDigest(rendered, model, examples, names);
            }

            tightened = tightened.Tighter();
        }

        throw new InvalidOperationException("Unreachable: the final retry always renders.");
    }

    private static List<Observation> Observe(
        IReadOnlyList<HistoryPrompt> prompts,
        Func<HistoryPrompt, ProjectIdentity> projectOf,
        TimeZoneInfo zone,
        string? home)
    {
        // Blank and agent-injected prompts are dropped; the rest are put in a stable order so the
        // result does not depend on the order the caller supplied them in.
        var ordered = prompts
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Text))
            .Where(p => !HistorySignals.IsAgentInjected(p.Text))
            .OrderBy(p => p.At)
            .ThenBy(p => p.Source, StringComparer.Ordinal)
            .ThenBy(p => p.SessionId, StringComparer.Ordinal)
            .ThenBy(p => p.Text, StringComparer.Ordinal)
            .ThenBy(p => p.ProjectPath ?? "", StringComparer.Ordinal)
            .ToList();

        var observations = new List<Observation>(ordered.Count);
        var seenSessions = new HashSet<string>(StringComparer.Ordinal);
        var redactions = new Dictionary<string, RedactedText>(StringComparer.Ordinal);

        for (var index = 0; index < ordered.Count; index++)
        {
            var prompt = ordered[index];
            // The local wall-clock time in the supplied zone. Both Day and the time-of-day habits
            // derive from it, never from the machine's zone.
            var local = TimeZoneInfo.ConvertTime(prompt.At, zone).DateTime;
            var day = DateOnly.FromDateTime(local);

            // A transcript that lost its session id is bucketed by project and day instead.
            var session = prompt.SessionId.Length > 0
                ? prompt.Source + ":" + prompt.SessionId
                : prompt.Source + ":" + prompt.ProjectPath + ":" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var signals = HistorySignals.Of(prompt.Text);

            // The same wording recurs across sessions and projects, so one prompt is redacted once
            // and re-read — rather than walking every pattern again for each ingestion source.
            if (!redactions.TryGetValue(prompt.Text, out var redacted))
            {
                // Keyed by raw text alone, which is sound because home is fixed for the whole
                // call.
                redactions.Add(prompt.Text, redacted = HistoryRedactor.Redact(prompt.Text, home));
            }

            observations.Add(new Observation(
                Index: index,
                Prompt: prompt,
                Signals: signals,
                Redacted: redacted,
                Project: projectOf(prompt),
                Session: session,
                Day: day,
                Local: local,
                Pattern: PatternOf(redacted, signals))
            {
                IsOpener = seenSessions.Add(session),
            });
        }

        return observations;
    }

    /// <summary>
    /// The wording two prompts are compared on, or <c>null</c> when they cannot be specific —
    /// a yes/no, an options list, a scrap too short to locate.
    /// </summary>
    private static string? PatternOf(RedactedText redacted, PromptSignals signals)
    {
        // Replies carrying a decision, and text not usable as an example, never get a pattern.
        // They are left out of clusters and openers; decisions are counted separately.
        if (signals.Decision is not null || !redacted.UsableAsExample)
        {
            return null;
        }

        // A command <i>is</i> a pattern. Its arguments are not a stable identity: `pm ABC-1
        // --dry-run` and `pm ABC-2 --dry-run` are the same habit.
        if (signals.Command is { } command)
        {
            if (HistorySignals.IsBuiltInCommand(command))
            {
                return null; // noise, not a route — `/clear`, `/model`, …
            }

            // A command with no arguments is its own pattern. With arguments it falls through and
            // is compared on normalised wording like any other prompt.
            if (!signals.CommandHasArguments)
            {
                return command;
            }
        }

        var normalised = Normalise(redacted.Text);
        // At least three letters are needed, so a scrap of digits or symbols never becomes a
        // pattern.
        return normalised.Count(char.IsLetter) >= 3 ? normalised : null;
    }

    /// <summary>
    /// Lowercased, placeholder-folded and truncated — fit to be compared and to be shown. Clusters
    /// group on this, so prompts differing only in a key or number are one pattern.
    /// </summary>
    public static string Normalise(string? text)
    {
        // Bound the work before the regex passes: a pasted stack trace is thousands of
        // characters, and the leading ones are enough context to compare.
        var prepared = (text ?? "").Length <= MaxNormalisedInput
            ? text ?? ""
            : text![..MaxNormalisedInput];

        // Paste markers are replaced first, so their bracketed text is never seen by the URL, path
        // or number passes.
        var value = PasteMarker().Replace(prepared, " <PASTE> ");
        value = UrlText().Replace(value, " <URL> ");
        // This must run before lowering and before the number pass. IssueKeyText needs upper case,
        // and the number pass would otherwise turn "ABC-12" into "ABC-<N>". A match is folded only
        // when HistorySignals also accepts it as a key; otherwise the text is kept as is.
        value = IssueKeyText().Replace(value, match => HistorySignals.IssueKeysOf(match.Value).Length > 0 ? "<KEY>" : match.Value);
        value = PathText().Replace(value, " <PATH> ");
        // The sha pass runs before the number pass, so a hex run that mixes digits and letters is
        // folded whole, not split into <N> fragments.
        value = ShaText().Replace(value, match =>
            match.Value.Any(char.IsDigit) && match.Value.Any(char.IsLetter) ? "<SHA>" : match.Value);
        // Any digit run, including ones joined by dots or commas such as "1.2.3" or "1,000",
        // becomes one <N>.
        value = NumberText().Replace(value, "<N>");
        value = value.ToLowerInvariant();

        foreach (var placeholder in Placeholders)
        {
            // ToLowerInvariant has just lowered the placeholders too (e.g. "<key>"). This restores
            // their upper-case form so TokenText's <[A-Z]+> still reads each one as a single
            // token.
            value = value.Replace(placeholder.ToLowerInvariant(), placeholder, StringComparison.Ordinal);
        }

        value = Whitespace().Replace(value, " ").Trim();
        return Cut(value, PatternChars, ellipsis: false);
    }

    private static List<Cluster> ClusterAll(List<Observation> all)
    {
        // Count identical wordings first: a handful of habits clusters thousands of prompts.
        var groups = all
            .Where(o => o.Pattern is not null)
            .GroupBy(o => o.Pattern!, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal);

        var byLead = new Dictionary<string, List<Cluster>>(StringComparer.Ordinal);
        var clusters = new List<Cluster>();

        foreach (var group in groups)
        {
            var tokens = Tokens(group.Key);
            var shingles = Shingles(tokens);
            // An empty token list gets the lead "", so all such patterns share one bucket.
            var lead = tokens.Count > 0 ? tokens[0] : "";

            if (!byLead.TryGetValue(lead, out var bucket))
            {
                byLead[lead] = bucket = [];
            }

            // Only clusters that share the first token can merge. Within that bucket a group joins
            // the first cluster, in creation order, that reaches the similarity threshold. Groups
            // arrive most frequent first, so each cluster's Pattern is its most repeated exact
            // wording.
            var target = bucket.FirstOrDefault(c => Jaccard(shingles, c.Shingles) >= MergeSimilarity);
            if (target is null)
            {
                target = new Cluster(group.Key, shingles);
                bucket.Add(target);
                clusters.Add(target);
            }

            target.Members.AddRange(group);
        }

        // Thresholds are applied after merging, so a cluster qualifies on its combined members. A
        // wording rare on its own can still reach the model through a cluster it joined.
        return clusters
            .Where(c => c.Members.Count >= MinClusterHits && c.Sessions >= MinClusterSessions && c.Days >= MinClusterDays)
            .OrderByDescending(c => c.Members.Count)
            .ThenByDescending(c => c.Sessions)
            .ThenByDescending(c => c.Days)
            .ThenBy(c => c.Pattern, StringComparer.Ordinal)
            .ToList();
    }

    private static List<string> Tokens(string pattern) =>
        TokenText().Matches(pattern).Select(m => m.Value).ToList();

    private static HashSet<string> Shingles(List<string> tokens)
    {
        // Placeholders are part of the wording; they are what lets two prompts about the same
        // ticket cluster together despite the key differing between them.
        var shingles = new HashSet<string>(StringComparer.Ordinal);

        // Under three tokens the whole wording is the single shingle. Two such short patterns then
        // score 1 only when identical and 0 otherwise.
        if (tokens.Count < 3)
        {
            shingles.Add(string.Join(' ', tokens));
            return shingles;
        }

        for (var start = 0; start + 3 <= tokens.Count; start++)
        {
            shingles.Add(tokens[start] + " " + tokens[start + 1] + " " + tokens[start + 2]);
        }

        return shingles;
    }

    private static double Jaccard(HashSet<string> left, HashSet<string> right)
    {
        if (left.Count == 0 && right.Count == 0)
        {
            return 1;
        }

        var common = left.Count(right.Contains);
        // Intersection over union. For example {a b c, b c d} against {b c d, c d e} share 1 of 3,
        // giving 0.33, below MergeSimilarity. Sets sharing 3 of 4 give 0.75 and merge.
        return (double)common / (left.Count + right.Count - common);
    }

    /// <summary>
    /// A clock time the habit repeats at, or <c>null</c> when no single time anchors it.
    /// A wording used every day at 09:15 is a routine; one used across the working day is not.
    /// </summary>
    private static string? Typical(List<Observation> members)
    {
        if (members.Select(m => m.Day).Distinct().Count() < TimePatternMinDays)
        {
            return null;
        }

        var sorted = members.OrderBy(m => m.Local.TimeOfDay).ThenBy(m => m.Index).ToList();
        static int MinuteOf(Observation observation) =>
            observation.Local.Hour * 60 + observation.Local.Minute;

        // Earliest window that holds the most mentions. Anchored at its first mention, so a slow
        // drift cannot keep one window open across the whole day.
        var start = 0;
        var length = 0;
        for (var from = 0; from < sorted.Count; from++)
        {
            var to = from;
            // A window holds every mention within TimePatternMinutes of its first one, end
            // inclusive. At the default 90 a window starting at 09:00 takes everything up to
            // 10:30.
            while (to < sorted.Count && MinuteOf(sorted[to]) - MinuteOf(sorted[from]) <= TimePatternMinutes)
            {
                to++;
            }

            // A strict comparison, so among equally full windows the earliest one wins.
            if (to - from > length)
            {
                start = from;
                length = to - from;
            }
        }

        var window = sorted.GetRange(start, length);
        // Two tests. The window must cover at least TimePatternShare of all mentions, so 6 of 10
        // at the default 0.6. Its own mentions must also fall on TimePatternMinDays distinct days;
        // the member-level day check above is not enough on its own.
        if (length < TimePatternShare * members.Count || window.Select(m => m.Day).Distinct().Count() < TimePatternMinDays)
        {
            return null;
        }

        var minutes = window.Select(MinuteOf).ToList();
        // For an even count this takes the upper of the two middle minutes, not an average.
        var median = minutes[minutes.Count / 2];

        // Rounded to the nearest five minutes, wrapping past midnight.
        median = ((int)Math.Round(median / 5d, MidpointRounding.AwayFromZero) * 5) % (24 * 60);

        var clock = $"~{median / 60:00}:{median % 60:00}";
        var days = window.Select(m => m.Local.DayOfWeek).Distinct().ToList();
        var weekdays = days.All(d => d is >= DayOfWeek.Monday and <= DayOfWeek.Friday);
        var weekend = days.All(d => d is DayOfWeek.Sunday or DayOfWeek.Saturday);
        // One weekday gives its invariant abbreviation, such as "Mon". Otherwise the text is
        // "Mon–Fri", "Sat–Sun" or "daily". "daily" means a mix of weekdays and weekend days, not
        // necessarily all seven.
        var span = days.Count == 1
            ? CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(days[0])
            : weekdays ? "Mon–Fri" : weekend ? "Sat–Sun" : "daily";
        return span + " " + clock;
    }

    /// <summary>
    /// The stakeholder's main language, decided by counting letters rather than sniffing phrases:
    /// Russian once more than 30% of the letters are Cyrillic, English otherwise.
    /// </summary>
    private static string LanguageOf(List<Observation> all)
    {
        long letters = 0, cyrillic = 0;
        foreach (var observation in all)
        {
            var text = observation.Prompt.Text;
            // Only the first 2,000 characters of each prompt are counted, so one long paste cannot
            // outweigh the rest of the history.
            for (var at = 0; at < Math.Min(text.Length, 2_000); at++)
            {
                var c = text[at];
                if (!char.IsLetter(c))
                {
                    continue;
                }

                letters++;
                // U+0400–U+04FF is the basic Cyrillic block. Letters in the supplementary Cyrillic
                // ranges count as letters but not as Cyrillic.
                if (c is >= '\u0400' and <= '\u04FF')
                {
                    cyrillic++;
                }
            }
        }

        // An empty history, or one with no letters at all, yields "en".
        return letters > 0 && cyrillic > 0.3 * letters ? "ru" : "en";
    }

    private static string Date(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Truncates to at most <paramref name="max"/> characters, never splitting a surrogate pair and
    /// never leaving a dangling high surrogate for the serializer to mangle.
    /// </summary>
    private static string Cut(string text, int max, bool ellipsis)
    {
        if (text.Length <= max)
        {
            return text;
        }

        // With an ellipsis the limit includes it. For max 5, four characters plus "…" give five.
        var takeTo = ellipsis ? Math.Max(0, max - 1) : max;
        // Stepping back one character keeps a high surrogate from ending the cut without its low
        // half.
        if (takeTo > 0 && char.IsHighSurrogate(text[takeTo - 1]))
        {
            takeTo--; // never leave a broken pair behind
        }

        // TrimEnd can shorten the head further, so the result may be shorter than the limit.
        var head = text[..takeTo].TrimEnd();
        return ellipsis ? head + "…" : head;
    }

    [GeneratedRegex(@"\[(?:Pasted text|Pasted image|Image)[^\]]{0,40}\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PasteMarker();

    [GeneratedRegex(@"(?i)\b[a-z][a-z0-9+.\-]{1,15}://\S+", RegexOptions.CultureInvariant)]
    private static partial Regex UrlText();

    [GeneratedRegex(@"\b[A-Z][A-Z0-9]{1,9}-\d{1,6}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IssueKeyText();

    [GeneratedRegex(
        @"(?:(?<![\w.])~|(?<![\w.~])(?=/[\w.\-]))(?:/[\w.\-@]+){2,}/?" + "|" + @"\b[A-Za-z]:\\[^\s""']+",
        RegexOptions.CultureInvariant)]
    private static partial Regex PathText();

    // A commit sha is 7–40 hex characters; only runs that mix digits and letters are folded, so
    // a plain number is left for the number pass and a word like «deadbeef» stays readable.
    [GeneratedRegex(@"\b[0-9a-f]{7,40}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ShaText();

    [GeneratedRegex(@"\d+(?:[.,]\d+)*", RegexOptions.CultureInvariant)]
    private static partial Regex NumberText();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"<[A-Z]+>|[\p{L}\p{N}_]+", RegexOptions.CultureInvariant)]
    private static partial Regex TokenText();

    /// <summary>Longest prefix that is normalised at all; bounds the work on pasted walls of text.</summary>
    private const int MaxNormalisedInput = 600;

    private const int MaxCommandsPerProject = 8;
    private const int MaxPrefixesPerProject = 6;
    private const int MaxProjectsPerItem = 6;
    private const int MaxHostsPerSystem = 3;

    /// <summary>One prompt with every signal and bucket derived from it, once.</summary>
    private sealed record Observation(
        int Index,
        HistoryPrompt Prompt,
        PromptSignals Signals,
        RedactedText Redacted,
        ProjectIdentity Project,
        string Session,
        DateOnly Day,
        DateTime Local,
        string? Pattern)
    {
        public bool IsOpener { get; set; }
    }

    private sealed class Cluster
    {
        public Cluster(string pattern, HashSet<string> shingles)
        {
            Pattern = pattern;
            Shingles = shingles;
        }

        public string Pattern { get; }

        public HashSet<string> Shingles { get; }

        public List<Observation> Members { get; } = [];

        public int Sessions => Members.Select(m => m.Session).Distinct(StringComparer.Ordinal).Count();

        public int Days => Members.Select(m => m.Day).Distinct().Count();
    }

    /// <summary>Everything expensive, computed once and shared by the render and its retries.</summary>
    private sealed class Analysis
    {
        private readonly List<Observation> _all;
        private readonly List<(ProjectIdentity Project, List<Observation> Members)> _projects;
        private readonly List<Cluster> _clusters;
        private readonly string _language;

        public Analysis(List<Observation> all)
        {
            _all = all;
            _projects = all
                .Where(o => o.Project is not null)
                .GroupBy(o => o.Project.Key, StringComparer.Ordinal)
                .Select(g => (Project: g.First().Project, Members: g.ToList()))
                .OrderByDescending(p => p.Members.Count)
                .ThenBy(p => p.Project.Name, StringComparer.Ordinal)
                .ThenBy(p => p.Project.Key, StringComparer.Ordinal)
                .ToList();
            _clusters = ClusterAll(all);
            _language = LanguageOf(all);
        }

        public (HistoryDigestModel Model, ImmutableDictionary<string, HistoryExample> Examples, ImmutableDictionary<string, string> Names) Render(HistoryDigestBudget budget)
        {
            var ids = new Dictionary<string, string>(StringComparer.Ordinal);
            var names = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);

            foreach (var (project, _) in _projects.Take(budget.Projects))
            {
                // Ids follow project rank, so p1 is the project with the most prompts. Only the
                // first budget.Projects get an id. Examples, systems, decisions and clusters in
                // any other project carry no project id.
                var id = "p" + (ids.Count + 1).ToString(CultureInfo.InvariantCulture);
                ids[project.Key] = id;
                names[id] = project.Name;
            }

            var examples = ImmutableDictionary.CreateBuilder<string, HistoryExample>(StringComparer.Ordinal);

            // Rendered in rank order, so id pN matches the Nth entry.
            var projects = _projects.Take(budget.Projects).Select(p => ProjectEntry(ids[p.Project.Key], p.Project, p.Members)).ToImmutableArray();
            var systems = Systems(o => o.Project is not null && ids.TryGetValue(o.Project.Key, out var idValue) ? idValue : null);
            var hosts = Hosts(budget.Hosts);

            var clusters = ImmutableArray.CreateBuilder<HistoryDigestCluster>();
            foreach (var cluster in _clusters.Take(budget.Clusters))
            {
                var picked = PickExamples(cluster.Members, budget.ExamplesPerCluster);
                var entries = picked.Select(o => Example(o, budget.ExampleChars)).ToImmutableArray();

                clusters.Add(new HistoryDigestCluster(
                    Id: "c" + (clusters.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Pattern: cluster.Pattern,
                    Count: cluster.Members.Count,
                    Sessions: cluster.Sessions,
                    Days: cluster.Days,
                    Projects: TopProjects(cluster.Members, o => o.Project is not null && ids.TryGetValue(o.Project.Key, out var id) ? id : null),
                    Opener: Math.Round(cluster.Members.Count(m => m.IsOpener) / (double)cluster.Members.Count, 2),
                    Strength: HistoryStrength.Of(cluster.Sessions, cluster.Days),
                    TypicalStart: Typical(cluster.Members),
                    Examples: entries));
            }

            // Openers, most recent first, bounded per project and overall, one per wording.
            var openerExamples = ImmutableArray.CreateBuilder<HistoryDigestEntry>();
            var perProject = new Dictionary<string, int>(StringComparer.Ordinal);
            var seenSubstance = new HashSet<string>(StringComparer.Ordinal);

            // Most recent first by Index. The overall cap is checked before the per-project cap
            // and the wording check.
            foreach (var observation in _all.Where(o => o.IsOpener && o.Pattern is not null).OrderByDescending(o => o.Index))
            {
                if (openerExamples.Count >= budget.Openers)
                {
                    break;
                }

                // Prompts with no project share the "" bucket and its per-project cap.
                var project = observation.Project?.Key ?? "";
                if (perProject.GetValueOrDefault(project) >= budget.OpenersPerProject)
                {
                    continue;
                }

                // Deduplicated on Pattern rather than raw text, so reworded numbers or keys count
                // as the same opener.
                if (!observation.Redacted.UsableAsExample || !seenSubstance.Add(observation.Pattern!))
                {
                    continue;
                }

                perProject[project] = perProject.GetValueOrDefault(project) + 1;
                openerExamples.Add(Example(observation, budget.OpenerChars));
            }

            // An empty history renders an empty window rather than failing on Min/Max.
            var first = _all.Count == 0 ? "" : Date(_all.Min(o => o.Day));
            var last = _all.Count == 0 ? "" : Date(_all.Max(o => o.Day));

            var totals = new HistoryDigestTotals(
                Prompts: _all.Count,
                Sessions: _all.Select(o => o.Session).Distinct(StringComparer.Ordinal).Count(),
                Projects: _projects.Count(p => p.Project.IsProject),
                Days: _all.Select(o => o.Day).Distinct().Count(),
                Claude: _all.Count(o => o.Prompt.Source is "claude"),
                Codex: _all.Count(o => o.Prompt.Source is "codex"));

            var model = new HistoryDigestModel(
                Window: new HistoryDigestWindow(first, last),
                Language: _language,
                Totals: totals,
                Projects: projects,
                Systems: systems,
                Hosts: hosts,
                Clusters: clusters.ToImmutable(),
                Openers: openerExamples.ToImmutable(),
                Decisions: Decisions(budget.Decisions, o => o.Project is not null && ids.TryGetValue(o.Project.Key, out var id) ? id : null),
                Sequences: Sequences(budget.Sequences));

            return (model, examples.ToImmutable(), names.ToImmutable());

            HistoryDigestEntry Example(Observation o, int maxChars)
            {
                // Example ids are numbered across the whole render. Cluster examples are made
                // first, so they take the low numbers and opener ids follow on. A retry renumbers
                // from e1.
                var id = "e" + (examples.Count + 1).ToString(CultureInfo.InvariantCulture);
                var text = Cut(Whitespace().Replace(o.Redacted.Text, " ").Trim(), maxChars, ellipsis: true);
                var key = o.Project is not null && ids.TryGetValue(o.Project.Key, out var projectId) ? projectId : null;

                examples[id] = new HistoryExample(
                    Id: id,
                    Text: text,
                    ProjectId: key,
                    Project: key is null ? null : names[key],
                    Source: o.Prompt.Source,
                    Day: o.Day);

                return new HistoryDigestEntry(id, key, Date(o.Day), text);
            }
        }

        private static HistoryDigestProject ProjectEntry(
            string id,
            ProjectIdentity project,
            List<Observation> members)
        {
            // Only workflow commands count, grouped by exact command name; the most used come
            // first, ties by name.
            var commands = ImmutableArray.ToImmutableArray(members
                .Where(o => o.Signals.HasWorkflowCommand)
                .GroupBy(o => o.Signals.Command!, StringComparer.Ordinal)
                .Select(g => new HistoryDigestCount(g.Key, g.Count()))
                .OrderByDescending(c => c.Count)
                .ThenBy(c => c.Name, StringComparer.Ordinal)
                .Take(MaxCommandsPerProject));

            var prefixes = ImmutableArray.ToImmutableArray(members
                .SelectMany(o => o.Signals.IssueKeys.Select(key => (Key: key, Observation: o)))
                .GroupBy(x => HistorySignals.PrefixOf(x.Key), StringComparer.Ordinal)
                .Select(g =>
                {
                    // A prompt naming several keys with the same prefix counts once in Mentions,
                    // though each key still counts in Keys.
                    var observations = g.Select(x => x.Observation).Distinct().ToList();
                    var sessions = observations.Select(o => o.Session).Distinct(StringComparer.Ordinal).Count();
                    var days = observations.Select(o => o.Day).Distinct().Count();
                    // The sample is the most mentioned key of the prefix, ties broken by the most
                    // recent mention, then ordinally.
                    var sample = g.GroupBy(x => x.Key, StringComparer.Ordinal)
                        .OrderByDescending(k => k.Count())
                        .ThenByDescending(k => k.Max(x => x.Observation.Index))
                        .ThenBy(k => k.Key, StringComparer.Ordinal)
                        .First().Key;

                    return new HistoryDigestIssuePrefix(
                        Prefix: g.Key,
                        Keys: g.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count(),
                        Mentions: observations.Count,
                        Sessions: sessions,
                        Strength: HistoryStrength.Of(sessions, days),
                        Example: sample);
                })
                .OrderByDescending(p => p.Mentions)
                .ThenBy(p => p.Prefix, StringComparer.Ordinal)
                .Take(MaxPrefixesPerProject));

            return new HistoryDigestProject(
                Id: id,
                Name: project.Name,
                Group: project.Group,
                Scope: project.Scope.ToString().ToLowerInvariant(),
                Prompts: members.Count,
                Sessions: members.Select(o => o.Session).Distinct(StringComparer.Ordinal).Count(),
                Last: Date(members.Max(o => o.Day)),
                Commands: commands,
                IssuePrefixes: prefixes);
        }

        private ImmutableArray<HistoryDigestSystem> Systems(Func<Observation, string?> idOf)
        {
            var built = new List<(int Order, HistoryDigestSystem System)>();

            for (var order = 0; order < HistorySignals.SystemNames.Length; order++)
            {
                var name = HistorySignals.SystemNames[order];
                var members = _all.Where(o => o.Signals.Systems.Contains(name)).ToList();
                if (members.Count == 0)
                {
                    continue;
                }

                var sessions = members.Select(o => o.Session).Distinct(StringComparer.Ordinal).Count();
                var days = members.Select(o => o.Day).Distinct().Count();
                var hints = SystemHostHints.GetValueOrDefault(name) ?? [];

                // Hosts are drawn from every prompt, not only those naming the system. Any host
                // containing a hint for the system qualifies.
                var hosts = ImmutableArray.ToImmutableArray(_all
                    .SelectMany(o => o.Signals.Hosts)
                    .Where(h => hints.Any(hint => h.Contains(hint, StringComparison.Ordinal)))
                    .GroupBy(h => h, StringComparer.Ordinal)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Take(MaxHostsPerSystem)
                    .Select(g => g.Key));

                built.Add((order, new HistoryDigestSystem(
                    Name: name,
                    Mentions: members.Count,
                    Sessions: sessions,
                    Days: days,
                    Projects: TopProjects(members, idOf),
                    Hosts: hosts,
                    Strength: HistoryStrength.Of(sessions, days))));
            }

            // Most mentioned first. Ties keep the order of HistorySignals.SystemNames.
            return [.. built.OrderByDescending(x => x.System.Mentions).ThenBy(x => x.Order).Select(x => x.System)];
        }

        private ImmutableArray<HistoryDigestHost> Hosts(int max) =>
            [.. _all
                .SelectMany(o => o.Signals.Hosts)
                .GroupBy(h => h, StringComparer.Ordinal)
                .Select(g => new HistoryDigestHost(g.Key, g.Count()))
                .OrderByDescending(h => h.Count)
                .ThenBy(h => h.Host, StringComparer.Ordinal)
                .Take(max)];

        private ImmutableArray<HistoryDigestDecision> Decisions(int max, Func<Observation, string?> idOf)
        {
            // A reply is paired with the category of the prompt before it in the same session.
            var replies = new List<(string Pattern, string After, Observation Observation)>();

            foreach (var session in _all.GroupBy(o => o.Session, StringComparer.Ordinal))
            {
                Observation? previous = null;

                foreach (var observation in session.OrderBy(o => o.Index))
                {
                    if (observation.Signals.Decision is { } decision)
                    {
                        // A reply that opens its session pairs with "start". A previous prompt
                        // without a category pairs with "other".
                        replies.Add((decision, previous is null ? "start" : previous.Signals.Category ?? "other", observation));
                    }

                    previous = observation;
                }
            }

            return
            [
                .. replies
                    .GroupBy(x => (x.Pattern, x.After))
                    .Where(g => g.Count() >= 2)
                    .Select(g => new HistoryDigestDecision(
                        Pattern: g.Key.Pattern,
                        Count: g.Count(),
                        After: g.Key.After,
                        Projects: TopProjects(g.Select(x => x.Observation), idOf)))
                    .OrderByDescending(d => d.Count)
                    .ThenBy(d => d.Pattern, StringComparer.Ordinal)
                    .ThenBy(d => d.After, StringComparer.Ordinal)
                    .Take(max),
            ];
        }

        private ImmutableArray<HistoryDigestSequence> Sequences(int max)
        {
            var counts = new Dictionary<(string From, string To), int>();

            foreach (var session in _all.GroupBy(o => o.Session, StringComparer.Ordinal))
            {
                string? previous = null;
                foreach (var observation in session.OrderBy(o => o.Index))
                {
                    // Uncategorised prompts are skipped without clearing the previous category, so
                    // A, untagged, B still counts as A→B.
                    if (observation.Signals.Category is not { } category)
                    {
                        continue;
                    }

                    // Repeats of one category are not transitions. A→A→B counts only A→B.
                    if (previous is not null && !string.Equals(previous, category, StringComparison.Ordinal))
                    {
                        counts[(previous, category)] = counts.GetValueOrDefault((previous, category)) + 1;
                    }

                    previous = category;
                }
            }

            return
            [
                .. counts
                    .Where(p => p.Value >= 2)
                    .Select(p => new HistoryDigestSequence(p.Key.From, p.Key.To, p.Value))
                    .OrderByDescending(s => s.Count)
                    .ThenBy(s => s.From, StringComparer.Ordinal)
                    .ThenBy(s => s.To, StringComparer.Ordinal)
                    .Take(max),
            ];
        }

        /// <summary>
        /// Representative prompts spread across sessions and projects, preferring recent ones.
        /// Exact wording is deduplicated: a card full of one phrase says less than four phrases.
        /// </summary>
        private List<Observation> PickExamples(List<Observation> members, int count)
        {
            // Newest first, limited to text usable as an example.
            var usable = members.OrderByDescending(o => o.Index).Where(o => o.Redacted.UsableAsExample).ToList();

            var picked = new List<Observation>();
            var seenWording = new HashSet<string>(StringComparer.Ordinal);
            var seenProjects = new HashSet<string>(StringComparer.Ordinal);

            // Two passes. The first takes at most one prompt per project, the second fills the
            // remaining slots regardless of project. Wording stays deduplicated across both
            // passes.
            foreach (var diverseProject in new[] { true, false })
            {
                foreach (var o in usable)
                {
                    if (picked.Count >= count)
                    {
                        return picked;
                    }

                    // A prompt picked in the first pass must not be picked again in the second.
                    if (picked.Contains(o))
                    {
                        continue;
                    }

                    if (diverseProject && !seenProjects.Add(o.Project?.Key ?? ""))
                    {
                        continue;
                    }

                    if (!seenWording.Add(o.Redacted.Text))
                    {
                        continue;
                    }

                    picked.Add(o);
                }
            }

            return picked;
        }

        private static ImmutableArray<string> TopProjects(IEnumerable<Observation> observations, Func<Observation, string?> idOf) =>
            [.. observations
                .Select(idOf)
                .Where(id => id is not null)
                .GroupBy(id => id!, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => int.Parse(g.Key.AsSpan(1), CultureInfo.InvariantCulture))
                .Take(MaxProjectsPerItem)
                .Select(g => g.Key)];
    }
}
