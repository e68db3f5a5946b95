using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Members the session's pieces call that none of them defines, written from their callers.
/// </summary>
public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// One model turn: the user's words (or none, when the transcript already says it), the
    /// question it answers, a repair to send before anything else, and the analyzer to run on
    /// when a retry picked another one.
    /// </summary>
    private Task ModelTurnAsync(
        string? userText,
        CancellationToken ct,
        string? repairFirst = null,
        SetupQuestion? origin = null,
        SetupAnalyzer? targetOverride = null)
    {
        if (targetOverride is not null && targetOverride != Snapshot.Analyzer)
            Set(s => s with { Snapshot = s.Snapshot with { Analyzer = targetOverride } });
        return RespondCoreAsync(origin, userText, repairFirst, ct);
    }

    /// <summary>
    /// A turn that answers <paramref name="origin"/> with the options picked: without words of
    /// the user's own, the labels of the picked options are what the turn says.
    /// </summary>
    private Task ModelTurnAsync(
        string? userText, CancellationToken ct, SetupQuestion? origin, IReadOnlyList<string>? optionIds)
    {
        var picked = origin is null || optionIds is null
            ? null
            : string.Join(", ", origin.Options.Where(o => optionIds.Contains(o.Id, StringComparer.Ordinal)).Select(o => o.Label));
        return ModelTurnAsync(userText ?? (string.IsNullOrEmpty(picked) ? null : picked), ct, null, origin);
    }
}

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// The conversation as a list the discovery pass edits in place: reading, replacing and
    /// removing lines writes the session's messages back.
    /// </summary>
    private MessageLog Log => new(this);

    private sealed class MessageLog(WorkflowSetupSession session)
    {
        private ImmutableArray<SetupMessage> Messages => session.Snapshot.Messages;

        public int Count => Messages.Length;

        public SetupMessage this[int index]
        {
            get => Messages[index];
            set => Write(Messages.SetItem(index, value.At == default ? value with { At = session._time.GetUtcNow() } : value));
        }

        public int IndexOf(SetupMessage message) => Messages.IndexOf(message);

        public void RemoveRange(int index, int count) => Write(Messages.RemoveRange(index, count));

        public void RemoveAll(Func<SetupMessage, bool> match) => Write(Messages.RemoveAll(m => match(m)));

        private void Write(ImmutableArray<SetupMessage> messages) =>
            session.Set(s => s with { Snapshot = s.Snapshot with { Messages = messages } });
    }

    /// <summary>Removes the conversation lines that <paramref name="match"/> picks.</summary>
    private void RemoveMessages(Func<SetupMessage, bool> match) => Log.RemoveAll(match);

    /// <summary>
    /// Rewrites the last line noted under <paramref name="key"/>, or adds it when there is none,
    /// so a line that reports progress stays one line.
    /// </summary>
    private string AddOrReplace(string key, SetupMessageKind kind, string text)
    {
        var messages = Snapshot.Messages;
        for (var i = messages.Length - 1; i >= 0; i--)
        {
            if (!string.Equals(messages[i].LocalKind, key, StringComparison.Ordinal)) continue;
            Log[i] = messages[i] with { Kind = kind, Text = text };
            return messages[i].Id;
        }
        return AddMessage(kind, text, key);
    }

    /// <summary>Says the history is being read, on the line the finished read will replace.</summary>
    private void StartHistory() => AddOrReplace("history", SetupMessageKind.Local, Texts.ReadingHistory);

    /// <summary>
    /// The text two ideas are compared by: lower case, letters and digits only, single spaces.
    /// </summary>
    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var builder = new System.Text.StringBuilder(text.Length);
        var space = false;
        foreach (var c in text.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) { if (space && builder.Length > 0) builder.Append(' '); builder.Append(c); space = false; }
            else space = true;
        }
        return builder.ToString();
    }

    /// <summary>What an ideas request gives the model: the goal and the history digest.</summary>
    private string IdeaUserInput(HistoryDigest digest)
    {
        var goal = Snapshot.Discovery?.Goal;
        return (string.IsNullOrWhiteSpace(goal) ? "" : "Goal: " + goal + "\n") + "History digest:\n" + digest.Text + "\n";
    }

    /// <summary>
    /// The ideas of a reply that cite facts this digest holds; a reply that is no list of ideas
    /// throws, which the caller reports as a failed search.
    /// </summary>
    private static IEnumerable<SetupHistoryIdea> Parse(HistoryDigest digest, string? json)
    {
        var ideas = (json is null ? null : SetupDiscoveryContract.Read(json))
            ?? throw new InvalidDataException("The analyzer returned an unreadable list of workflows.");
        var facts = digest.Model.Facts.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        return ideas.Where(i => i.FactIds.Any(facts.Contains));
    }
}

/// <summary>The fixed words and sizes of the discovery conversation.</summary>
internal static class SetupDiscoveryFlow
{
    /// <summary>The answer that holds the user's goal.</summary>
    public const string GoalAnswerKey = "goal";

    /// <summary>The option that turns every idea down.</summary>
    public const string NoneOption = "none";

    /// <summary>How many ideas one screen shows, and how many more "more" shows.</summary>
    public const int IdeaBatchSize = 3;

    /// <summary>The most ideas one request for more may add.</summary>
    public const int ExtraIdeaLimit = 3;

    public const string ExtraIdeasTitle = "More ideas";

    /// <summary>The goals offered as buttons when discovery starts.</summary>
    public static ImmutableArray<string> QuickChoices { get; } =
        ["explore", "review", "report", "Explore my recurring work", "Speed up reviews", "Prepare team updates"];

    public const string ExtraIdeasInstruction = SetupDiscoveryContract.Instructions
        + "\r\nThe user has seen the current shortlist and wants other directions: return only ideas that differ from it.";
}

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// The progress line once a history read is in hand: the analysis stage, from now, on the
    /// session's analyzer, over what the read collected.
    /// </summary>
    private SetupProgress OutcomeProgress(HistoryDigestOutcome? outcome) =>
        new(SetupProgressStage.AnalyzingHistory, _time.GetUtcNow(), Snapshot.Analyzer ?? TurnAnalyzer(),
            outcome is null ? _facts! : HistoryDigestFacts.Of(outcome.Digest, outcome.ClaudeProfiles));
}

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// A turn whose answer carries no draft: the model's reply is said, then the connection it
    /// needs is asked for, or its question is asked, or the start is handed back when it names
    /// the manual or the template way.
    /// </summary>
    private async Task AnsweredAsync(SetupModelAnswer answer, string? reply, SetupEnvironment environment, CancellationToken ct)
    {
        if (reply is not null)
            AddMessage(SetupMessageKind.Assistant, reply);

        if (answer.Connection is { } connection && !environment.IsConnected(connection.Kind))
        {
            NeedConnection(connection.Kind, connection.Reason, connection.ProjectKey, connection.SampleIssue);
            return;
        }

        if (answer.Question is { } asked)
        {
            var document = Snapshot.Proposal is { } proposal ? WorkflowDocuments.Parse(proposal.Yaml).Document : null;
            var question = ModelQuestion(asked, document!);
            Answering(question);
            Set(s => s with
            {
                PendingText = null,
                Snapshot = s.Snapshot with { Phase = SetupPhase.Asking, Question = question, IsBusy = false, BusyText = null },
            });
            return;
        }

        if (answer.Next is SetupModelContract.NextManual or SetupModelContract.NextTemplates)
        {
            await OfferStartAsync(reply ?? Texts.StartQuestion, ct).ConfigureAwait(false);
            return;
        }

        Settle(StablePhase(Snapshot));
    }
}

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// A history already gathered is checked again without reading it a second time: a thin one
    /// hands the start back, any other goes to the model.
    /// </summary>
    private Task VerifyAsync(HistoryDigestOutcome outcome, CancellationToken ct) =>
        outcome.Digest.IsThin ? OfferStartAsync(Texts.ThinHistory, ct) : ModelTurnAsync(null, ct);
}

/// <summary>The start question's fixed options.</summary>
internal static class StartSetupQuestion
{
    /// <summary>The option that opens the connection sheet.</summary>
    public const string ConnectionOption = "connection";

    /// <summary>Asked when the history is too thin to propose from: describe it, or start from a template.</summary>
    public static SetupQuestion HistoryThin(SetupTexts texts) =>
        new("start.thin", texts.ThinHistory,
            [new SetupOption("manual", texts.DescribeOption), new SetupOption("templates", texts.PickTemplate)],
            false, true, "start");
}

/// <summary>What the connection sheet offers beside connecting: build a local element instead, or let the agent do the step.</summary>
internal static class VerificationIntake
{
    public const string CreateElement = "create-element";
    public const string AskAgent = "ask-agent";
}

public sealed partial class WorkflowSetupSession
{
    /// <summary>A chosen option answers the decision its question was asked for, so that decision is what the next draft is credited with.</summary>
    private void ApplyCaptures(string answerId, SetupQuestionPart part)
    {
        if (Snapshot.Question is { Decides: { } decides } asked && asked.AnswerId == answerId && asked.Options.Any(o => part.Options.Contains(o)))
            Set(s => s with { LastAnswered = decides });
    }

    /// <summary>The question stays asked while the decision it was answered with produced no draft.</summary>
    private SetupQuestion? BlockedQuestion(SetupDecision answered) =>
        Snapshot.Question is { } question && question.Decides == answered ? question : null;
}
