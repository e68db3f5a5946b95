using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Reduces exception text in diagnostic reports. Whitelisted message prefixes, loaded from
/// the embedded <c>exception-tails.txt</c> resource, keep their prose with values masked.
/// Git or HTTP output behind such a prefix is replaced by a summary and message codes.
/// Any other message is scrubbed generically, or removed in the strict profile.
/// </summary>
public sealed partial class ExceptionTextPolicy
{
    private readonly ReportScrubber _scrubber;

    internal const string TailsResourceName = "Zensavex.Diagnostics.Scrubbing.exception-tails.txt";
    private const int CacheLimit = 512;

    /// <summary>
    /// The longest message, in UTF-16 units, whose classification is memoised.
    /// </summary>
    private const int MaxCachedMessage = 256 * 1024;
    private readonly Dictionary<string, Cached> _cache = new(StringComparer.Ordinal);

    private const string Argument = "‹arg›";
    /// <summary>
    /// The table is parsed once on first use. Lazy's default mode also makes that first load
    /// thread-safe.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ExceptionTail>> TailTable = new(LoadTails);

    internal ExceptionTextPolicy(ReportScrubber scrubber) => _scrubber = scrubber;

    public static IReadOnlyList<ExceptionTail> Tails => TailTable.Value;

    /// <summary>The type name and exception code, both safe to keep.</summary>
    public static bool IsExceptionHeader(string line) => ExceptionHeader().IsMatch(line);

    /// <summary>
    /// Keeps the header line's type name and code and reduces its message, joined with
    /// any continuation lines, through <see cref="ScrubMessage" />.
    /// </summary>
    public string ScrubHeaderLine(string headerLine, IReadOnlyList<string> continuation)
    {
        var m = ExceptionHeader().Match(headerLine);
        // A line that is not a header is scrubbed as an ordinary value, with no prefix kept.
        if (!m.Success) return _scrubber.ScrubValueCore(headerLine);
        // Continuation lines are joined with '\n' so that ScrubMessageCore sees the first line
        // separately from the rest.
        var message = continuation.Count == 0
            ? m.Groups["msg"].Value
            : m.Groups["msg"].Value + "\n" + string.Join("\n", continuation);
        // The lead, type name and hex code are kept verbatim; only the message after ": " is
        // reduced.
        return $"{m.Groups["lead"].Value}{m.Groups["type"].Value}{m.Groups["code"].Value}: " +
               ScrubMessage(message);
    }

    /// <summary>
    /// Reduces exception text that has already been detected. Results for messages up to
    /// <see cref="MaxCachedMessage" /> UTF-16 units are memoised, at most
    /// <see cref="CacheLimit" /> of them; a cache hit replays the counts it added to the
    /// statistics.
    /// </summary>
    public string ScrubMessage(string message)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;
        var cachedMessage = message.Length <= MaxCachedMessage;
        // Results for messages over 256K UTF-16 units are recomputed on every call, so a single
        // huge message cannot pin that much memory in the cache.
        if (cachedMessage && _cache.TryGetValue(message, out var cached))
        {
            // A hit adds the same replacement and git-line counts the first scrub added, so the
            // statistics match what they would be with no cache at all.
            _scrubber.Stats.CountReplaced(cached.Replaced);
            _scrubber.Stats.CountGitLines(cached.GitLines);
            return cached.Text;
        }

        // These counters are snapshotted so the deltas stored with the entry cover only this
        // message's scrub.
        var replaced = _scrubber.Stats.ValuesReplaced;
        var gitLines = _scrubber.Stats.GitLinesRemoved;
        var result = ScrubMessageCore(message);
        if (cachedMessage)
        {
            // The whole cache is dropped at the limit instead of evicting single entries; the 512
            // entries are rebuilt as messages recur.
            if (_cache.Count >= CacheLimit) _cache.Clear();
            _cache[message] = new Cached(result,
                _scrubber.Stats.ValuesReplaced - replaced,
                _scrubber.Stats.GitLinesRemoved - gitLines);
        }

        return result;
    }

    /// <summary>
    /// Library and I/O failures that say what went wrong without saying anything about
    /// the user: a status code, a socket errno, a sqlite code, a filesystem condition.
    /// Every matching code is returned, in table order and de-duplicated.
    /// </summary>
    public static IReadOnlyList<string> ClassifyLibraryMessage(string message)
    {
        var codes = new List<string>();
        foreach (var (pattern, code) in LibraryTemplates)
        {
            var m = pattern.Match(message);
            if (!m.Success) continue;
            // Only the first capture group is substituted; "The requested URL returned error: 403"
            // yields "http-403".
            var expanded = m.Groups.Count > 1 ? code.Replace("$1", m.Groups[1].Value, StringComparison.Ordinal) : code;
            // The codes are de-duplicated in first-seen order, so two lines that both report a
            // timeout add "timeout" once.
            if (!codes.Contains(expanded)) codes.Add(expanded);
        }

        return codes;
    }

    /// <summary>
    /// Turns raw git child-process output into message codes only: the first matching
    /// rule per line, in order of the lines and de-duplicated.
    /// </summary>
    public static IReadOnlyList<string> ClassifyToolOutput(IEnumerable<string> lines)
    {
        var codes = new List<string>();
        foreach (var raw in lines)
        {
            // Lines are trimmed before matching, so indented git output still matches the anchored
            // "exit code" rule.
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // git's hint lines and table rows are not classified.
            if (line.StartsWith("hint:", StringComparison.OrdinalIgnoreCase)) continue;
            if (ReportScrubber.IsGitTableLine(line)) continue;
            foreach (var (pattern, code) in ToolTemplates)
            {
                var m = pattern.Match(line);
                if (!m.Success) continue;
                var expanded = m.Groups.Count > 1 ? code.Replace("$1", m.Groups[1].Value, StringComparison.Ordinal) : code;
                if (!codes.Contains(expanded)) codes.Add(expanded);
                // Only the first matching rule counts for each line, so specific rules must come
                // before general ones: "GH013" before "GH\d{3}", "RPC failed; HTTP" before "RPC
                // failed", "A branch named ... already exists" before "already exists".
                break;
            }
        }

        return codes;
    }
    private string ScrubMessageCore(string message)
    {
        // Split always returns at least one element, so lines[0] exists even for a message with no
        // newline.
        var lines = message.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n').ToList();
        var first = lines[0].Trim();
        // Blank continuation lines are dropped, so they do not count toward the removed-line
        // totals.
        var rest = lines.Skip(1).Where(l => l.Trim().Length > 0).ToList();

        // A strict summary written earlier passes through, but only with nothing after it.
        if (rest.Count == 0 && StrictSummary().IsMatch(first)) return first;

        // Only the first tail whose prefix matches is used, so the order of entries in the
        // resource file decides which one wins when prefixes overlap.
        foreach (var tail in Tails)
        {
            var m = tail.Pattern.Match(first);
            if (!m.Success) continue;
            var remainder = first[m.Length..].Trim();
            var masked = MaskPrefix(tail, m);
            // A tail followed only by an earlier summary (for example "[3 lines of git output
            // removed]") is returned as it stands instead of being summarised again, which would
            // report a count of 1.
            if (rest.Count == 0 && AlreadySummarised().IsMatch(remainder)) return masked + " " + remainder;
            var all = remainder.Length > 0 ? rest.Prepend(remainder).ToList() : rest;
            if (tail.Kind == ExceptionTailKind.ToolOutput)
            {
                // The counted lines include any text after the prefix on the first line, as well
                // as the continuation lines.
                _scrubber.Stats.CountGitLines(all.Count);
                return all.Count == 0 ? masked : masked + " " + ToolSummary(all.Count, ClassifyToolOutput(all));
            }

            var size = string.Join("\n", all).Length;
            if (_scrubber.Profile == ScrubProfile.Strict) return masked + " [message removed]";
            // The size is the joined body length including newlines; 1234 renders as "‹response
            // body, 1,234 chars›".
            return size == 0 ? masked : masked + " ‹response body, " + size.ToString("N0", CultureInfo.InvariantCulture) + " chars›";
        }

        if (_scrubber.Profile == ScrubProfile.Strict)
        {
            // The message's own words are unknown text; only what classifies it survives.
            var removedCodes = ClassifyToolOutput(lines).Union(ClassifyLibraryMessage(first)).ToList();
            return removedCodes.Count == 0
                ? "[message removed]"
                : "[message removed; codes: " + string.Join(", ", removedCodes) + "]";
        }

        // Strictly generic: the first line is arbitrary, and its quoted fragments are
        // quoted text rather than this catalogue's rendering of them.
        var scrubbedFirst = _scrubber.ScrubValueCore(MaskQuoted(first));
        if (rest.Count > 0)
        {
            var codes = ClassifyToolOutput(rest);
            // The removed count covers only the non-blank continuation lines. The first line is
            // kept in scrubbed form.
            var allLines = rest.Count == 1 ? "1 more line removed" : rest.Count + " more lines removed";
            scrubbedFirst += codes.Count == 0 ? " [" + allLines + "]" : " [" + allLines + "; codes: " + string.Join(", ", codes) + "]";
        }

        return scrubbedFirst;
    }

    private static string ToolSummary(int lines, IReadOnlyList<string> codes)
    {
        var summary = lines == 1
            ? "1 line of git output removed"
            : lines.ToString("N0", CultureInfo.InvariantCulture) + " lines of git output removed";
        // Codes are listed only when something classified; otherwise the summary gives just the
        // line count.
        return codes.Count == 0 ? "[" + summary + "]" : $"[{summary}; codes: {string.Join(", ", codes)}]";
    }

    /// <summary>
    /// Applies the ordinary catalogue entries to an arbitrary string after masking its
    /// quoted fragments.
    /// </summary>
    private string ScrubGeneric(string text) => _scrubber.ScrubValueCore(MaskQuoted(text));

    /// <summary>What a tail keeps of its message: its prose, with masked values in place of its {}s.</summary>
    private string MaskPrefix(ExceptionTail tail, Match m)
    {
        // A prefix with n {} markers splits into n+1 pieces, and PrefixPattern named their groups
        // v0 to v(n-1), so piece i follows group v(i-1).
        var pieces = tail.Prefix.Split("{}");
        var result = new StringBuilder(pieces[0]);
        for (var i = 1; i < pieces.Length; i++)
        {
            var value = m.Groups[ValueGroup(i - 1)].Value;
            result.Append(tail.Kind == ExceptionTailKind.ToolOutput ? MaskArguments(value) : MaskQuotedContent(value));
            result.Append(pieces[i]);
        }

        // This trims the trailing text the prefix keeps after its last value, so the caller's
        // single-space join does not double the space.
        return result.ToString().TrimEnd();
    }

    /// <summary>
    /// An invocation's words are the user's own argv: the catalogue's structured
    /// replacement runs first, then every word that is not known text is masked.
    /// </summary>
    private string MaskArguments(string arguments)
    {
        var replaced = 0;
        // The catalogue replacement runs before splitting into words, so the placeholders it
        // writes are kept whole by ArgumentWord and are not masked again.
        var result = _scrubber.Context.Matcher.Replace(arguments, _scrubber.Placeholders,
            ReportScrubber.ProtectedSpans(arguments), ref replaced);
        _scrubber.Stats.CountReplaced(replaced);
        return ArgumentWord().Replace(result, w => MaskArgument(w.Value));
    }

    private string MaskArgument(string word)
    {
        if (IsSafeArgument(word)) return word;
        // A path or URL argument goes through the ordinary value scrubber, so it is masked the
        // same way as elsewhere in the report.
        if (LooksLikePathOrUrl().IsMatch(word)) return _scrubber.ScrubValueCore(word);
        var flag = Flag().Match(word);
        if (flag.Success)
        {
            // A bare flag such as "--force" carries no user value and is kept.
            if (!flag.Groups["value"].Success) return word;
            // Only the value is masked, so "--branch=main" keeps "--branch=" and the flag's name
            // stays readable.
            return flag.Groups["name"].Value + "=" + MaskArgumentParts(flag.Groups["value"].Value);
        }

        return MaskArgumentParts(word);
    }

    /// <summary>
    /// Within an argument, URL and command separators are kept as syntax and every other
    /// run is a value: safe words stay, hex ids become hash placeholders and the rest is
    /// masked.
    /// </summary>
    private string MaskArgumentParts(string word)
    {
        return ArgumentSeparator().Replace(word, part =>
        {
            var value = part.Value;
            // Separators are returned unchanged, so the shape of an argument such as
            // "origin/feature" survives as "‹arg›/‹arg›".
            if (part.Groups["sep"].Success || IsSafeArgument(value)) return value;
            // A mixed hex run of at least 7 characters is treated as an object id. Lengths 40 and
            // 64 are full SHA-1 and SHA-256 ids and collapse to one fixed placeholder, while
            // shorter ids get a per-value hash placeholder.
            if (ReportScrubber.IsMixedHex(value, 7))
            {
                var isSha = value.Length is 40 or 64;
                return isSha ? "‹sha›" : _scrubber.Placeholders.HashId(value);
            }

            // Each masked run counts as one replacement, so "a/b" counts two.
            _scrubber.Stats.CountReplaced(1);
            return Argument;
        });
    }

    // HEAD~3, @^, @{u}, stash@{0}, and the bare revision symbols git itself writes.
    private bool IsSafeArgument(string word)
    {
        // Placeholders and ids already written by the scrubber count as safe and are not masked
        // twice.
        if (word.Length == 0 || ReportScrubber.IsPlaceholderOrId(word)) return true;
        if (ScrubVocabulary.IsGitWord(word) || _scrubber.Context.IsVocabulary(word)) return true;
        // Pure digit, version or numeric-range words such as "2.43.0" or "-1" carry no user data.
        if (word.All(c => char.IsAsciiDigit(c) || c is '+' or '-' or '.')) return true;
        return GitRevision().IsMatch(word);
    }

    internal string MaskQuoted(string text) =>
        Quoted().Replace(text, m =>
        {
            // A possessive apostrophe ("repository's") or a backquote span opener is not
            // the exception detector's problem: only a quoted region whose content stands
            // on its own — bounded on both sides by a boundary, quotes included.
            var close = m.Groups["q1"].Success ? m.Groups["q1"] : m.Groups["q2"].Success ? m.Groups["q2"] : m.Groups["q3"];
            // The original quote characters are kept around the masked content, so the message
            // keeps its punctuation.
            return m.Value[0] + MaskQuotedContent(close.Value) + m.Value[^1];
        });

    private string MaskQuotedContent(string content)
    {
        var trimmed = content.Trim();
        // An empty content or one that is already a placeholder is returned untrimmed and left as
        // it is.
        if (trimmed.Length == 0 || ReportScrubber.IsPlaceholderOrId(trimmed)) return content;
        var whole = _scrubber.Context.Matcher.MatchWhole(trimmed);
        if (whole is not null)
        {
            _scrubber.Stats.CountReplaced(1);
            return _scrubber.Placeholders.For(whole.Kind, whole.Value);
        }

        if (_scrubber.Context.IsVocabulary(trimmed)) return content;
        // Numbers, times and numeric lists such as "12:30" or "1, 2" are kept verbatim.
        if (trimmed.All(c => char.IsDigit(c) || c is ' ' or ',' or '-' or '.' or ':')) return content;
        // A dotted name is kept only when it is both a known namespace token and shaped like a
        // type name.
        if (ScrubVocabulary.IsNamespaceToken(trimmed) && TypeName().IsMatch(trimmed)) return content;
        if (LooksLikePathOrUrl().IsMatch(trimmed)) return _scrubber.ScrubValueCore(content);
        _scrubber.Stats.CountReplaced(1);
        // Unknown quoted text keeps only its trimmed length, so "'my secret'" becomes "'‹text, 9
        // chars›'".
        return "‹text, " + trimmed.Length.ToString(CultureInfo.InvariantCulture) + " chars›";
    }

    private static IReadOnlyList<ExceptionTail> LoadTails()
    {
        // A missing or unreadable resource leaves the table empty.
        try
        {
            using var stream = typeof(ExceptionTextPolicy).Assembly.GetManifestResourceStream(TailsResourceName);
            // GetManifestResourceStream returns null when the name is not embedded; the table is
            // then empty and every message takes the generic or strict path.
            if (stream is null) return [];
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return ParseTails(reader.ReadToEnd());
        }
        catch
        {
            return [];
        }
    }

    public static IReadOnlyList<ExceptionTail> ParseTails(string text)
    {
        var tails = new List<ExceptionTail>();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            // Blank lines and lines starting with '#' are comments in the resource file.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var separator = line.IndexOfAny([' ', '\t']);
            // A line with no space or tab has no prefix and is skipped.
            if (separator <= 0) continue;
            var kind = line[..separator] switch
            {
                "tool" => ExceptionTailKind.ToolOutput,
                "http" => ExceptionTailKind.HttpBody,
                _ => (ExceptionTailKind?)null
            };
            // Lines whose kind is neither "tool" nor "http" are ignored instead of failing the
            // whole load.
            if (kind is null) continue;
            var prefix = line[(separator + 1)..].Trim();
            // A kind given with no prefix text is skipped, since an empty prefix would match every
            // message.
            if (prefix.Length == 0) continue;
            tails.Add(new ExceptionTail(kind.Value, prefix, PrefixPattern(prefix)));
        }

        return tails;
    }

    private static Regex PrefixPattern(string prefix)
    {
        var pieces = prefix.Split("{}");
        var pattern = new StringBuilder("^").Append(Regex.Escape(pieces[0]));
        for (var i = 1; i < pieces.Length; i++)
            pattern.Append("(?<").Append(ValueGroup(i - 1)).Append(">[^\\r\\n]{1,200}?)").Append(Regex.Escape(pieces[i]));
        // A match that runs past one second throws RegexMatchTimeoutException. It is not caught
        // here.
        return new Regex(pattern.ToString(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(1000));
    }

    private static string ValueGroup(int index) => "v" + index.ToString(CultureInfo.InvariantCulture);

    private static Regex Tool(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(1000));

    [GeneratedRegex(@"^(?<lead>\s*(?:---> )?)(?<type>(?:[A-Za-z_][\w`+]*\.)*\w*(?:Exception|Error|Failure)(?:`\d+)?)(?<code> \(0x[0-9A-Fa-f]{8}\))?: (?<msg>.*)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ExceptionHeader();

    [GeneratedRegex(@"^(?:\[[\d,]+ lines? of git output removed(?:; codes: [a-z0-9, \-]+)?\]|‹response body, [\d,]+ chars›|\[message removed\])$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex AlreadySummarised();
    [GeneratedRegex(@"^\[message removed(?:; codes: [a-z0-9, \-]+)?\]$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex StrictSummary();

    // A placeholder is atomic — its parts are internal and are never exposed here — and
    // everything else is a word of what the user typed.
    [GeneratedRegex(@"‹[^‹›\n]{1,60}›|[^\s‹›]+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ArgumentWord();
    [GeneratedRegex(@"^(?<name>--?[A-Za-z][\w\-]*)(?:=(?<value>.*))?$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Flag();
    [GeneratedRegex(@"(?<sep>\.{2,3}|[/:=@{}^~,'""()\[\]])|[^/:=@{}^~,'""()\[\]]+?(?=\.{2,3}|[/:=@{}^~,'""()\[\]]|$)", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ArgumentSeparator();
    [GeneratedRegex(@"^(?:(?:HEAD|@)(?:[~^]\d*)*|@\{(?:u|upstream|push|-?\d+)\}|stash@\{\d+\})$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex GitRevision();

    // Single-, double- or backquoted spans; the first two must stand apart from word characters.
    [GeneratedRegex(@"(?<!\w)'(?<q1>[^'\n]{1,200}?)'(?!\w)|(?<!\w)""(?<q2>[^""\n]{1,200}?)""(?!\w)|`(?<q3>[^`\n]{1,200}?)`", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Quoted();
    [GeneratedRegex(@"^[A-Za-z_][\w`]*(?:\.[A-Za-z_][\w`+<>\[\],]*)+$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TypeName();
    [GeneratedRegex(@"^(?:[/\\~]|[A-Za-z]:[\\/]|[a-z][a-z0-9+.\-]{1,15}://|‹[a-z]+(?:-\d+)?›[/\\])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex LooksLikePathOrUrl();

    private readonly record struct Cached(string Text, int Replaced, int GitLines);

    private static readonly (Regex Pattern, string Code)[] ToolTemplates =
    [
        (Tool(@"Could not resolve host(?:name)?\b"), "could-not-resolve-host"),
        (Tool(@"Failed to connect to .+ port \d+"), "failed-to-connect"),
        (Tool(@"ssh: connect to host .* port \d+"), "ssh-connect-failed"),
        (Tool(@"SSL certificate problem|SSL_ERROR|OpenSSL SSL_|LibreSSL SSL_|schannel:|server certificate verification failed"), "ssl-error"),
        (Tool(@"The requested URL returned error: (\d{3})"), "http-$1"),
        (Tool(@"RPC failed; HTTP (\d{3})"), "rpc-failed-http-$1"),
        (Tool("RPC failed"), "rpc-failed"),
        (Tool(@"(?:Operation|Connection) timed out|timed out after"), "timeout"),
        (Tool("Connection refused"), "connection-refused"),
        (Tool("Connection reset by peer|Recv failure"), "connection-reset"),
        (Tool("the remote end hung up unexpectedly"), "remote-hung-up"),
        (Tool("early EOF"), "early-eof"),
        (Tool("Authentication failed for"), "auth-failed"),
        (Tool("could not read (?:Username|Password)"), "no-credentials"),
        (Tool("terminal prompts disabled"), "terminal-prompts-disabled"),
        (Tool(@"Repository (?:\S+ )?not found|repository '.*' not found|does not appear to be a git repository|project you were looking for could not be found"), "repository-not-found"),
        (Tool("Permission denied \\(publickey"), "ssh-permission-denied"),
        (Tool("Host key verification failed"), "host-key-verification"),
        (Tool("Could not read from remote repository"), "remote-unreadable"),
        (Tool("GH013"), "push-protection"),
        (Tool(@"GH\d{3}"), "github-rule"),
        (Tool(@"pre-receive hook declined|hook declined|hook .*failed|husky"), "hook-rejected"),
        (Tool("cannot lock ref"), "cannot-lock-ref"),
        (Tool("some local refs could not be updated"), "refs-not-updated"),
        (Tool("failed to push some refs"), "push-rejected"),
        (Tool(@"\(non-fast-forward\)|Updates were rejected because"), "non-fast-forward"),
        (Tool(@"\(fetch first\)"), "fetch-first"),
        (Tool(@"CONFLICT \([\w/ -]+\): Merge conflict in"), "conflict"),
        (Tool("Automatic merge failed"), "merge-failed"),
        (Tool("Could not apply|could not apply"), "apply-failed"),
        (Tool("patch does not apply|corrupt patch"), "patch-does-not-apply"),
        (Tool(@"pathspec '.*' did not match"), "pathspec-no-match"),
        (Tool(@"index\.lock'?: File exists|Another git process seems to be running"), "index-lock"),
        (Tool("is already checked out at|is already used by worktree at|already registered worktree"), "already-checked-out"),
        (Tool(@"A branch named '.*' already exists"), "branch-exists"),
        (Tool("already exists"), "already-exists"),
        (Tool("would be overwritten by (?:merge|checkout)|untracked working tree files would be overwritten"), "would-overwrite"),
        (Tool("Your local changes to the following files"), "local-changes"),
        (Tool("You have unstaged changes|cannot pull with rebase"), "unstaged-changes"),
        (Tool("couldn't find remote ref"), "remote-ref-missing"),
        (Tool("refusing to fetch into branch"), "refusing-fetch-checked-out"),
        (Tool("There is no tracking information|has no upstream branch"), "no-upstream"),
        (Tool("nothing to commit"), "nothing-to-commit"),
        (Tool(@"bad revision|unknown revision|ambiguous argument|not a valid object name"), "bad-revision"),
        (Tool("not a git repository"), "not-a-repository"),
        (Tool("detected dubious ownership"), "dubious-ownership"),
        (Tool("Please tell me who you are|unable to auto-detect email address"), "no-identity"),
        (Tool("gpg failed to sign"), "gpg-failed"),
        (Tool(@"\b(?:git-)?lfs\b"), "lfs"),
        (Tool("Everything up-to-date|Already up to date"), "up-to-date"),
        (Tool("Permission denied"), "permission-denied"),
        (Tool("No space left on device"), "disk-full"),
        // A bare exit-code line keeps its code.
        (Tool(@"^exit code (\d+)$"), "exit-code-$1"),
    ];

    private static readonly (Regex Pattern, string Code)[] LibraryTemplates =
    [
        (Tool(@"Response status code does not indicate success: (\d{3})"), "http-$1"),
        (Tool("nodename nor servname|No such host is known|Name or service not known|Temporary failure in name resolution|Name does not resolve"), "dns-failure"),
        (Tool("The SSL connection could not be established|RemoteCertificate|certificate (?:verify|validation|is invalid|has expired)"), "ssl-error"),
        (Tool("Connection refused|actively refused"), "connection-refused"),
        (Tool("Connection reset by peer|forcibly closed by the remote host"), "connection-reset"),
        (Tool("Network is unreachable|No route to host"), "network-unreachable"),
        (Tool("HttpClient\\.Timeout|timed out"), "timeout"),
        (Tool("The operation was cancell?ed|A task was cancell?ed"), "canceled"),
        (Tool("The response ended prematurely"), "response-ended"),
        (Tool("An error occurred while sending the request"), "send-failed"),
        (Tool(@"Broken pipe"), "broken-pipe"),
        (Tool(@"SQLite Error (\d+)"), "sqlite-error-$1"),
        (Tool("database (?:table )?is locked"), "database-locked"),
        (Tool("database disk image is malformed|file is not a database"), "database-corrupt"),
        (Tool("unable to open database file"), "cannot-open-database"),
        (Tool("readonly database"), "readonly-database"),
        (Tool("disk I/O error"), "disk-io-error"),
        (Tool("database or disk is full|No space left on device|not enough space on the disk"), "disk-full"),
        (Tool(@"Access to the path .* is denied|Permission denied|Operation not permitted"), "access-denied"),
        (Tool("Could not find (?:a part of the path|file)|No such file or directory"), "not-found"),
        (Tool("being used by another process"), "file-in-use"),
        (Tool(@"Too many open files"), "too-many-open-files"),
    ];
}
