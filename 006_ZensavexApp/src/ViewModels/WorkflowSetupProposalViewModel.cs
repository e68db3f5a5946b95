using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>The finished workflow, shown as what it will do before anything is saved.</summary>
public sealed partial class WorkflowSetupProposalViewModel
{
    /// <summary>
    /// Compared case-insensitively in IsTriggered, but TriggerSentence lowercases the event first,
    /// so the two agree on "Zensavex.Manual" as well.
    /// </summary>
    private const string ManualEvent = "zensavex.manual";

    public WorkflowSetupProposalViewModel(SetupProposal proposal)
    {
        ArgumentNullException.ThrowIfNull(proposal);

        Proposal = proposal;
        Evidence = [.. proposal.Evidence.Select(e => new WorkflowSetupEvidenceViewModel(e))];
        Elements = [.. proposal.Elements.Select(e => new WorkflowSetupElementViewModel(e))];

        // Parse failure leaves Document null rather than throwing, so the card still shows name,
        // evidence and YAML; every reader below must handle the null.
        Document = WorkflowDocuments.Parse(proposal.Yaml).Document;

        // An empty diff passes null rather than an empty set, so the rows mark nothing as touched
        // instead of everything as untouched.
        Stages = Document is null
            ? Array.Empty<WorkflowStageRowViewModel>()
            : WorkflowStageRowViewModel.For(Document.Graph, proposal.Diff.IsDefaultOrEmpty ? null : WorkflowProposalDiff.TouchedNodes(proposal.Diff), proposal.Answered);

        // Only the first trigger node is read; a graph without one, or an unparsed document,
        // leaves the trigger null.
        var trigger = Document?.Graph.Nodes.FirstOrDefault(n => n.Type == Zensavex.Application.Dto.Automation.WorkflowNodeType.Trigger);
        string? eventId = trigger?.GetText("event");
        // Whitespace-only text is trimmed to an empty string rather than turned into null, so it
        // is not treated as "does not wait".
        TriggerEvent = string.IsNullOrEmpty(eventId) ? null : eventId.Trim();
        Trigger = WorkflowTriggerPresentation.ServiceFor(TriggerEvent);
        // The project is read only when a trigger node exists; without one the sentence falls back
        // to "a Jira ticket".
        TriggerLine = TriggerSentence(TriggerEvent, trigger is null ? null : ProjectOf(trigger));
    }

    public SetupProposal Proposal { get; }

    /// <summary>Which file version produced this card, so the card can say which one it is about.</summary>
    public int Revision => Proposal.Revision;

    public string Name => Proposal.Name;

    /// <summary>The parsed <c>workflow:</c> document, or null when the YAML would not open.</summary>
    public WorkflowDocument? Document { get; }

    /// <summary>The shipped event the workflow waits for, or null when it does not wait at all.</summary>
    public string? TriggerEvent { get; }

    /// <summary>The service this workflow starts on, or null when a neighbouring program must say when to run — <c>zensavex.manual</c>.</summary>
    public WorkflowTriggerService? Trigger { get; }

    /// <summary>The single extra sentence the picker is allowed for this workflow.</summary>
    public string? TriggerLine { get; }

    /// <summary>Whether Zensavex starts the workflow itself, as opposed to leaving it to a program to call.</summary>
    public bool IsTriggered => TriggerEvent is not null && !string.Equals(TriggerEvent, ManualEvent, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<WorkflowSetupEvidenceViewModel> Evidence { get; }

    /// <summary>Whether there is anything to show under "Based on your real history".</summary>
    public bool HasEvidence => Evidence.Count > 0;

    public bool IsUnverified => Proposal.Unverified;

    public IReadOnlyList<string> Warnings => Proposal.Warnings;
    public bool HasWarnings => !Proposal.Warnings.IsDefaultOrEmpty;
    public IReadOnlyList<string> RepositoryWarnings => Proposal.RepositoryWarnings;
    public bool HasRepositoryWarnings => !Proposal.RepositoryWarnings.IsDefaultOrEmpty;

    /// <summary>Real automation elements this workflow calls, already resolved (Shell calls are not elements).</summary>
    public IReadOnlyList<WorkflowSetupElementViewModel> Elements { get; }

    public bool HasElements => Elements.Count > 0;

    /// <summary>The stages as printed when the picker is expanded.</summary>
    public IReadOnlyList<WorkflowStageRowViewModel> Stages { get; }

    /// <summary>The YAML that will be kept if the user accepts.</summary>
    public string Yaml => Proposal.Yaml;

    /// <summary>One stage's name in the user's words — its <c>name:</c>, else its id.</summary>
    public string NodeName(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        string? name = Document?.Graph.FindNode(id)?.Name;
        return string.IsNullOrEmpty(name) ? id : name.Trim();
    }

    /// <summary>
    /// The one sentence the picker adds about a workflow's trigger: what starting it will reach, beyond the bare service
    /// name. <paramref name="project"/> is the Jira project the trigger's JQL looks at, when it can be read — so the
    /// sentence can say <c>an IOS ticket</c> without knowing the project's full name (the article follows how the first
    /// letter is spoken).
    /// </summary>
    internal static string TriggerSentence(string? eventId, string? project)
    {
        // The vowel-sound list covers letters spoken with a leading vowel, so "IOS" gives "an IOS
        // ticket" and "FX" gives "an FX ticket", while "UX" gives "a UX ticket". ProjectOf never
        // returns an empty string, so project[0] is safe from that caller.
        string ticket = project is null
            ? "a Jira ticket"
            : $"{("AEFHILMNORSX".Contains(char.ToUpperInvariant(project[0]), StringComparison.Ordinal) ? "an " : "a ")}{project} ticket";

        // Lowercased before matching, so "Jira.Issue.Assigned" hits the same arm; every constant
        // here must therefore be written in lower case.
        return eventId?.ToLowerInvariant() switch
        {
            null or ManualEvent            => "Starts when you run it",
            "jira.issue.assigned"          => $"Starts when {ticket} is assigned to you",
            "jira.issue.statuschanged"     => $"Starts when {ticket} changes status",
            "jira.comment.created"         => $"Starts on a new comment on {ticket}",
            "pr.checks.failed"             => "Starts when a pull request's checks fail",
            "pr.checks.passed"             => "Starts when a pull request's checks pass",
            "pr.review.approved"           => "Starts when a pull request is approved",
            "pr.review.changesrequested"   => "Starts when a reviewer requests changes",
            "pr.comment.created"           => "Starts on a new pull request comment",
            "pr.merged"                    => "Starts when a pull request is merged",
            "pr.closed"                    => "Starts when a pull request is closed",
            "telegram.message"             => "Starts on a Telegram message",
            "schedule"                     => "Starts on a schedule",
            _                              => WorkflowFormat.IsWebhookEvent(eventId)
                                                ? "Starts when a webhook arrives"
                                                : $"Starts on {WorkflowTriggerPresentation.Readable(eventId!)}",
        };
    }

    /// <summary>The project the trigger is about, read out of its own <c>with.jql</c> — or null when there is none to read.</summary>
    private static string? ProjectOf(Zensavex.Application.Dto.Automation.WorkflowNode trigger)
    {
        // A missing or non-mapping with:, a non-scalar jql, or an absent value all give null
        // instead of throwing.
        if (trigger.Get("with") is not YamlMapping with || with.Get("jql") is not YamlScalar jql || jql.IsAbsent)
        {
            return null;
        }

        var match = JqlProject().Match(jql.Value);
        // Upper-cased so "ios" and "IOS" produce the same sentence.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>Only a project clause is read out of the JQL.</summary>
    [GeneratedRegex(@"project\s*(?:=|in)\s*\(?\s*""?([A-Za-z][A-Za-z0-9]{1,9})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JqlProject();
}
