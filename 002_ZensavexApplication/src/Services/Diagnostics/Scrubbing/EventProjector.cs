using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Turns the run's raw event lines into the report's event corpus, as the ship-time detail scrubber
/// and its validator require (**docs/INTERNALS_SHIP_LIVE_LOGS.md** §10.2): the same structured scrub as the archive (§3.2),
/// re-rendered as small self-describing lines. An event that carries a template and named fields is reconstructed by
/// rendering - every value replaced by its kind's placeholder independently, the composition the structured scrub would
/// have made - so the artefact never carries the archive's whole lines for this targeted helper to rewrite. Every line
/// the projector writes is checked again before it can ship: a line that still carries a value is replaced by a
/// counted removed line.
/// </summary>
public sealed partial class EventProjector
{
    /// <summary>A (shape, minute bucket) gets at most this many lines; the storm then collapses to one per remainder.</summary>
    public const int KeepPerShape = 3;

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // No HTML escaping: these lines are JSON for a reader, not HTML for a browser.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private ScrubContext _context;
    private ScrubProfile _profile;
    private readonly PlaceholderMap _placeholders;

    public EventProjector(ScrubContext context, PlaceholderMap? placeholders = null, ScrubProfile profile = ScrubProfile.Standard)
    {
        Stats = new ScrubStats();
        _context = context;
        _profile = profile;
        _placeholders = placeholders ?? new PlaceholderMap();
    }

    /// <summary>The run's counts (§9.6), returned through Stats rather than a parameter (§11.1).</summary>
    public ScrubStats Stats { get; }

    /// <summary>
    /// Projects one run's serialized JSON events into the report's event lines, oldest first: one self-describing JSON
    /// line per kept event, one new {"removed":...} line per event the scrubber refused, and one {"repeated":...} line
    /// at the end of each storm. Times before fromUtc or at/after toUtc are skipped (a bug report is about a period);
    /// an unreadable line is counted, never surfaced verbatim. Stats gains this call's counts.
    /// </summary>
    public IReadOnlyList<string> Project(IEnumerable<string> jsonLines, DateTimeOffset? fromUtc = null, DateTimeOffset? toUtc = null)
    {
        // 1. Parse and bound. The literal vocabulary is explored HERE, from the whole run's run-stated templates - the
        //    report's concrete form of §3.2.2's rule: a free word a template carries verbatim (a branch named in a log
        //    sentence, in the tab-match demotion event) is "an authored word" for the whole run, structured fields and
        //    messages alike. Not from command templates only - a project path in the template of a failing
        //    command names that project, exactly as in a git command. The structured scrub alone is unaffected.
        List<LogEventRecord> events = [];
        var unreadable = 0;
        foreach (var raw in jsonLines)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var record = LogEventRecord.TryParse(raw);
            if (record is null)
            {
                unreadable++;
                continue;
            }
            if (fromUtc is { } from && record.Time < from)
            {
                continue;
            }
            if (toUtc is { } to && record.Time >= to)
            {
                continue;
            }
            events.Add(record);
        }

        // The vocabulary is gathered from every event inside the window before the scrubber is
        // built, because the scrubber's context is fixed at construction. Events outside the
        // window add no words.
        HashSet<string> extraVocabulary = new(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events)
        {
            foreach (Match m in TemplateWord().Matches(LiteralTextOf(e.Template)))
            {
                extraVocabulary.Add(m.Value);
            }
        }

        var scrubber = new ReportScrubber(_context.WithVocabulary(extraVocabulary), _placeholders, _profile);
        // Unreadable lines count as both seen and removed, yet get no output line. They have no
        // trustworthy time or level to write one with.
        for (var i = 0; i < unreadable; i++)
        {
            scrubber.Stats.CountLine();
            scrubber.Stats.CountRemoved("unreadable");
        }

        // 2. Oldest first (stable for equal stamps), then 3. the storm cut.
        List<LogEventRecord> ordered = events.OrderBy(static e => e.Time).ToList();
        // Totals must cover the whole ordered list before the emit loop. The cut needs each
        // shape's final count to know where its tail begins.
        Dictionary<string, int> totals = new(StringComparer.Ordinal);
        foreach (var e in ordered)
        {
            totals[e.ShapeKey] = totals.GetValueOrDefault(e.ShapeKey) + 1;
        }

        List<string> lines = new(ordered.Count);
        Dictionary<string, int> seenByShape = new(StringComparer.Ordinal);
        foreach (var e in ordered)
        {
            var shape = e.ShapeKey;
            var seen = seenByShape.GetValueOrDefault(shape);
            seenByShape[shape] = seen + 1;
            var total = totals[shape];

            // Storm cut, counted with a 0-based "seen" per shape: the first KeepPerShape and the
            // last KeepPerShape events of a shape are kept and the middle is dropped. For example,
            // with total 10, seen 0-2 and 7-9 are kept and 3-6 are dropped. When total is 6 or
            // fewer, nothing is dropped.
            if (seen >= KeepPerShape && seen < total - KeepPerShape)
            {
                // The summary line is written once, at the last dropped event (seen 6 when total
                // is 10). It carries that event's time and a count of total - 2 * KeepPerShape,
                // which is 4 here. It therefore sits where the gap ends, just before the kept
                // tail.
                if (seen == total - KeepPerShape - 1)
                {
                    var template = scrubber.ScrubValueCore(e.Template);
                    var templateResidue = scrubber.Validator.Check(template);
                    if (templateResidue is not null)
                    {
                        var detail = "residue:" + templateResidue;
                        scrubber.Stats.CountRemoved(detail);
                        lines.Add(RemovedLine(e, detail));
                    }
                    else
                    {
                        lines.Add(RepeatedLine(template, total - 2 * KeepPerShape, e.Time));
                    }
                }
                continue;
            }

            scrubber.Stats.CountLine();
            lines.Add(ProjectOne(e, scrubber));
        }

        // Stats accumulates across calls; each Project adds only its own scrubber's counts.
        Stats.Add(scrubber.Stats);
        return lines;
    }

    // ------------------------------------------------------------------ one event -> one line (§3.2.1 render)

    private string ProjectOne(LogEventRecord e, ReportScrubber scrubber)
    {
        try
        {
            var message = Render(e, scrubber);
            List<(string Type, string Message)> exceptions = e.Exceptions
                .Select(x => (ProjectTypeName(x.Type, scrubber), scrubber.Exceptions.ScrubMessage(x.Message)))
                .ToList();
            List<string> frames = e.Frames.Select(f => ProjectFrame(f, scrubber)).ToList();

            // The message is checked first, then the exception messages, then the frames, and the
            // first residue found decides the reason. A single hit anywhere withholds the whole
            // event.
            var residue = scrubber.Validator.Check(message) ?? exceptions.Select(x => scrubber.Validator.Check(x.Message))
                .FirstOrDefault(static k => k is not null) ?? frames.Select(scrubber.Validator.Check).FirstOrDefault(static k => k is not null);
            if (residue is not null)
            {
                // Defence in depth: a value reached the shipped text that no kind-aware projection covers.
                var detail = "residue:" + residue;
                scrubber.Stats.CountRemoved(detail);
                return RemovedLine(e, detail);
            }

            return Write(w =>
            {
                w.WriteString("t", Seconds(e.Time));
                w.WriteString("l", e.Level);
                if (e.SourceContext is { } category)
                {
                    w.WriteString("sc", ProjectTypeName(category, scrubber));
                }
                w.WriteString("m", message);
                if (exceptions.Count > 0)
                {
                    w.WritePropertyName("x");
                    w.WriteStartArray();
                    foreach (var (type, text) in exceptions)
                    {
                        w.WriteStartObject();
                        w.WriteString("type", type);
                        w.WriteString("msg", text);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                if (frames.Count > 0)
                {
                    w.WritePropertyName("f");
                    w.WriteStartArray();
                    foreach (var frame in frames)
                    {
                        w.WriteStringValue(frame);
                    }
                    w.WriteEndArray();
                }
            });
        }
        catch
        {
            scrubber.Stats.CountRemoved("scrubber-error");
            return RemovedLine(e, "scrubber-error");
        }
    }

    /// <summary>Renders a message template against the scrubbed properties; unknown holes survive verbatim.</summary>
    private string Render(LogEventRecord e, ReportScrubber scrubber)
    {
        var sb = new StringBuilder(e.Template.Length + 32);
        foreach (var token in TemplateToken.Parse(e.Template))
        {
            if (token.Name is null)
            {
                sb.Append(token.Text);
                continue;
            }
            // A hole with no matching property is kept as template text, so the rendered message
            // still shows where a value was missing.
            if (!e.Properties.TryGetValue(token.Name, out var property))
            {
                sb.Append(token.Text);
                continue;
            }
            // When the template already writes '#' before the hole, the placeholder omits its own
            // '#'. "#{Number}" then renders as "#‹n›" rather than "##‹n›".
            var afterHash = sb.Length > 0 && sb[^1] == '#';
            sb.Append(ProjectValue(token.Name, property.Kind, property.Value, afterHash, scrubber));
        }
        return sb.ToString();
    }

    private string ProjectValue(string name, string kind, string? value, bool afterHash, ReportScrubber scrubber)
    {
        switch (kind)
        {
            case "n":
                if (afterHash || NumberName().IsMatch(name))
                {
                    scrubber.Stats.CountReplaced();
                    return afterHash ? "‹n›" : "#‹n›";
                }
                // A whole-value literal match takes precedence over the ID-name rule below.
                if (value is not null && scrubber.Context.Matcher.MatchWhole(value) is { } n)
                {
                    return Counted(scrubber, _placeholders.For(n.Kind, n.Value));
                }
                // An ID number identifies the same as its string form.
                if (value is not null && IdNumberKind(name) is { } kindOfNumber)
                {
                    return Counted(scrubber, _placeholders.For(kindOfNumber, value));
                }
                // Any other number ships as written; a count or a duration identifies nothing.
                return value ?? "null";
            case "ts":
            case "b":
            case "e":
                return value ?? "null";
            case "d":
                // Dates are reduced to whole seconds in UTC. A value that does not parse ships
                // only as ‹date›, never verbatim.
                return value is not null && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                    ? Seconds(d)
                    : "‹date›";
            case "g":
                scrubber.Stats.CountReplaced();
                // Kind "g" never ships raw; it is always hashed.
                return value is null ? "null" : _placeholders.HashId(value);
            case "z":
                return "null";
            case "s":
                return value is null ? "null" : ProjectString(name, value, afterHash, scrubber);
            default:
                // Any kind not handled above ships as ‹object› with none of its content.
                return "‹object›";
        }
    }

    /// <summary>ProjectString plus the rendering rules: a counted-redacting node inherits the hash position's prefix.</summary>
    internal string ProjectString(string name, string value, bool afterHash, ReportScrubber scrubber)
    {
        var trimmed = value.Trim();
        // Whitespace-only values also return unchanged, untrimmed.
        if (trimmed.Length == 0)
        {
            return value; // an empty string identifies nothing
        }

        var scrub = scrubber.Context;
        if (afterHash || NumberName().IsMatch(name))
        {
            scrubber.Stats.CountReplaced();
            // A non-digit number-named value, like an issue key, gets an Issue placeholder. Only
            // an all-digit value outside the hash position gets the "#" prefix.
            var sentinel = trimmed.All(char.IsAsciiDigit) ? "‹n›" : _placeholders.For(LiteralKind.Issue, trimmed);
            return !afterHash && trimmed.All(char.IsAsciiDigit) ? "#" + sentinel : sentinel;
        }

        // The value-shape checks run before every name-based rule. A value matched whole is
        // replaced even when it is also a vocabulary word or carries a version name.
        if (scrub.Matcher.MatchWhole(trimmed) is { } whole)
        {
            return Counted(scrubber, _placeholders.For(whole.Kind, whole.Value));
        }
        // This runs after MatchWhole so that a known literal is never passed through merely
        // because it is an authored word.
        if (scrub.IsVocabulary(trimmed) || ReportScrubber.IsPlaceholderOrId(trimmed))
        {
            // An authored fixed word of the allowlist (a status, a stage name) or a placeholder already made, not a project's own token.
            return value;
        }
        if (VersionName().IsMatch(name) && SemVer().IsMatch(trimmed))
        {
            return value; // app and SDK versions are the first thing a bug report needs
        }

        if (NumericLike().IsMatch(trimmed))
        {
            // An all-digit string under a login, owner or issue name is an ID and is mapped to
            // that kind's placeholder.
            if (trimmed.All(char.IsAsciiDigit) && IdNumberKind(name) is { } idKind)
            {
                return Counted(scrubber, _placeholders.For(idKind, trimmed));
            }
            // A number-shaped string still goes through the structured scrub.
            var numericMasked = scrubber.ScrubValueCore(value);
            if (!string.Equals(numericMasked, value, StringComparison.Ordinal))
            {
                scrubber.Stats.CountReplaced();
            }
            return numericMasked;
        }
        if (Guid.TryParse(trimmed, out _))
        {
            return Counted(scrubber, _placeholders.HashId(trimmed));
        }
        if (ReportScrubber.IsMixedHex(trimmed, 7))
        {
            // Full-length SHA-1 (40) and SHA-256 (64) hex all map to one ‹sha› marker. Shorter
            // mixed hex of at least 7 characters is hashed per value.
            return Counted(scrubber, trimmed.Length is 40 or 64 ? "‹sha›" : _placeholders.HashId(trimmed));
        }

        // The name rules below match on suffix and the first match wins. The order of these checks
        // decides the kind for a name that fits several of them.
        if (PathName().IsMatch(name))
        {
            return MaskPathValue(value, scrubber);
        }
        if (UrlName().IsMatch(name))
        {
            return MaskUrlValue(value, scrubber);
        }
        if (RemoteName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.For(LiteralKind.Remote, trimmed));
        }
        if (BranchName().IsMatch(name))
        {
            return MaskBranch(trimmed, scrubber);
        }
        if (ErrorName().IsMatch(name))
        {
            return scrubber.Exceptions.ScrubMessage(value);
        }
        if (OwnerName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.For(LiteralKind.Owner, trimmed));
        }
        if (RepoNameName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.For(LiteralKind.RepoName, trimmed));
        }
        if (LoginName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.For(LiteralKind.Login, trimmed));
        }
        if (ShaName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.HashId(trimmed));
        }
        if (IssueName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.For(LiteralKind.Issue, trimmed));
        }
        if (TitleName().IsMatch(name))
        {
            return Counted(scrubber, _placeholders.For(LiteralKind.Title, trimmed));
        }
        if (HostName().IsMatch(name))
        {
            // A public instance is context, not identity (§3.2.1).
            return KnownHosts.IsPublic(trimmed) ? value : Counted(scrubber, _placeholders.For(LiteralKind.Host, trimmed));
        }

        // Free text (messages, details, reasons) ships only as its length.
        return Counted(scrubber, "‹text, " + trimmed.Length.ToString(CultureInfo.InvariantCulture) + " chars›");
    }

    /// <summary>Scrubs a path value structurally, then masks it segment by segment.</summary>
    private static string MaskPathValue(string value, ReportScrubber scrubber)
    {
        var scrubbed = scrubber.ScrubValueCore(value);
        var masked = scrubber.MaskPathSegments(scrubbed);
        // Only a real change counts as a replacement, so an already clean path does not raise the
        // count.
        if (!string.Equals(masked, scrubbed, StringComparison.Ordinal))
        {
            scrubber.Stats.CountReplaced();
        }
        return masked;
    }

    /// <summary>A web URL or an SCP-form remote passes through structurally scrubbed; any other value ships only as its length (§3.2.1).</summary>
    private string MaskUrlValue(string value, ReportScrubber scrubber)
    {
        var trimmed = value.Trim();
        return UrlShape().IsMatch(trimmed) || ScpShape().IsMatch(trimmed)
            ? scrubber.ScrubValueCore(value)
            : Counted(scrubber, "‹text, " + trimmed.Length.ToString(CultureInfo.InvariantCulture) + " chars›");
    }

    /// <summary>
    /// Login is tested before Owner and Issue; a name fitting several takes the first kind.
    /// </summary>
    private static LiteralKind? IdNumberKind(string name) => name switch
    {
        _ when LoginName().IsMatch(name) => LiteralKind.Login,
        _ when OwnerName().IsMatch(name) => LiteralKind.Owner,
        _ when IssueName().IsMatch(name) => LiteralKind.Issue,
        _ => null
    };

    /// <summary>A prefixed own-branch name keeps its prefix and masks the digest, the rendering the archive writes for the same value (§3.2.1).</summary>
    private string MaskBranch(string branch, ReportScrubber scrubber)
    {
        // Only the fixed prefix followed by 6-40 hex characters keeps its prefix. Any other branch
        // becomes a Branch placeholder.
        var m = OwnBranch().Match(branch);
        if (m.Success)
        {
            return Counted(scrubber, m.Groups["prefix"].Value + _placeholders.HashId(m.Groups["hex"].Value));
        }
        return Counted(scrubber, _placeholders.For(LiteralKind.Branch, branch));
    }

    private static string ProjectFrame(string frame, ReportScrubber scrubber)
    {
        var trimmed = frame.Trim();
        if (ReportScrubber.FrameLine().IsMatch(trimmed))
        {
            return scrubber.ScrubFrame(trimmed);
        }
        // Runtime markers are kept as written. Other non-frame text goes through the structured
        // scrub.
        return ReportScrubber.RuntimeMarker().IsMatch(trimmed) ? trimmed : scrubber.ScrubValueCore(trimmed);
    }

    /// <summary>A runtime class or method name passes unchanged; scrubbed whole, it would map to an item hash as often as not (names ride structurally - frames, categories, types - §3.2.1).</summary>
    private static string ProjectTypeName(string name, ReportScrubber scrubber) =>
        CodeName().IsMatch(name) ? name : scrubber.ScrubValueCore(name);

    private static string Counted(ReportScrubber scrubber, string replacement)
    {
        scrubber.Stats.CountReplaced();
        return replacement;
    }

    private static string RepeatedLine(string template, int more, DateTimeOffset last) => Write(w =>
    {
        w.WriteString("t", Seconds(last));
        w.WriteString("repeated", "… repeated " + more.ToString(CultureInfo.InvariantCulture) + "× more");
        w.WriteNumber("n", more);
        w.WriteString("mt", template);
    });

    private static string RemovedLine(LogEventRecord e, string reason) => Write(w =>
    {
        w.WriteString("t", Seconds(e.Time));
        w.WriteString("l", e.Level);
        w.WriteString("removed", reason);
    });

    private static string Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        // The writer is disposed before the buffer is read, which flushes its pending bytes into
        // the buffer.
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Fractional seconds are dropped. Times are always written in UTC with a literal 'Z'.
    /// </summary>
    private static string Seconds(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The free words a template carries verbatim, property holes elided (their values are already handled).</summary>
    private static string LiteralTextOf(string template)
    {
        var sb = new StringBuilder(template.Length);
        foreach (var token in TemplateToken.Parse(template))
        {
            if (token.Name is null)
            {
                // The space keeps words from neighbouring literal tokens from fusing into one
                // vocabulary word across an elided hole.
                sb.Append(token.Text).Append(' ');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A word is a letter followed by at least one more letter, digit, '_' or '-', so single
    /// letters never enter the vocabulary.
    /// </summary>
    [GeneratedRegex(@"\p{L}[\p{L}\p{N}_\-]+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TemplateWord();

    [GeneratedRegex(@"(?i)(?:number|externalid)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex NumberName();

    [GeneratedRegex(@"^[+\-]?\d[\d.,:]*(?:\s?(?:ms|s|KB|MB|GB|%))?$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex NumericLike();

    [GeneratedRegex(@"(?i)version$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex VersionName();

    [GeneratedRegex(@"^v?\d+(?:\.\d+){1,3}(?:-[0-9A-Za-z.\-]+)?$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SemVer();

    /// <summary>A scheme of 2 to 16 characters followed by :// and a body with no whitespace.</summary>
    [GeneratedRegex(@"^[a-z][a-z0-9+.\-]{1,15}://\S+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex UrlShape();

    /// <summary>The SCP short form (user@host:path / host:path): a hostname token or a user@host authority before the colon, a path of at least two name segments after it, with no whitespace.</summary>
    [GeneratedRegex(@"^(?:[\w.\-]+@)?[A-Za-z0-9][\w.\-]*:[\w.~\-]+(?:/[\w.~\-]+)+$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ScpShape();

    [GeneratedRegex(@"(?i)(?:path|cwd|dir|directory|file|folder|root|location|tabid|tab)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex PathName();

    [GeneratedRegex(@"(?i)(?:url|uri|endpoint|href)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex UrlName();

    [GeneratedRegex(@"(?i)^remote(?:name)?$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex RemoteName();

    [GeneratedRegex(@"(?i)(?:branch|branchname|base|baseref|ref|refname|head|upstream)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex BranchName();

    [GeneratedRegex(@"(?i)(?:error|errors|message|reason|stderr|stdout|body|output|detail|details|exception)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ErrorName();

    [GeneratedRegex(@"(?i)(?:owner|org|organization|group|namespace)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex OwnerName();

    [GeneratedRegex(@"(?i)(?:repo|repository|reponame|repositoryname|project|projectname)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex RepoNameName();

    [GeneratedRegex(@"(?i)(?:login|user|username|author|actor|assignee|reviewer|account|accountname)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex LoginName();

    [GeneratedRegex(@"(?i)(?:sha|commit|oid)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ShaName();

    [GeneratedRegex(@"(?i)(?:issuekey|issueid|identifier|iid|ticket)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex IssueName();

    [GeneratedRegex(@"(?i)(?:title|summary|subject)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TitleName();

    [GeneratedRegex(@"(?i)(?:host|hostname|server)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HostName();

    [GeneratedRegex(@"^(?<prefix>zensavex/terminal/)(?<hex>[0-9a-fA-F]{6,40})$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex OwnBranch();

    [GeneratedRegex(@"^[A-Za-z_][\w`]*(?:[.+][A-Za-z_<][\w`<>]*)*$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex CodeName();
}
