using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Matches one transcript prompt against a fixed lexicon of the systems an operator speaks the names of — Jira, GitLab, GitHub, CI, review, QA, deployment, the chat
/// platforms, Confluence, standup, logs — together with a leading <c>/command</c>, issue keys (denylist-filtered), host names pulled from explicit URLs, and short
/// decisions. Pure syntax over one prompt: no IO.
/// </summary>
public static partial class HistorySignals
{
    /// <summary>The decision window the recognizer reads from: a prompt longer than this is not a bare word spoken by itself. Measured in characters of the trimmed prompt.</summary>
    public const int MaxDecisionChars = 40;

    /// <summary>The directive vocabulary as one alternation — Russian and English forms side by side — spliced twice into
    /// <see cref="Directive"/>: once for the word the prompt opens with, once for a second word that may follow it.</summary>
    private const string DirectiveWords =
        @"да|ага|угу|ок|окей|ok|okay|yes|yep|y|go|go on|lgtm|ship it" +
        @"|давай\w*|делай|сделай|продолжа\w*|продолжи|continue|proceed" +
        @"|мерж\w*|смерж\w*|merge|не надо|нет|no|nope|stop|стоп|хватит|согласен|согласна" +
        @"|approve\w*|апрув\w*|пуш\w*|запуш\w*|push|коммит\w*|закоммит\w*|commit" +
        @"|отлично|супер|хорошо|верно|правильно|точно|fix it|исправь|поправь|запускай|запусти|run it|откати\w*|revert";

    /// <summary>The boundary a directive must be followed by — end of prompt, punctuation, or a connective that starts another clause: <c>да, но сделай не так</c> keeps its
    /// first word.</summary>
    private const string DirectiveEnd = @"(?:$|\s*[,;:!.—–\-]|\s+(?:но|и|а|потом|then|and|but)\b)";

    /// <summary>The systems whose names a prompt may speak — one element per bucket of <see cref="Lexicon"/>, in the same order.</summary>
    public static readonly ImmutableArray<string> SystemNames =
        ["jira", "gitlab", "github", "ci", "review", "qa", "deploy", "telegram", "mattermost", "confluence", "standup", "logs"];

    /// <summary>Prefixes of tokens that lex as an issue key yet are not one — encoding and checksum standards, protocols, versions of standards and languages, time zones and the like.
    /// A match whose prefix before the <c>-</c> is listed here (<c>HTTP-200</c>, <c>SHA-256</c>, <c>UTC-3</c>) is discarded; everything else is kept, so a hand-typed key
    /// (<c>SOME-123</c>) counts the same as a real one (<c>DEVOPS-1234</c>).</summary>
    private static readonly HashSet<string> KeyDenylist = new(
    [
        "UTF", "UCS", "SHA", "MD", "CRC", "ISO", "IEC", "RFC", "CVE", "CWE", "HTTP", "HTTPS", "TLS", "SSL", "PR", "MR", "AES", "RSA", "ECDSA", "GPT", "ES", "ECMA", "UTC", "GMT",
        "CP", "WIN", "IPV", "PEP", "JSR", "KB", "ADR", "OS", "COVID", "X", "H", "MP", "DDR", "USB", "PCI", "IE", "API", "V", "VS", "NET", "DOTNET", "NODE", "PY", "ARM"
    ], StringComparer.Ordinal);

    /// <summary>The Claude Code built-ins a <c>/command</c> prompt may open with, compared case-insensitively.</summary>
    private static readonly HashSet<string> BuiltInCommands = new(
    [
        "/clear", "/exit", "/quit", "/compact", "/model", "/resume", "/login", "/logout", "/cost", "/help", "/status", "/config", "/doctor", "/memory", "/permissions", "/vim", "/theme",
        "/terminal-setup", "/ide", "/mcp", "/agents", "/hooks", "/rewind", "/usage", "/context", "/add-dir", "/export", "/bug", "/release-notes", "/upgrade", "/privacy-settings", "/statusline",
        "/effort", "/fast", "/output-style", "/plugin", "/plugins", "/skills", "/approvals", "/new", "/diff", "/mention", "/init", "/feedback", "/fork", "/rename", "/copy", "/tasks", "/todos",
        "/sandbox", "/stickers", "/keybindings", "/extra-usage", "/remote-env", "/install-github-app"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>One bucket per <see cref="SystemNames"/> entry, in order.</summary>
    private static readonly (string Name, Regex Pattern)[] Lexicon =
    [
        ("jira", Jira()),
        ("gitlab", Gitlab()),
        ("github", Github()),
        ("ci", Ci()),
        ("review", Review()),
        ("qa", Qa()),
        ("deploy", Deploy()),
        ("telegram", Telegram()),
        ("mattermost", Mattermost()),
        ("confluence", Confluence()),
        ("standup", Standup()),
        ("logs", Logs())
    ];

    /// <summary>Projects one prompt onto its signals; a <c>null</c> prompt is read as empty.</summary>
    public static PromptSignals Of(string? text)
    {
        text ??= "";
        // The command and the decision are derived on their own. DecisionOf rejects anything
        // starting with '/', so a prompt never carries both a command and a decision.
        var (command, hasArguments) = CommandOf(text);
        // Every extractor receives the same null-coalesced text. The resulting arrays are
        // immutable and are empty rather than default when nothing matches, because ToImmutable is
        // called on an empty builder.
        return new PromptSignals(command, hasArguments, IssueKeysOf(text), SystemsOf(text), HostsOf(text), DecisionOf(text));
    }

    /// <summary>The leading <c>/command</c>, lower-cased, and whether any text follows it; <c>(null, false)</c> when the prompt does not open with one.</summary>
    public static (string? Command, bool HasArguments) CommandOf(string? text)
    {
        // A null prompt is matched as "", so the method returns (null, false) and never throws.
        var match = Command().Match(text ?? "");
        if (!match.Success)
            return (null, false);

        // The rest of the prompt is measured from the end of the match. Command() is anchored with
        // ^, so the match always starts at index 0 and the text before it is never looked at. The
        // "!" is safe because Match would have failed on a null prompt, which was read as "".
        var rest = text!.Substring(match.Index + match.Length).Trim();
        return (match.Value.ToLowerInvariant(), rest.Length > 0);
    }

    /// <summary>Whether <paramref name="command"/> is one of the harness's built-in commands.</summary>
    public static bool IsBuiltInCommand(string command) => BuiltInCommands.Contains(command);

    /// <summary>Whether <paramref name="text"/> opens with a prompt the harness injected rather than one the subject typed — a plan handed to an agent
    /// (<c>A previous agent produced the plan below</c>, or <c>Implement the following plan:</c> followed by a line break). The phrase quoted mid-prompt does not count.</summary>
    public static bool IsAgentInjected(string text) => AgentInjected().IsMatch(text ?? "");

    /// <summary>The issue keys the prompt names, de-duplicated in order of first appearance, without those whose prefix is on <see cref="KeyDenylist"/>.</summary>
    public static ImmutableArray<string> IssueKeysOf(string? text)
    {
        // The builder starts empty, so a prompt with no keys, or with only denylisted ones, yields
        // an empty array and never a default one.
        var keys = ImmutableArray.CreateBuilder<string>();
        foreach (Match match in IssueKey().Matches(text ?? ""))
        {
            // IssueKey guarantees exactly one hyphen, placed after at least two characters, so
            // IndexOf never returns -1 here. The denylist compares ordinally, which means "HTTP"
            // is filtered but only uppercase tokens reach this point anyway.
            var prefix = match.Value.Substring(0, match.Value.IndexOf('-'));
            // Contains on the builder is a linear scan. A prompt with k distinct keys costs O(k²),
            // which is fine for prompts of human length. Keeping the keys in a list rather than a
            // set is what preserves the order of first appearance.
            if (!KeyDenylist.Contains(prefix) && !keys.Contains(match.Value))
                keys.Add(match.Value);
        }

        // ToImmutable copies the builder, so the returned array does not change if the builder is
        // touched later.
        return keys.ToImmutable();
    }

    /// <summary>The part of <paramref name="issueKey"/> before its hyphen.</summary>
    public static string PrefixOf(string issueKey) => issueKey.Substring(0, issueKey.IndexOf('-'));

    /// <summary>The <see cref="SystemNames"/> buckets the prompt matches, in lexicon order.</summary>
    public static ImmutableArray<string> SystemsOf(string? text)
    {
        // The Lexicon order fixes the order of Systems, and through that it fixes which bucket
        // Category picks when there is no workflow command. Reordering Lexicon without also
        // reordering SystemNames breaks the one-to-one correspondence the docs promise.
        var systems = ImmutableArray.CreateBuilder<string>();
        foreach (var (name, pattern) in Lexicon)
        {
            if (pattern.IsMatch(text ?? ""))
                systems.Add(name);
        }

        return systems.ToImmutable();
    }

    /// <summary>The hosts of the explicit URLs in the prompt, lower-cased, without a trailing dot, de-duplicated in order of first appearance; a host without a dot is skipped.</summary>
    public static ImmutableArray<string> HostsOf(string? text)
    {
        // Every match of Host() counts, so a prompt with one URL per line contributes each of
        // their hosts once.
        var hosts = ImmutableArray.CreateBuilder<string>();
        foreach (Match match in Host().Matches(text ?? ""))
        {
            var host = match.Groups["host"].Value.TrimEnd('.').ToLowerInvariant();
            // A host with no dot is dropped. That covers bare names like "localhost", and also a
            // scheme followed by a single word, which Host() still matches.
            if (host.Contains('.') && !hosts.Contains(host))
                hosts.Add(host);
        }

        // The result is empty when the prompt holds no http, https, ws or wss URL with a dotted
        // host.
        return hosts.ToImmutable();
    }

    /// <summary>The directive word the prompt consists of, lower-cased — <c>null</c> for an empty prompt, one longer than <see cref="MaxDecisionChars"/>, a slash command, or
    /// a prompt that does not open with a closed directive (<see cref="Directive"/>).</summary>
    public static string? DecisionOf(string? text)
    {
        var trimmed = (text ?? "").Trim();
        // The 40-character check runs on the trimmed prompt, before any normalization. A prompt
        // that consists of a slash command never counts as a decision, even when the command would
        // also lex as a directive word.
        if (trimmed.Length == 0 || trimmed.Length > MaxDecisionChars || trimmed.StartsWith('/'))
            return null;

        // Trailing punctuation is stripped before the whitespace is collapsed, so "ок !" turns
        // into "ок" and then matches. Because Directive is anchored with ^ and $, any punctuation
        // left over would stop "да!" from closing. The prompt is lower-cased first because the
        // directive words are all lower-case and Directive is not case-insensitive.
        var normalized = Spaces().Replace(TrailingPunctuation().Replace(trimmed.ToLowerInvariant(), ""), " ").Trim();
        var match = Directive().Match(normalized);
        // Only the first directive word is returned. "ок давай" yields "ок", because the second
        // word sits inside the lookahead.
        return match.Success ? match.Value : null;
    }

    /// <summary>Matches only at the start of the prompt — a prompt that opens with an agent injection names it there, while one that only quotes the phrase mid-prompt is genuine.</summary>
    [GeneratedRegex(@"\A\s*(?:A previous agent produced the plan below\b|Implement the following plan:[ \t]*\r?\n)", RegexOptions.CultureInvariant)]
    private static partial Regex AgentInjected();

    /// <summary>A leading slash command: a slash and a run of word characters, colons and hyphens, not followed by another such character, a slash, a backslash or a dot — so a
    /// path or a file name does not read as a command. No terminating whitespace is demanded: a prompt that is the command alone still names it.</summary>
    [GeneratedRegex(@"^/[\w:\-]+(?![\w:\-/\\.])", RegexOptions.CultureInvariant)]
    private static partial Regex Command();

    /// <summary>The tracker issue-key shape: an uppercase token of two to ten characters, a hyphen, one to six digits. The tokens that must not count as keys
    /// (<c>HTTP-200</c>, <c>SHA-256</c>) are filtered in <see cref="IssueKeysOf"/> instead.</summary>
    [GeneratedRegex(@"\b[A-Z][A-Z0-9]{1,9}-\d{1,6}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IssueKey();

    /// <summary>The host inside an explicit URL: a scheme, an optional userinfo, then the host. Hosts are pulled from URLs only, never from prose.</summary>
    [GeneratedRegex(@"(?i)\b(?:https?|wss?)://(?:[^\s/?#@]+@)?(?<host>[a-z0-9][a-z0-9.\-]*)", RegexOptions.CultureInvariant)]
    private static partial Regex Host();

    /// <summary>Trailing whitespace and sentence punctuation, to be stripped before a decision is matched: <c>да!</c> is <c>да</c> said alone.</summary>
    [GeneratedRegex(@"[\s.!?,;…)]+$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingPunctuation();

    /// <summary>Runs of whitespace — collapsed to a single space rather than removed, so a prompt that put more than one between <c>go</c> and <c>on</c> still matches
    /// <c>go on</c>.</summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();

    /// <summary>A directive word at the start of the prompt, followed by the end of the prompt, a clause boundary (<see cref="DirectiveEnd"/>), or one more directive word that
    /// is itself closed (<c>ок давай</c>). Only the first word is the match.</summary>
    [GeneratedRegex($@"^(?:{DirectiveWords})(?={DirectiveEnd}|\s+(?:{DirectiveWords}){DirectiveEnd})", RegexOptions.CultureInvariant)]
    private static partial Regex Directive();

    /// <summary>Jira by name, in English and Russian, and the JQL its searches are written in.</summary>
    [GeneratedRegex(@"(?i)\b(?:jira\w*|джир\w*|jql)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Jira();

    /// <summary>GitLab by name and its merge-request vocabulary. The <c>MR</c> abbreviation and <c>!N</c> references are matched case-sensitively, the latter only at the start
    /// of the prompt or after whitespace or a parenthesis.</summary>
    [GeneratedRegex(@"(?i)\b(?:gitlab\w*|гитлаб\w*|glab|merge[\s\-]requests?|мерж[\s\-]?реквест\w*|мр(?:ы|ку|ки|ке|ов|ом)?)\b|(?-i:\bMRs?\b|(?<![^\s(])!\d+\b)", RegexOptions.CultureInvariant)]
    private static partial Regex Gitlab();

    /// <summary>GitHub by name, pull requests in English and Russian, the <c>gh</c> CLI's subcommands, and a case-sensitive <c>PR</c> abbreviation.</summary>
    [GeneratedRegex(@"(?i)\b(?:github\w*|гитхаб\w*|pull[\s\-]requests?|пул+[\s\-]?реквест\w*|пулреквест\w*|gh\s+(?:pr|issue|run|api|repo))\b|(?-i:\bPRs?\b)", RegexOptions.CultureInvariant)]
    private static partial Regex Github();

    /// <summary>Continuous integration: <c>ci</c>, <c>ci/cd</c>, pipelines, checks, jobs, <c>github actions</c> and builds, with their Russian forms.</summary>
    [GeneratedRegex(@"(?i)\b(?:ci|ci/cd|pipelines?|пайплайн\w*|checks|jobs?|джоб\w*|джобы|github\s+actions|билд\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ci();

    /// <summary>Code review and its acceptance vocabulary: <c>review</c>, <c>ревью</c>, <c>code review</c>, <c>lgtm</c>, <c>аппрув</c>, <c>апрув</c>.</summary>
    [GeneratedRegex(@"(?i)\b(?:review\w*|ревью\w*|code[\s\-]review|lgtm|аппрув\w*|апрув\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Review();

    /// <summary>Quality assurance: <c>qa</c>, a ticket sent back or reopened, testers, and the <c>на тест</c>/<c>на тестирование</c> phrase.</summary>
    [GeneratedRegex(@"(?i)\b(?:qa|вернули|вернул|reopen\w*|переоткры\w*|тестировщ\w*|на\s+тест(?:е|ирование)?)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Qa();

    /// <summary>Deployment: <c>deploy</c> and its Russian forms, rollouts, stage, prod, helm, and Kubernetes.</summary>
    [GeneratedRegex(@"(?i)\b(?:deploy\w*|депло\w*|задепло\w*|выкат\w*|стейдж\w*|prod|прод[еау]?|helm\w*|k8s|kubernetes|кубер\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Deploy();

    /// <summary>Telegram in English and Russian.</summary>
    [GeneratedRegex(@"(?i)\b(?:telegram\w*|телеграм\w*|телеге|телегу)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Telegram();

    /// <summary>Mattermost in English and Russian.</summary>
    [GeneratedRegex(@"(?i)\b(?:mattermost\w*|маттермост\w*|матермост\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Mattermost();

    /// <summary>Confluence in English and Russian.</summary>
    [GeneratedRegex(@"(?i)\b(?:confluence\w*|конфлюенс\w*|конфлюэнс\w*)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Confluence();

    /// <summary>Standups and dailies in English and Russian.</summary>
    [GeneratedRegex(@"(?i)\b(?:stand[\s\-]?ups?|стендап\w*|дейли|daily)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Standup();

    /// <summary>Logs and the tools they are read in: <c>logs</c>, <c>логи</c> and its forms, <c>loki</c>, <c>logcli</c>, <c>kibana</c>, <c>grafana</c>.</summary>
    [GeneratedRegex(@"(?i)\b(?:logs|логи|логах|логов|логам|loki|logcli|kibana|grafana)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Logs();
}
