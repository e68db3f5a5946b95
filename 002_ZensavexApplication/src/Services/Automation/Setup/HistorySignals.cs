using System.Collections.Immutable;
using System.Text.RegularExpressions;
namespace Zensavex.Application.Services.Automation.Setup;
/// <summary>
/// Deterministic signal extraction from prompt text. Regex only: no parse of the user's
/// prose, no reasoning about it. The signal is expressed as commands, issue keys,
/// systems, hosts and short decisions, never as apparent user intent.
/// </summary>
public static partial class HistorySignals
{
    /// <summary>Longest turn that can still count as a decision.</summary>
    public const int MaxDecisionChars = 40;

    /// <summary>
    /// The same names and order as Lexicon.
    /// </summary>
    public static readonly ImmutableArray<string> SystemNames =
    [
        "jira", "linear", "youtrack", "azure-devops", "gitlab", "github",
        "ci", "review", "qa", "deploy", "telegram", "mattermost", "confluence", "standup", "logs",
    ];

    /// <summary>Tokens that match the issue-key pattern but are not issue keys.</summary>
    private static readonly HashSet<string> KeyDenylist = new(StringComparer.Ordinal)
    {
        "UTF", "UCS", "SHA", "MD", "CRC", "ISO", "IEC", "RFC", "CVE", "CWE",
        "HTTP", "HTTPS", "TLS", "SSL", "PR", "MR", "AES", "RSA", "ECDSA",
        "GPT", "ES", "ECMA", "UTC", "GMT", "CP", "WIN", "IPV", "PEP", "JSR", "KB",
        "ADR", "OS", "COVID", "X", "H", "MP", "DDR", "USB", "PCI", "IE",
        "API", "V", "VS", "NET", "DOTNET", "NODE", "PY", "ARM",
    };


    /// <summary>
    /// Case-insensitive lookup, although CommandOf already lowercases what it returns.
    /// </summary>
    private static readonly HashSet<string> BuiltInCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "/clear", "/exit", "/quit", "/compact", "/model", "/resume", "/login", "/logout", "/cost",
        "/help", "/status", "/config", "/doctor", "/memory", "/permissions", "/vim",
        "/theme", "/terminal-setup", "/ide", "/mcp", "/agents", "/hooks", "/rewind",
        "/usage", "/context", "/add-dir", "/export", "/bug", "/release-notes", "/upgrade",
        "/privacy-settings", "/statusline", "/effort", "/fast", "/output-style",
        "/plugin", "/plugins", "/skills", "/approvals", "/new", "/diff", "/mention", "/init", "/feedback",
        "/fork", "/rename", "/copy", "/tasks", "/todos", "/sandbox", "/stickers",
        "/keybindings", "/extra-usage", "/remote-env", "/install-github-app",
    };

    /// <summary>A prompt Zensavex's planner/orchestrator composed, not the person.</summary>
    [GeneratedRegex(@"\A\s*(?:A previous agent produced the plan below\b|Implement the following plan:[ \t]*\r?\n)",
        RegexOptions.CultureInvariant)]
    private static partial Regex AgentInjected();

    /// <summary>Slash-command head: "/" followed immediately by command chars, no
    /// trailing "\b". The anti-path guard is the lookahead: a negated class that
    /// excludes "\", "/" and ".", so /Users/me/x.json, a bare "/" and a protocol "//host"
    /// never match, while top-level "/compact" and bare MCP names like "/mcp__sentry"
    /// do.</summary>
    [GeneratedRegex(@"^/[\w:\-]+(?![\w:\-/\\.])", RegexOptions.CultureInvariant)]
    private static partial Regex Command();

    /// <summary>
    /// Prefix of 2 to 10 upper-case letters or digits starting with a letter, then 1 to 6 digits.
    /// For example, "AB-1" through "ABCDEFGHIJ-123456".
    /// </summary>
    [GeneratedRegex(@"\b[A-Z][A-Z0-9]{1,9}-\d{1,6}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IssueKey();

    /// <summary>
    /// Optional userinfo before "@" is skipped so the host group starts at the real host. The group
    /// stops at the first character outside letters, digits, dot and hyphen, so ports and paths are
    /// left out.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:https?|wss?)://(?:[^\s/?#@]+@)?(?<host>[a-z0-9][a-z0-9.\-]*)", RegexOptions.CultureInvariant)]
    private static partial Regex Host();

    /// <summary>
    /// Strips any run of whitespace and sentence punctuation at the end, including "…" and ")", so
    /// "ок!!)" normalizes to "ок".
    /// </summary>
    [GeneratedRegex(@"[\s.!?,;…)]+$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingPunctuation();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();

    // \w* after a root covers its inflections.
    private const string DirectiveWords =
        "да|ага|угу|ок|окей|ok|okay|yes|yep|y|go|go on|lgtm|ship it"
        + @"|давай\w*|делай|сделай|продолжа\w*|продолжи|continue|proceed"
        + @"|мерж\w*|смерж\w*|merge|не надо|нет|no|nope|stop|стоп|хватит|согласен|согласна"
        + @"|approve\w*|апрув\w*|пуш\w*|запуш\w*|push|коммит\w*|закоммит\w*|commit|отлично|супер"
        + @"|хорошо|верно|правильно|точно|fix it|исправь|поправь|запускай|запусти|run it"
        + @"|откати\w*|revert";

    // Anchored: the turn may be the directive or start with it. An embedded "да"/"ок"
    // inside a sentence is rejected. A turn may carry a short tail after the word, so
    // punctuation or a conjunction ("да но", "ок but") may follow it, and nothing else.
    private const string DirectiveEnd = @"(?:$|\s*[,;:!.—–\-]|\s+(?:но|и|а|потом|then|and|but)\b)";

    /// <summary>
    /// The lookahead lets one directive be followed by a second one ("ок давай"), but only the
    /// first word is captured. Any other continuation fails, so "да это баг" gives no decision.
    /// </summary>
    [GeneratedRegex($@"^(?:{DirectiveWords})(?={DirectiveEnd}|\s+(?:{DirectiveWords}){DirectiveEnd})", RegexOptions.CultureInvariant)]
    private static partial Regex Directive();

    /// <summary>
    /// Directive words count as atomic too, so "ок, push" is one atomic request.
    /// </summary>
    private const string AtomicWord =
        @"(?:(?:git\s+)?(?:push|pull|commit)|запушь|запуши|пушни|запушить|закоммить|закоммити|закоммитить|сделай\s+(?:пуш|коммит)|"
        + DirectiveWords + ")";

    /// <summary>
    /// Accepts chains such as "commit and push please" or "git pull &amp;&amp; git push". Each link
    /// must be an AtomicWord, so any other word breaks the match.
    /// </summary>
    [GeneratedRegex(@"^(?:please\s+|пожалуйста[, ]+)?" + AtomicWord
        + @"(?:(?:\s*(?:[,;]|&&|\band\b|\bthen\b|\bи\b|\bпотом\b)\s*|\s+)" + AtomicWord
        + @")*(?:[, ]+please|[, ]+пожалуйста)?[.!?,…]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Atomic();

    /// <summary>
    /// The negative lookahead stops conjunctions from being read as a remote or ref. That way "push
    /// and merge" fails here and is left to Atomic's chaining.
    /// </summary>
    private const string GitRef = @"(?!(?:and|then|or|but|before|after|when|with|for|to|и|потом|если|после)\b)[a-z0-9_][a-z0-9_./:@~-]*";

    private const string GitFlags = @"(?:\s+--?[a-z][a-z0-9-]*(?:=[a-z0-9_./:@~-]+)?)*";

    // A push or pull with flags and at most a remote and a ref, or a commit with flags
    // and an optional quoted message. Without a "git" prefix the verb must be followed
    // by a flag or a well-known remote or branch name. Optional trailing period.
    [GeneratedRegex(@"^(?:git\s+|(?=(?:push|pull|commit)\s+(?:--?|(?:origin|upstream|main|master|head)\b)))(?:(?:push|pull)" + GitFlags
        + @"(?:\s+" + GitRef + @")?(?:(?:\s+to)?\s+" + GitRef + ")?" + GitFlags
        + "|commit" + GitFlags + @"(?:\s+(?:-m|--message)\s+(?:""[^""]*""|'[^']*'))?)[.!]?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AtomicGit();
    /// <summary>
    /// SystemsOf and SystemQuotes walk this array, so its order is the order of their output. Every
    /// name here needs a matching case in KindOfSystem, or it falls through as "tool".
    /// </summary>
    private static readonly (string System, Regex Re)[] Lexicon =
    [
        ("jira", Jira()), ("linear", Linear()), ("youtrack", YouTrack()), ("azure-devops", AzureDevOps()), ("gitlab", Gitlab()), ("github", Github()),
        ("ci", Ci()), ("review", Review()), ("qa", Qa()), ("deploy", Deploy()),
        ("telegram", Telegram()), ("mattermost", Mattermost()), ("confluence", Confluence()),
        ("standup", Standup()), ("logs", Logs()),
    ];

    // Word-initial alternation; \w* covers the inflections.
    [GeneratedRegex(@"(?i)\b(?:jira\w*|джир\w*|jql)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Jira();
    [GeneratedRegex(@"(?i)\blinear(?:\.app)?\b|\bлинеар\w*\b", RegexOptions.CultureInvariant)]
    private static partial Regex Linear();
    [GeneratedRegex(@"(?i)\byoutrack\b|\bютр[еэ]к\w*\b", RegexOptions.CultureInvariant)]
    private static partial Regex YouTrack();
    [GeneratedRegex(@"(?i)\bazure[ -]devops\b|https?://(?:dev\.azure\.com|[\w.-]+\.visualstudio\.com)/", RegexOptions.CultureInvariant)]
    private static partial Regex AzureDevOps();

    // (?-i:...) keeps the upper-case abbreviations case-sensitive.
    [GeneratedRegex(@"(?i)\b(?:gitlab\w*|гитлаб\w*|glab|merge[\s\-]requests?|мерж[\s\-]?реквест\w*|мр(?:ы|ку|ки|ке|ов|ом)?)\b"
        // (?-i:MRs?) stops IGNORECASE swallowing the common word "mr". The lookbehind
        // accepts "!1234" only after whitespace, an open bracket or the start, because
        // "(!615)" is how MR references are written.
        + @"|(?-i:\bMRs?\b|(?<![^\s(])!\d+\b)", RegexOptions.CultureInvariant)]
    private static partial Regex Gitlab();
    // No lowercase "pr" word: (?-i:\bPRs?\b) for the same reason as "MR" above.
    [GeneratedRegex(@"(?i)\b(?:github\w*|гитхаб\w*|pull[\s\-]requests?|пул+[\s\-]?реквест\w*|пулреквест\w*|gh\s+(?:pr|issue|run|api|repo))\b"
        + @"|(?-i:\bPRs?\b)", RegexOptions.CultureInvariant)]
    private static partial Regex Github();
    [GeneratedRegex(@"(?i)\b(?:ci|ci/cd|pipelines?|пайплайн\w*|checks|jobs?|джоб\w*|джобы|github\s+actions|билд\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ci();
    [GeneratedRegex(@"(?i)\b(?:review\w*|ревью\w*|code[\s\-]review|lgtm|аппрув\w*|апрув\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Review();
    [GeneratedRegex(@"(?i)\b(?:qa|вернули|вернул|reopen\w*|переоткры\w*|тестировщ\w*|на\s+тест(?:е|ирование)?)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Qa();
    [GeneratedRegex(@"(?i)\b(?:deploy\w*|депло\w*|задепло\w*|выкат\w*|стейдж\w*|prod|прод[еау]?|helm\w*|k8s|kubernetes|кубер\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Deploy();
    [GeneratedRegex(@"(?i)\b(?:telegram\w*|телеграм\w*|телеге|телегу)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Telegram();
    [GeneratedRegex(@"(?i)\b(?:mattermost\w*|маттермост\w*|матермост\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Mattermost();
    [GeneratedRegex(@"(?i)\b(?:confluence\w*|конфлюенс\w*|конфлюэнс\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Confluence();
    [GeneratedRegex(@"(?i)\b(?:stand[\s\-]?ups?|стендап\w*|дейли|daily)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Standup();
    [GeneratedRegex(@"(?i)\b(?:logs|логи|логах|логов|логам|loki|logcli|kibana|grafana)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Logs();

    /// <summary>
    /// Any name not listed is classed as "tool", currently telegram, mattermost and confluence.
    /// </summary>
    public static string KindOfSystem(string system) => system switch
    {
        "jira" or "linear" or "youtrack" or "azure-devops" => "tracker",
        "github" or "gitlab" => "code-host",
        "logs" or "review" or "deploy" or "ci" or "qa" or "standup" => "category",
        _ => "tool",
    };

    /// <summary>A code host counts only when the turn names it: "PR" or "!123" alone
    /// could belong to either host. Every other system has no such ambiguity.</summary>
    public static bool IsExplicitSystem(string system, string text) => system switch
    {
        "github" => text.Contains("github", StringComparison.OrdinalIgnoreCase) || text.Contains("гитхаб", StringComparison.OrdinalIgnoreCase),
        "gitlab" => text.Contains("gitlab", StringComparison.OrdinalIgnoreCase) || text.Contains("гитлаб", StringComparison.OrdinalIgnoreCase),
        _ => true,
    };

    /// <summary>True when the whole turn is one short directive or git shortcut, or a
    /// chain of them, optionally with <c>please</c>.</summary>
    public static bool IsAtomicRequest(string text)
    {
        var t = (text ?? "").Trim();
        // The 400-character cap bounds the work of the chained patterns. An empty or
        // whitespace-only turn is never atomic.
        return t.Length is > 0 and <= 400 && (Atomic().IsMatch(t) || AtomicGit().IsMatch(t));
    }

    public static bool IsBuiltInCommand(string command) => BuiltInCommands.Contains(command);

    /// <summary>True when the turn is a prompt Zensavex's planner wrote, delivered as a
    /// user message. Such a turn is never the person's words.</summary>
    public static bool IsAgentInjected(string text) => AgentInjected().IsMatch(text ?? "");

    /// <summary>Issue keys such as "ZENSAVEX-449" in the turn, deduplicated, skipping
    /// prefixes that are not issue keys.</summary>
    public static ImmutableArray<string> IssueKeysOf(string text)
    {
        var keys = ImmutableArray.CreateBuilder<string>();
        foreach (Match m in IssueKey().Matches(text ?? ""))
        {
            // IssueKey always matches a hyphen, so IndexOf never returns -1 here. Only the prefix
            // is checked against the denylist, so "SHA-256" is rejected while "ZENSAVEX-449" passes.
            var prefix = m.Value[..m.Value.IndexOf('-')];
            // Duplicates are skipped by a linear scan, so the first occurrence's order is kept.
            if (!KeyDenylist.Contains(prefix) && !keys.Contains(m.Value))
                keys.Add(m.Value);
        }
        return keys.ToImmutable();
    }

    /// <summary>The project prefix of an issue key ("ZENSAVEX" for "ZENSAVEX-449").</summary>
    public static string PrefixOf(string issueKey) => issueKey[..issueKey.IndexOf('-')];

    public static ImmutableArray<string> SystemsOf(string text)
    {
        var systems = ImmutableArray.CreateBuilder<string>();
        // Each pattern is tested on the whole turn, so one turn can yield several systems.
        foreach (var (system, re) in Lexicon)
            if (re.IsMatch(text ?? ""))
                systems.Add(system);
        return systems.ToImmutable();
    }

    /// <summary>A short excerpt around the first match of each of the turn's systems,
    /// keyed by system, never splitting a surrogate pair.</summary>
    internal static ImmutableDictionary<string, string> SystemQuotes(string safeText, ImmutableArray<string> systems)
    {
        var quotes = ImmutableDictionary.CreateBuilder<string, string>();
        foreach (var (system, re) in Lexicon)
        {
            if (!systems.Contains(system))
                continue;
            // Matched against safeText, which may differ from the text the systems were found in.
            // A system with no match there gets no quote.
            var m = re.Match(safeText);
            if (!m.Success)
                continue;
            // Matches in the first 70 characters quote from the turn's start. Later matches keep
            // 16 characters of lead-in. For example, a match at index 120 gives start 104 and at
            // most 200 characters, so the excerpt is text[104..304] when the turn is long enough.
            var start = m.Index < 70 ? 0 : Math.Max(0, m.Index - 16);
            var length = Math.Min(200, safeText.Length - start);
            // A window starting on the low half of a surrogate pair would begin with a lone half,
            // so the start moves one forward and the length shrinks to keep the same end.
            if (start > 0 && char.IsLowSurrogate(safeText[start]))
            {
                start++;
                length--;
            }
            // Likewise, drop a trailing high surrogate whose partner lies past the window. The
            // length > 0 guard keeps the index in range for a one-character window.
            if (length > 0 && char.IsHighSurrogate(safeText[start + length - 1]))
                length--;
            // The leading ellipsis marks only a cut at the start. The end is never marked even
            // when the text continues.
            quotes[system] = (start == 0 ? "" : "…") + safeText[start..(start + length)].Trim();
        }
        return quotes.ToImmutable();
    }

    public static ImmutableArray<string> HostsOf(string text)
    {
        var hosts = ImmutableArray.CreateBuilder<string>();
        foreach (Match m in Host().Matches(text ?? ""))
        {
            // A trailing dot (fully qualified form or sentence end) is removed before comparing,
            // so "example.com." and "example.com" count once.
            var host = m.Groups["host"].Value.TrimEnd('.').ToLowerInvariant();
            // 253 is the DNS limit on a full name's length. Requiring a dot drops single-label
            // hosts such as "localhost".
            if (host.Length <= 253 && host.Contains('.') && !hosts.Contains(host))
                hosts.Add(host);
        }
        return hosts.ToImmutable();
    }

    /// <summary>The decision a turn makes, if it makes one: a short turn of at most
    /// <see cref="MaxDecisionChars"/> that opens with a directive ("да", "ок",
    /// "не надо", "merge"). Never a substring check, so "да" inside a question does not count.</summary>
    public static string? DecisionOf(string text)
    {
        var raw = (text ?? "").Trim();
        // A turn starting with "/" is a command, not a decision. The 40-character cap runs on the
        // trimmed raw text, before normalization shortens it.
        if (raw.Length == 0 || raw.Length > MaxDecisionChars || raw.StartsWith('/'))
            return null;
        // The turn is lowercased, trailing punctuation is stripped, then runs of whitespace
        // collapse to one space. For example, "Да,  давай!" becomes "да, давай", and Directive
        // returns "да" because a comma follows it.
        var t = Spaces().Replace(TrailingPunctuation().Replace(raw.ToLowerInvariant(), ""), " ").Trim();
        var m = Directive().Match(t);
        return m.Success ? m.Value : null;
    }

    /// <summary>All signals of one turn.</summary>
    public static PromptSignals Of(string text)
    {
        // Null is normalized once so every extractor below sees the same string.
        text ??= "";
        var (command, takesArgs) = CommandOf(text);
        return new(command, takesArgs, IssueKeysOf(text), SystemsOf(text), HostsOf(text), DecisionOf(text));
    }

    /// <summary>The slash-command head of a turn, lowercased, and whether the person
    /// added something after it.</summary>
    public static (string? Command, bool TakesArgs) CommandOf(string text)
    {
        var command = Command().Match(text ?? "");
        // A match longer than 100 characters is treated as no command at all.
        if (!command.Success || command.Length > 100)
            return (null, false);
        // Anything after the head, trimmed, counts as arguments. Null text never reaches here
        // because a failed match returns first.
        var rest = text[(command.Index + command.Length)..].Trim();
        return (command.Value.ToLowerInvariant(), rest.Length > 0);
    }
}
