using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Projects the agent's <see cref="AgentStreamEvent"/> stream into the
/// conversation shown in the detail pane — one chat turn per event,
/// built from the same stream that drives the run's status and
/// artifacts.
/// <para>
/// It owns the cross-event state: the session note is shown once, and
/// the projector remembers which commands are checks (builds and tests),
/// so a result for one renders as a check result, not a plain tool
/// result. Events that have no place in the transcript emit nothing.
/// </para>
/// </summary>
public sealed partial class AgentFeedProjector
{
    /// <summary>
    /// Keyed by call id, ordinally. An entry is added for every started call and never removed, so
    /// it lasts as long as the projector. A finished event whose id was never started falls back to
    /// a plain tool result.
    /// </summary>
    private readonly Dictionary<string, Call> _calls = new(StringComparer.Ordinal);
    private bool _sessionShown;

    /// <summary>
    /// Renders one stream event as the turns to append next — usually one,
    /// none for events that have no place in the transcript.
    /// </summary>
    /// <param name="e">The event, in the order the agent produced it.</param>
    /// <param name="at">The event's wall-clock time.</param>
    public IReadOnlyList<AgentFeedItem> Project(AgentStreamEvent e, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(e);
        switch (e)
        {
            // Only the first SessionStarted gives a note. A later one, such as a resumed session,
            // matches the next case and emits nothing.
            case AgentStreamEvent.SessionStarted started when !_sessionShown:
                _sessionShown = true;
                return [Item(at, AgentFeedKind.Note,
                    started.Model is { Length: > 0 } model
                        ? $"Session {started.SessionId} · {model}"
                        : $"Session {started.SessionId}")];
            case AgentStreamEvent.SessionStarted:
                return [];
            case AgentStreamEvent.AssistantText text:
                return [Item(at, AgentFeedKind.Assistant, text.Text)];
            case AgentStreamEvent.Thinking thinking:
                return [Item(at, AgentFeedKind.Thinking, thinking.Text)];
            case AgentStreamEvent.ToolStarted tool:
                return [Started(tool, at)];
            case AgentStreamEvent.ToolFinished finished:
                return [Finished(finished, at)];
            case AgentStreamEvent.ToolDenied denied:
                return [Item(at, AgentFeedKind.Error, $"Permission denied: {denied.Tool}",
                    denied.Tool, denied.CallId, isError: true)];
            case AgentStreamEvent.TurnEnded ended:
                return [Item(at, AgentFeedKind.TurnEnd,
                    ended.IsError ? ended.Error ?? "The turn ended in an error." : "The turn ended.",
                    isError: ended.IsError)];
            case AgentStreamEvent.Note note:
                return [Item(at, AgentFeedKind.Note, note.Text)];
            case AgentStreamEvent.ErrorReported error:
                return [Item(at, AgentFeedKind.Error, error.Message, isError: true)];
            default:
                return [];
        }
    }

    /// <summary>
    /// Whether a command asks the human a question or offers a proposal —
    /// shown as a <see cref="AgentFeedKind.Question"/> card. Recognised by
    /// shape: a <c>zensavex run ask</c>/<c>zensavex run propose</c> invocation
    /// that is not a help request. Leading assignments and keywords
    /// (<c>time zensavex run ask …</c>, <c>then zensavex run ask …</c>) are
    /// skipped, so such a wrapper is still recognised; a script passed to
    /// another shell as data (<c>bash -c</c>, <c>sh -c</c>) is not.
    /// </summary>
    public static bool IsQuestionCommand(string command)
    {
        if (string.IsNullOrEmpty(command)) return false;

        foreach (var words in SimpleCommands(command))
        {
            int index = 0;
            // Skips leading prefixes so "FOO=1 time zensavex run ask" still starts at "zensavex". "env"
            // is skipped as a word, and any assignments after it are skipped by the same loop.
            while (index < words.Count
                   && (Assignment().IsMatch(words[index])
                       || words[index] is "then" or "else" or "time" or "exec" or "do"
                            or "command" or "env" or "!" or "{"))
                index++;

            // Needs at least "zensavex run ask" after the prefixes. A help flag anywhere after the
            // verb, such as "zensavex run ask --help", makes it a help request, not a question.
            if (words.Count - index >= 3
                && IsZensavex(words[index])
                && words[index + 1] == "run"
                && words[index + 2] is "ask" or "propose"
                && !words.Skip(index + 3).Any(static w =>
                    w is "--help" or "-h" or "help"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// "/usr/bin/zensavex" and "C:\\tools\\ZENSAVEX.EXE" both match, but "Zensavex" does not, because only
    /// the ".exe" form ignores case. A word ending in a slash leaves an empty name and does not
    /// match.
    /// </summary>
    private static bool IsZensavex(string word) =>
        word is "$ZENSAVEX_CLI" or "${ZENSAVEX_CLI}" or "$env:ZENSAVEX_CLI"
        || (word[(word.LastIndexOfAny(['/', '\\']) + 1)..] is { Length: > 0 } name
            && (string.Equals(name, "zensavex", StringComparison.Ordinal)
                || string.Equals(name, "zensavex.exe", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The command's simple commands — the runs of words between whatever
    /// can spawn another process. Outside quotes, command substitution and
    /// backticks start new runs of words; quoted text stays one word, so a
    /// script passed as data (<c>bash -c "x=$(zensavex run check …)"</c>)
    /// stays data.
    /// </summary>
    private static List<List<string>> SimpleCommands(string line)
    {
        var commands = new List<List<string>>();
        var words = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;

        void EndWord()
        {
            if (inWord) words.Add(word.ToString());
            word.Clear();
            inWord = false;
        }

        void EndCommand()
        {
            EndWord();
            if (words.Count > 0) commands.Add(words);
            words = [];
        }

        // '\0' means no quote is open. Inside quotes only the matching quote closes it, so
        // separators there stay part of the word.
        char quote = '\0';
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (quote != '\0')
            {
                // Inside double quotes, a backslash escapes only '"', '`', '$' and '\\', and then
                // only the escaped character is kept. In any other case the backslash is kept
                // literally, and single quotes escape nothing.
                if (c == quote) quote = '\0';
                else if (c == '\\' && quote == '"' && i + 1 < line.Length
                         && line[i + 1] is '"' or '`' or '$' or '\\')
                    word.Append(line[++i]);
                else word.Append(c);
                continue;
            }

            switch (c)
            {
                // An empty quoted string ('' or "") still counts as a word, because inWord is set
                // even though nothing is appended.
                case '\'' or '"':
                    quote = c;
                    inWord = true;
                    break;
                // A backslash before a newline is a line continuation. Both characters are
                // dropped, and the current word is not ended.
                case '\\' when i + 1 < line.Length && line[i + 1] == '\n':
                    i++;
                    break;
                // A trailing backslash at the very end of the line has no next character, so it
                // falls through to default and is kept as-is.
                case '\\' when i + 1 < line.Length:
                    word.Append(line[++i]);
                    inWord = true;
                    break;
                // Anything that can start another process ends the current simple command. For
                // example, "a && zensavex run ask" gives [a] and [zensavex, run, ask], and "$(" splits
                // at '('.
                case '\r' or '\n' or ';' or '|' or '&' or '`' or '(' or ')':
                    EndCommand();
                    break;
                case ' ' or '\t':
                    EndWord();
                    break;
                default:
                    word.Append(c);
                    inWord = true;
                    break;
            }
        }
        // Flushes the last word and command. An empty or separator-only line yields an empty list.
        EndCommand();
        return commands;
    }

    /// <summary>
    /// One item the operator typed — a message, or an answer to the
    /// question it continues.
    /// </summary>
    /// <param name="text">What the operator entered.</param>
    /// <param name="at">When they sent it.</param>
    /// <param name="resume">
    /// Whether this continued the turn the run is blocked on. Otherwise it
    /// started a turn of its own.
    /// </param>
    public static AgentFeedItem Input(string text, DateTimeOffset at, bool resume) => Item(
        at, resume ? AgentFeedKind.Answer : AgentFeedKind.InputSent, text);

    /// <summary>
    /// Shows a tool call: a command as itself, anything else by its tool
    /// and a short summary of its input.
    /// </summary>
    private AgentFeedItem Started(AgentStreamEvent.ToolStarted tool, DateTimeOffset at)
    {
        if (tool.Command is { Length: > 0 } command)
        {
            // A command that both asks a question and matches a check is recorded as a check. Its
            // result therefore renders as a check result, while the call itself shows as a
            // Question.
            bool check = CheckCommand().IsMatch(command);
            _calls[tool.CallId] = new Call(tool.Tool, check);
            return Item(at, IsQuestionCommand(command) ? AgentFeedKind.Question
                : AgentFeedKind.ToolCall, command,
                tool: tool.Tool, callId: tool.CallId);
        }

        // A repeated call id overwrites the earlier entry, so the latest start decides how its
        // result is styled.
        _calls[tool.CallId] = new Call(tool.Tool, false);
        return Item(at, AgentFeedKind.ToolCall,
            tool.InputSummary.Length == 0 ? tool.Tool : $"{tool.Tool} {tool.InputSummary}",
            tool: tool.Tool, callId: tool.CallId);
    }

    /// <summary>
    /// Shows a tool result, styled as a check result when its call was one.
    /// </summary>
    private AgentFeedItem Finished(AgentStreamEvent.ToolFinished finished, DateTimeOffset at)
    {
        // When the call was never seen, call is null: the tool is left blank and the result is a
        // plain ToolResult.
        var call = _calls.GetValueOrDefault(finished.CallId);
        var kind = call?.Check == true ? AgentFeedKind.Check : AgentFeedKind.ToolResult;
        return Item(at, kind, finished.Output, tool: call?.Tool, callId: finished.CallId,
            isError: finished.IsError, exitCode: finished.ExitCode);
    }

    /// <summary>
    /// Builds one feed item, clipping over-long bodies to their head and
    /// tail.
    /// </summary>
    private static AgentFeedItem Item(
        DateTimeOffset at,
        AgentFeedKind kind,
        string text,
        string? tool = null,
        string? callId = null,
        bool isError = false,
        int? exitCode = null)
    {
        // Every body is capped at 16384 before storing. The store's 4 MiB line limit relies on
        // this.
        string clipped = AgentFeed.HeadAndTail(text, 16384, out bool truncated);
        return new AgentFeedItem(
            0,
            at,
            kind,
            clipped,
            tool,
            string.IsNullOrEmpty(callId) ? null : callId,
            exitCode,
            isError,
            truncated);
    }

    private sealed record Call(string Tool, bool Check);

    // Test drivers and build commands; a command matching one is a check.
    [GeneratedRegex(
        @"(?:^|[\s;&|(])(?:dotnet\s+(?:test|build)|npm\s+(?:run\s+)?(?:test|build)|yarn\s+(?:test|build)|pnpm\s+(?:run\s+)?(?:test|build)|pytest|python3?\s+-m\s+(?:pytest|unittest)|cargo\s+(?:test|build|check)|go\s+(?:test|build|vet)|make(?:\s|$)|gradlew?\s+\S*(?:test|build)|mvn\s+\S*(?:test|verify|package)|jest|vitest|swift\s+(?:test|build)|xcodebuild)",
        RegexOptions.CultureInvariant)]
    private static partial Regex CheckCommand();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*=", RegexOptions.CultureInvariant)]
    private static partial Regex Assignment();
}
