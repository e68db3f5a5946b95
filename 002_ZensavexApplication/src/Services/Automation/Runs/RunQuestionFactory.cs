using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// How a run's questions are raised, answered, and decided: recommendation first, options when
/// choice matters, free text when it helps.
///
/// One factory serves every kind a run raises — the ones the agent asked, the ones it stopped on
/// (a permission denial, a turn that ended with a question), and the ones raised natively (a rule,
/// an ambiguity) — because every one of them persists the same way and interprets an answer the
/// same way. A question with no options must still be answerable: the reply may stand alone as the
/// whole text, or begin with an option and a separator (“retry: the branch moved”).
/// </summary>
internal static partial class RunQuestionFactory
{
    /// <summary>
    /// The most of a single granted command that becomes an allow rule. Longer than this and the
    /// recorded <c>Bash(…)</c> would be unreadable where a record is dug out later.
    /// </summary>
    private const int MaxGrantedCommand = 300;

    /// <summary>True when the surface must offer the question's options and refuse a reply that took none.</summary>
    public static bool OptionRequired(RunQuestion question)
    {
        ArgumentNullException.ThrowIfNull(question);

        // Options are checked first: a question with none can never demand one, whatever its kind,
        // so an option-less permission or rule question still accepts free text.
        return !question.Options.IsEmpty
            && (question.AllowFreeText is false
                // These kinds demand an option even where free text is allowed.
                || question.Kind is "human" or "ambiguity" or "limit" or "failure" or "permission" or "habit");
    }

    /// <summary>
    /// Splits a reply into the option it names and the words carrying it, whichever the surface gave.
    /// </summary>
    /// <returns>
    /// <c>Text</c> is the peer's <b>own</b> words, verbatim; <c>Option</c> is the canonical spelling from
    /// the question, or null when the reply named none.
    /// </returns>
    public static (string? Option, string? Text) Interpret(RunQuestion question, RunAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(answer);

        // Whitespace-only text counts as no text, so a blank text field beside a picked option
        // yields (option, null) rather than an empty guidance string.
        var text = string.IsNullOrWhiteSpace(answer.Text) ? null : answer.Text.Trim();

        // A reply that is exactly an option is that option — case and trailing whitespace aside.
        if (answer.Option is { } picked && Match(question, picked.Trim()) is { } named)
        {
            return (named, text);
        }

        if (text is null)
        {
            return (null, null);
        }

        // A whole reply equal to an option becomes that option with no guidance, so "Apply" typed
        // as text reads as (Apply, null), not (Apply, "Apply").
        if (Match(question, text) is { } whole)
        {
            return (whole, null);
        }

        // “retry: the branch moved” and “retry — the branch moved”, longest option first so that “apply”
        // inside “apply_patch: …” cannot take the reply.
        foreach (var option in question.Options.OrderByDescending(static o => o.Length))
        {
            // The reply must be longer than the option and the character right after it must be a
            // separator: "retryagain" does not take "retry", and "retry" alone was already caught
            // as a whole match.
            if (text.Length <= option.Length
                || !text.StartsWith(option, StringComparison.OrdinalIgnoreCase)
                || !IsSeparator(text[option.Length]))
            {
                continue;
            }

            // Every run of separators is stripped, so "retry — the branch moved" leaves "the
            // branch moved"; a reply that is only option plus separators, like "retry:", gives the
            // option with null text.
            var rest = text[option.Length..].TrimStart([' ', ':', ',', '.', '-', '—', '–', '\t', '\n', '\r']).Trim();
            return (option, rest.Length is 0 ? null : rest);
        }

        // Finding no option at the start of the reply only tells the caller that the reply is guidance.
        // Only the leading words decide the reply.

        return (null, text);
    }

    /// <summary>Why a reply is not acceptable, or null when it is.</summary>
    public static string? Refusal(RunQuestion question, RunAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(answer);

        // An answered question refuses before interpretation, so a second reply never overwrites
        // the first.
        if (!question.IsPending)
        {
            return "This question was already answered.";
        }

        var (option, text) = Interpret(question, answer);
        if (option is null && OptionRequired(question))
        {
            // The option is still demanded even where guidance was also given. A guidance-only reply
            // ("Stop, investigate why the main worktree was lost") names no canonical outcome and is
            // rejected; the words alone are not a decision.
            return $"Pick one of: {string.Join(", ", question.Options)} (a reply may start with one).";
        }

        // A reply naming an option, or carrying any words where no option is required, is
        // accepted; only a reply with neither is empty.
        return option is null && text is null ? "The answer is empty." : null;
    }

    /// <summary>
    /// Matches a peer's words to one of the question's options, ignoring case — “apply” to “Apply”.
    /// </summary>
    public static string? Match(RunQuestion question, string said)
    {
        // Only the option side is trimmed; callers trim the reply themselves. The first match
        // wins, so two options differing only by case resolve to the earlier one.
        return question.Options.FirstOrDefault(o => string.Equals(o.Trim(), said, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// What the run records as the peer's <c>human</c> answer and what the event routes on:
    /// “option: guidance”, with the option named on its own when that is all there is.
    /// </summary>
    public static string Render(string? option, string? text)
    {
        // Example: ("retry", "the branch moved") gives "retry: the branch moved"; (null, null)
        // gives the empty string.
        return option is not null && text is not null ? option + ": " + text
             : option ?? text ?? "";
    }

    /// <summary>
    /// True when the agent ended its turn on a question rather than an answer — “should I apply it?”
    /// Such a run must block with that question rather than finishing as if the stage were done.
    /// </summary>
    /// <remarks>
    /// Read from the final text, not the transcript: a single-step trigger has no other way to know the
    /// agent asked rather than answered.
    /// </remarks>
    public static bool LooksLikeQuestion(string? finalText)
    {
        if (string.IsNullOrWhiteSpace(finalText))
        {
            return false;
        }

        var tail = finalText.TrimEnd();
        var start = tail[..^1].LastIndexOfAny(['.', '!', '?', '\n']) + 1;
        // Either a trailing question mark or a question phrase in the last sentence counts, so a
        // phrase early in a long final message that ends on a statement does not block the run.
        return tail.EndsWith('?') || QuestionWords().IsMatch(tail[start..]);
    }

    // ----------------------------------------------------------------- the question kinds

    /// <summary>
    /// The question the agent asked, written down exactly as it asked it. A proposal names its change
    /// ahead of the decision; an agent question is its text.
    /// </summary>
    public static RunQuestion AgentAsked(RunStepContext context, NodeExecution execution, WorkflowNode node, RunVerb verb)
    {
        var text = string.Equals(verb.Op, "propose", StringComparison.Ordinal)
            ? context.Texts.ProposeQuestion(verb.Change ?? verb.Question ?? "", verb.Reason)
            : verb.Question ?? "";
        // Blank options are dropped and duplicates differing only by case collapse to the first
        // spelling, so Match never faces two options that compare equal.
        var options = ImmutableCollectionsMarshal.AsImmutableArray(verb.Options.Where(static o => !string.IsNullOrWhiteSpace(o)).Select(static o => o.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        return context.Ask(execution, node, "agent", text, verb.Recommendation, options, allowFreeText: true, verb.Context, true);
    }

    /// <summary>
    /// The question of a <b>typed</b> agent step — one whose question arrived as typed output rather than
    /// an <c>ask</c> verb. It is written under kind <c>agent</c>, like a verb-asked one, with its text,
    /// recommendation and context cut to size.
    /// </summary>
    public static RunQuestion AgentBlock(
        RunStepContext context,
        NodeExecution execution,
        WorkflowNode node,
        AgentTurnQuestion asked)
    {
        ArgumentNullException.ThrowIfNull(asked);

        var options = ImmutableCollectionsMarshal.AsImmutableArray(asked.Options.Where(static o => !string.IsNullOrWhiteSpace(o)).Select(static o => o.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        var recommendation = string.IsNullOrWhiteSpace(asked.Recommendation) ? null : Cut(asked.Recommendation.Trim(), 1000);
        // Free text is forced on when no options survive, so a typed question with only blank
        // options can still be answered. Cut keeps max-1 characters plus an ellipsis, so text of
        // 3600 characters becomes 3499 plus "…", exactly 3500.
        return context.Ask(execution, node, "agent", Cut(asked.Text.Trim(), 3500), recommendation, options, allowFreeText: asked.AllowFreeText || options.IsEmpty, string.IsNullOrWhiteSpace(asked.Context) ? null : Cut(asked.Context.Trim(), 2000), true);
    }

    /// <summary>
    /// The permission question the Claude Code seam raises when a tool call was denied — parked, never
    /// silently continued, offered as allow once / always allow here / deny.
    /// </summary>
    /// <remarks>
    /// A <c>Bash</c> denial whose command is a single plain, narrow command is granted as exactly that
    /// command (<see cref="GrantPattern"/>). When any denial justifies no narrow rule, only allow once
    /// and deny are offered.
    /// </remarks>
    public static RunQuestion Permission(
        RunStepContext context,
        NodeExecution execution,
        WorkflowNode node,
        IReadOnlyList<PermissionDenial> denials)
    {
        var summary = string.Join("; ", denials.Select(static d =>
            string.IsNullOrWhiteSpace(d.InputSummary) ? $"`{d.Tool}`" : $"`{d.Tool} {Cut(d.InputSummary, 160)}`"));
        var grants = denials.Select(static d => (Pattern: GrantPattern(d), Tool: d.Tool)).ToList();
        // "Always allow here" is offered only when every denial yields a narrow rule; one denial
        // without one removes it for the whole question, so a single answer never grants a broad
        // rule.
        var options = grants.All(static g => g.Pattern is not null)
            ? ImmutableCollectionsMarshal.AsImmutableArray(new[] { "Allow once", "Always allow here", "Deny" })
            : ImmutableCollectionsMarshal.AsImmutableArray(new[] { "Allow once", "Deny" });
        // The context holds one grant rule or bare tool name per line, deduplicated, and
        // DeniedTools reads that same newline list back, so a line break inside a pattern would
        // split one entry into two; GrantPattern refuses such commands.
        var context_ = string.Join("\n", grants.Select(static g => g.Pattern ?? g.Tool.Trim()).Distinct(StringComparer.Ordinal));
        return context.Ask(execution, node, "permission", context.Texts.PermissionQuestion(summary), null, options, false, context_);
    }

    /// <summary>
    /// The narrowest allow rule a <see cref="PermissionDenial"/> justifies, or null when it justifies
    /// none. A denial that already names a narrow rule keeps it; a plain <c>Bash</c> command becomes
    /// <c>Bash(command)</c>.
    /// </summary>
    /// <remarks>
    /// A command longer than <see cref="MaxGrantedCommand"/>, or holding a line break or a parenthesis,
    /// is not granted.
    /// </remarks>
    public static string? GrantPattern(PermissionDenial denial)
    {
        ArgumentNullException.ThrowIfNull(denial);

        var tool = denial.Tool?.Trim() ?? "";
        // A denial whose tool is already a narrow rule such as Bash(git status) is kept as
        // written, for any tool, not only Bash.
        if (IsNarrowRule(tool))
        {
            return tool;
        }

        if (!string.Equals(tool, "Bash", StringComparison.Ordinal)
            || CommandOf(denial.InputSummary) is not { } command
            || command.Length > MaxGrantedCommand
            || command.IndexOfAny(['\n', '\r', '(', ')']) >= 0)
        {
            return null;
        }

        return $"Bash({command})";
    }

    /// <summary>True when <paramref name="rule"/> is a rule that already pins its tool's input.</summary>
    /// <remarks>
    /// <c>Bash(curl …)</c> yes; <c>Bash</c>, <c>Bash(*)</c>, <c>Bash(:*)</c> no.
    /// </remarks>
    public static bool IsNarrowRule(string rule)
    {
        if (string.IsNullOrWhiteSpace(rule))
        {
            return false;
        }

        rule = rule.Trim();
        var open = rule.IndexOf('(', StringComparison.Ordinal);
        // open <= 0 refuses a rule that starts with "(", since it names no tool.
        if (open <= 0 || !rule.EndsWith(')'))
        {
            return false;
        }

        var argument = rule[(open + 1)..^1].Trim();
        // Wildcard arguments pin nothing, so Bash(*) counts as broad, the same as bare Bash.
        return argument.Length > 0 && argument is not ("*" or ":*" or "**");
    }

    /// <summary>The command a tool input names, or null when it names none — pulled from the JSON summary.</summary>
    private static string? CommandOf(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }

        var trimmed = summary.Trim();
        if (!trimmed.StartsWith('{'))
        {
            // A summary that is not a JSON object is taken as the command itself.
            return trimmed;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            return document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty("command", out var value)
                && value.ValueKind is JsonValueKind.String
                    && value.GetString() is { } command
                    && command.Trim().Length > 0
                    ? command.Trim()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The question the agent was assumed to have asked when it ended on a question instead of
    /// calling <c>ask</c>. Free text, so the peer's answer resumes it like any other question.
    /// </summary>
    public static RunQuestion Implicit(RunStepContext context, NodeExecution execution, WorkflowNode node, string? finalText)
    {
        return context.Ask(
            execution,
            node,
            "implicit",
            string.IsNullOrWhiteSpace(finalText) ? context.Texts.ImplicitQuestion(RunStepContext.StageName(node)) : Cut(finalText.Trim(), 3500),
            null,
            [],
            allowFreeText: true);
    }

    /// <summary>
    /// A rule's confirmation before its action runs: confirm, skip where the rule allows it, or stop,
    /// with confirmation recommended. A proposed hash, when given, is carried on the question.
    /// </summary>
    public static RunQuestion Rule(RunStepContext context, NodeExecution execution, WorkflowNode node, string actionKind, string text, bool canSkip, string? proposedHash)
    {
        var options = canSkip
            ? ImmutableCollectionsMarshal.AsImmutableArray(new[] { "Confirm", "Skip", "Stop" })
            : ImmutableCollectionsMarshal.AsImmutableArray(new[] { "Confirm", "Stop" });
        // The action kind travels as the question's context, where the card shows it.
        var question = context.Ask(execution, node, "rule", text, "Confirm", options, allowFreeText: true, actionKind);
        if (proposedHash is null)
        {
            return question;
        }
        // Two states matching the occurrence collapse onto the one stored answer, so the card must carry
        // the hash its answerer actually affirmed — recorded before any answer reads the question.
        question = question with { RuleHash = proposedHash };
        // The question is stored again with the hash, since Ask already stored it without one.
        context.Put(question);
        return question;
    }

    /// <summary>
    /// A routing decision the rule language could not be sure of, asked with the likeliest route
    /// recommended and no free text.
    /// </summary>
    public static RunQuestion Ambiguity(
        RunStepContext context,
        NodeExecution execution,
        WorkflowNode node,
        string input,
        ImmutableArray<string> routes,
        string? recommendation)
    {
        return context.Ask(
            execution,
            node,
            "ambiguity",
            context.Texts.AmbiguityQuestion(RunStepContext.StageName(node), input),
            recommendation,
            routes,
            allowFreeText: false);
    }

    /// <summary>
    /// The tools a permission question denies, in the order they were offered, read back from the
    /// context its card carries. Empty when the question carries no context.
    /// </summary>
    /// <remarks>
    /// Read from the card rather than recomputed: the card is what the person actually confirmed.
    /// </remarks>
    public static ImmutableArray<string> DeniedTools(RunQuestion question)
    {
        // Entries are trimmed and empty lines dropped, so a trailing newline or spaces around a
        // tool do not make extra or mismatched entries.
        return question.Context is { } denied
            ? ImmutableCollectionsMarshal.AsImmutableArray(denied.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray())
            : [];
    }

    private static bool IsSeparator(char c) => c is ' ' or ':' or ',' or '.' or '-' or '—' or '–' or '\t' or '\n' or '\r';

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

    [GeneratedRegex(@"\b(?:should I|shall I|do you want|which one|подтверд\w*|уточни\w*|как лучше|нужно ли|стоит ли)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuestionWords();
}
