using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;

using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The in-turn facts the classifier reads, gathered by <see cref="AgentTurnHost"/> as it watches and drives one turn.</summary>
/// <param name="TurnEnded">The parsed <c>result</c> event, when the agent ended the turn through its own command; otherwise <c>null</c>.</param>
/// <param name="SessionId">The agent session the turn ran in — the conversation a next turn should continue.</param>
/// <param name="LastAssistantText">The agent's final prose, accumulated from the assistant's text blocks.</param>
/// <param name="FinishedByVerb">A finish call was accepted this turn.</param>
/// <param name="AskedByVerb">An ask call was accepted — and delivered, when the host had a callback.</param>
/// <param name="ExitCode">The CLI's exit code once it has exited. <c>null</c> while it was still running.</param>
/// <param name="Stop">The interruption the host's watchdog recorded, when it stopped the turn itself.</param>
/// <param name="StdErrTail">The last of the standard error the CLI wrote — the fallback reason when it died without a <c>result</c> event.</param>
/// <param name="AskAttempted">An ask call was recognised this turn but rejected. An attempted prompt is never turned into a question card.</param>
public sealed record AgentTurnFacts(
    AgentStreamEvent.TurnEnded? TurnEnded,
    string? SessionId,
    string? LastAssistantText,
    bool FinishedByVerb,
    bool AskedByVerb,
    int? ExitCode,
    AgentTurnStop Stop = AgentTurnStop.None,
    string? StdErrTail = null,
    bool AskAttempted = false
);

/// <summary>
/// Turns what a stage's turn produced into the outcome a stage performer needs: the agent ended it through the
/// finish or ask verb, a <c>```zensavex-output</c> / <c>```zensavex-question</c> block it printed, a permission denial,
/// an error, or silence.
/// </summary>
public static class AgentTurnClassifier
{
    /// <summary>
    /// At most this many options a question keeps. A block that names more has its options capped, not refused —
    /// the stage is not failed because its agent offered one too many.
    /// </summary>
    public const int MaxQuestionOptions = 12;

    /// <summary>Classifies one turn off the facts <see cref="AgentTurnHost"/> gathered.</summary>
    public static AgentTurnResult Classify(AgentTurnFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        AgentStreamEvent.TurnEnded? ended = facts.TurnEnded;
        // A value the result event carries takes precedence over what the host gathered from the
        // stream. An empty string counts as absent, so it falls back to the gathered value.
        string? sessionId = string.IsNullOrEmpty(ended?.SessionId) ? facts.SessionId : ended!.SessionId;
        string? text = string.IsNullOrEmpty(ended?.FinalText) ? facts.LastAssistantText : ended!.FinalText;
        IReadOnlyList<PermissionDenial> denials = ended?.Denials ?? [];

        QuestionBlock? question = QuestionBlock.Find(text);
        OutputBlock? output = OutputBlock.Find(text);
        // The question's prose wins over the output block's when both are present. Without either
        // block, the whole text is the prose.
        string? prose = question is not null
            ? question.Prose
            : output is null ? text : output.Prose;

        // A `zensavex-output` block the agent printed because its ask call was rejected is not a stage result:
        // the agent was asking a question, and the block is its fallback. So a block left over from a rejected
        // ask is dropped, and the turn is read as whatever an unanswered ask reads as.
        if (output is not null && facts.AskAttempted && !facts.AskedByVerb)
        {
            output = null;
        }

        // A watchdog stop is checked before any verb or block. A turn the host cut short is
        // reported as that stop even when a finish call was accepted or a block was printed first.
        switch (facts.Stop)
        {
            case AgentTurnStop.Timeout:
                return new AgentTurnResult(
                    AgentTurnOutcome.Timeout,
                    sessionId,
                    prose,
                    Denials: denials,
                    Error: "The agent's turn ran past its timeout."
                );

            case AgentTurnStop.IdleTimeout:
                return new AgentTurnResult(
                    AgentTurnOutcome.IdleTimeout,
                    sessionId,
                    prose,
                    Denials: denials,
                    Error: "The agent wrote nothing for longer than its idle timeout."
                );

            case AgentTurnStop.Interrupted:
                return new AgentTurnResult(AgentTurnOutcome.Interrupted, sessionId, prose, Denials: denials);
        }

        // A successful verb call wins over everything else the turn happened to print.
        if (facts.FinishedByVerb)
        {
            return new AgentTurnResult(AgentTurnOutcome.Finished, sessionId, prose, Denials: denials);
        }

        // A typed question block outranks an output block: the agent ended the turn with the question.
        if (question is not null)
        {
            return new AgentTurnResult(
                AgentTurnOutcome.AskedQuestion,
                sessionId,
                prose,
                Denials: denials,
                Question: facts.AskedByVerb ? null : question.Question
            );
        }

        if (output is not null && !output.Failed)
        {
            return new AgentTurnResult(AgentTurnOutcome.Finished, sessionId, prose, OutputJson: output.OutputJson, Denials: denials);
        }

        if (output is not null && output.Failed)
        {
            return new AgentTurnResult(
                AgentTurnOutcome.Failed,
                sessionId,
                prose,
                Denials: denials,
                Error: output.Summary ?? "The agent reported that the stage failed.",
                AgentReported: true
            );
        }

        // The ask verb was accepted, but no question block was printed. The turn still counts as
        // asking.
        if (facts.AskedByVerb)
        {
            return new AgentTurnResult(AgentTurnOutcome.AskedQuestion, sessionId, prose, Denials: denials);
        }

        // Denials only decide the outcome when no verb or block did. Every other outcome still
        // carries them.
        if (denials.Count > 0)
        {
            return new AgentTurnResult(AgentTurnOutcome.PermissionDenied, sessionId, prose, Denials: denials);
        }

        // This point is reached only when no verb and no usable block decided the turn.
        if (ended is null)
        {
            // No result event: a CLI that exited non-zero died mid-turn; otherwise the turn simply ended without one.
            return facts.ExitCode is not null and not 0
                ? new AgentTurnResult(AgentTurnOutcome.Failed, sessionId, prose, Denials: denials, Error: FailureText(facts))
                : new AgentTurnResult(AgentTurnOutcome.EndedWithoutResult, sessionId, prose, Denials: denials);
        }

        return ended.IsError
            ? new AgentTurnResult(
                AgentTurnOutcome.Failed,
                sessionId,
                prose,
                Denials: denials,
                Error: ended.Error ?? "The agent's turn ended in an error."
            )
            : new AgentTurnResult(AgentTurnOutcome.EndedWithoutResult, sessionId, prose, Denials: denials);
    }

    /// <summary>The one failure sentence a CLI that died mid-turn is reported by — its own last stderr line, or a bare exit code.</summary>
    private static string FailureText(AgentTurnFacts facts)
    {
        string? tail = facts.StdErrTail?.Trim();
        if (string.IsNullOrEmpty(tail))
        {
            return $"The agent's CLI exited with code {facts.ExitCode} before it finished the turn.";
        }

        // The tail is non-empty after trimming, so the split yields at least one entry and [^1] is
        // always valid. For example, "warn\nfatal: x\n" yields "fatal: x".
        string last = tail.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[^1];
        return $"The agent's CLI exited with code {facts.ExitCode}: {AgentFeed.OneLine(last, 300)}";
    }

    // ------------------------------------------------------------------
    // Structured blocks.
    // ------------------------------------------------------------------

    /// <summary>Finds the last fenced block with the given info string whose body parses as the expected JSON object.</summary>
    /// <returns>The parsed block and the prose around it, or <c>null</c> when the turn printed no such block.</returns>
    private static (T Block, string? Prose)? LastBlock<T>(string? text, string fence, Func<JsonElement, T?> parse)
        where T : class
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        string opener = "```" + fence;
        int found = text.LastIndexOf(opener, StringComparison.Ordinal);
        while (found >= 0)
        {
            int bodyStart = text.IndexOf('\n', found + opener.Length);
            // An opener with no newline after it has no body. It is skipped by leaving fenceClose
            // at -1.
            int fenceClose = bodyStart < 0 ? -1 : text.IndexOf("```", bodyStart, StringComparison.Ordinal);
            // Each later closing fence is tried in turn, so a ``` inside a JSON string does not
            // cut the body short. A -1 from IndexOf is below bodyStart and ends the loop.
            while (fenceClose > bodyStart)
            {
                // Only a real JSON object counts: a shell fence holding braces is prose, not a result.
                ReadOnlySpan<char> body = text.AsSpan(bodyStart + 1, fenceClose - bodyStart - 1).Trim();
                if (body.Length >= 2 && body[0] == '{' && body[^1] == '}')
                {
                    if (ParseObject(body.ToString(), parse) is { } block)
                    {
                        // The prose is everything outside this one block, including any earlier
                        // blocks. An empty remainder becomes null rather than "".
                        string prose = (text[..found] + text[(fenceClose + 3)..]).Trim();
                        return (block, prose.Length == 0 ? null : prose);
                    }
                }

                fenceClose = text.IndexOf("```", fenceClose + 1, StringComparison.Ordinal);
            }

            // LastIndexOf with a start index of -1 would throw, so a match at position 0 ends the
            // search explicitly. Otherwise the search moves to the next earlier opener. Only the
            // last block that parses wins.
            found = found == 0 ? -1 : text.LastIndexOf(opener, found - 1, StringComparison.Ordinal);
        }

        return null;
    }

    /// <summary>Parses one JSON object into the block the stage performer wants, or <c>null</c> when it is not that shape.</summary>
    private static T? ParseObject<T>(string json, Func<JsonElement, T?> parse)
        where T : class
    {
        try
        {
            // Depth 256, not the default 64: an agent-printed structured value can nest deeper than that,
            // and a well-formed block should still parse.
            using JsonDocument document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { MaxDepth = 256, AllowTrailingCommas = true }
            );
            // A root that is an array or a scalar is not a block of any kind.
            return document.RootElement.ValueKind != JsonValueKind.Object ? null : parse(document.RootElement);
        }
        catch (JsonException)
        {
            // An agent's result block is only valid if the whole object parses.
            return null;
        }
    }

    /// <summary>One string key off a result object, or <c>null</c> when it is absent or not text.</summary>
    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() is { Length: > 0 } text ? text : null
            : null;

    /// <summary>A fenced <c>zensavex-output</c> block: the stage's parsed output, or the agent's reported failure.</summary>
    internal sealed record OutputBlock(bool Failed, string? OutputJson, string? Summary, string? Prose)
    {
        public static OutputBlock? Find(string? text)
        {
            // Parse leaves Prose null, and the prose found around the block is filled in here.
            return LastBlock(text, "zensavex-output", Parse) is { } found ? found.Block with { Prose = found.Prose } : null;
        }

        private static OutputBlock Parse(JsonElement root)
        {
            string? status = root.TryGetProperty("status", out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
            string? summary = root.TryGetProperty("summary", out JsonElement text) && text.ValueKind == JsonValueKind.String
                ? text.GetString()
                : null;

            // Only the word "failed" in any letter case marks a failure. Any other or missing
            // status is a success.
            bool failed = string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);
            string? outputJson = null;
            if (root.TryGetProperty("output", out JsonElement output))
            {
                // An explicit "output": null stays null here. On a non-failed block it is then
                // replaced by the summary default below.
                outputJson = output.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? null
                    : output.GetRawText();
            }
            else if (status is null)
            {
                // No status and no output key: the whole block is the output object.
                outputJson = root.GetRawText();
            }

            if (!failed && outputJson is null)
            {
                // For example, a summary of "done" gives {"summary":"done"}, and no summary gives
                // "{}". A non-failed result therefore always carries output JSON. A failed block
                // may leave it null.
                outputJson = summary is null ? "{}" : JsonSerializer.Serialize(new Dictionary<string, string> { ["summary"] = summary });
            }

            return new OutputBlock(failed, outputJson, summary, null);
        }
    }

    /// <summary>A fenced <c>zensavex-question</c> block: a stage performer's question to the user.</summary>
    internal sealed record QuestionBlock(AgentTurnQuestion Question, string? Prose)
    {
        public static QuestionBlock? Find(string? text)
        {
            return LastBlock(text, "zensavex-question", Parse) is { } found ? new QuestionBlock(found.Block, found.Prose) : null;
        }

        private static AgentTurnQuestion? Parse(JsonElement root)
        {
            // "text" is accepted as a fallback key for the question. A block with neither key is
            // not a question and is skipped.
            string? question = Str(root, "question") ?? Str(root, "text");
            if (question is null)
            {
                return null;
            }

            ImmutableArray<string>.Builder options = ImmutableArray.CreateBuilder<string>();
            if (root.TryGetProperty("options", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement element in list.EnumerateArray())
                {
                    // Duplicates are compared ignoring case, and the first spelling is kept. A
                    // duplicate never uses up one of the MaxQuestionOptions slots. Options past
                    // the cap are dropped silently.
                    if (element.ValueKind == JsonValueKind.String
                        && element.GetString()?.Trim() is { Length: > 0 } option
                        && !options.Contains(option, StringComparer.OrdinalIgnoreCase)
                        && options.Count < MaxQuestionOptions)
                    {
                        options.Add(option);
                    }
                }
            }

            // Free text stays allowed unless the key is the literal false. A string "false" or a 0
            // does not disable it.
            bool allowFreeText = !root.TryGetProperty("allowFreeText", out JsonElement flag) || flag.ValueKind is not JsonValueKind.False;
            return new AgentTurnQuestion(
                question,
                options.ToImmutable(),
                Str(root, "recommendation") ?? Str(root, "recommend"),
                allowFreeText || options.Count == 0,
                Str(root, "context")
            );
        }
    }
}
