using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <b>The connection-rules gate</b> — decides whether a write a run asks for may go ahead, from the
/// confirmed rules of the project the write concerns.
/// </summary>
/// <remarks>
/// <para>
/// A write is allowed only when the stored rules are confirmed and permit its kind. Otherwise the
/// gate produces a question; the user's answer is recorded through <see cref="Confirm"/>, which
/// stores the adjusted body together with its hash, when and by whom it was confirmed, and the
/// ticket observed at that moment.
/// </para>
/// <para>The rules are <b>per project</b> — <see cref="ProjectOf"/> resolves the project
/// <b>the run concerns</b>.</para>
/// </remarks>
public sealed class RulesGate
{
    /// <summary>The grant kind for full connection-tool access.</summary>
    public const string FullAccess = "agent.fullAccess";

    /// <summary>The project rule set used when no ticket resolves one.</summary>
    public const string DefaultProject = "default";

    /// <summary>How often a contended rule set is re-read and rewritten before giving up.</summary>
    private const int WriteAttempts = 3;

    private readonly IProjectRulesStore _store;
    private readonly ILogger _logger;

    public RulesGate(IProjectRulesStore store, ILogger<RulesGate>? logger = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? NullLogger<RulesGate>.Instance;
    }

    /// <summary>
    /// The project a run is about: <see cref="TicketSubject.Project"/> when the workflow recorded
    /// one, else the target's <c>project</c>, else the first segment of the subject key (the part
    /// before the project's dash), else <see cref="DefaultProject"/>.
    /// </summary>
    public static string ProjectOf(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // The recorded project wins over the target and the key, so a ticket moved between
        // projects keeps the rules of the project the workflow allocated.
        string? allocated = run.Subject?.Project;
        if (allocated is { Length: > 0 })
            return allocated.Trim();
        string? fromTarget = run.Target["project"].AsText();
        if (fromTarget is { Length: > 0 })
            return fromTarget.Trim();
        string? key = run.Subject?.Key;
        int dash = key is null ? -1 : key.IndexOf('-', StringComparison.Ordinal);
        // A key that starts with a dash gives index 0 and falls to the default, so an empty
        // project name is never returned; a key such as "ABC-12" yields "ABC", untrimmed, unlike
        // the two branches above.
        return dash > 0 ? key![..dash] : DefaultProject;
    }

    /// <summary>
    /// The project's stored rules, or <c>null</c> when nothing is stored yet. An
    /// <see cref="ArgumentException"/> from the read is logged and <c>null</c> is returned.
    /// </summary>
    public ProjectRules? Read(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        try
        {
            return _store.Read(run.WorkflowId, ProjectOf(run));
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "The rules of run {RunId} cannot be read", run.Id);
            return null;
        }
    }

    /// <summary>The grants stored in the project's rules, or none when nothing can be read.</summary>
    public System.Collections.Immutable.ImmutableArray<string> GrantsOf(AutomationRun run)
        => Read(run)?.Grants ?? System.Collections.Immutable.ImmutableArray<string>.Empty;


    // -----------------------------
    // The per-run read
    // -----------------------------

    /// <summary>
    /// The verdict for one write of <paramref name="actionKind"/> in <paramref name="run"/> —
    /// <see cref="RuleGateVerdict.Allowed"/> when the project's confirmed rules already permit it,
    /// or an <see cref="RuleGateVerdict.Ask"/> when they do not.
    /// </summary>
    public RuleGateVerdict Check(AutomationRun run, string actionKind, RunTexts texts)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(actionKind);
        ArgumentNullException.ThrowIfNull(texts);
        return Evaluate(Read(run), run, actionKind, texts);
    }

    /// <summary>
    /// The pure verdict the gate rests on — <paramref name="rules"/> <c>null</c> runs on the draft
    /// defaults (<see cref="ProjectRules.Draft"/>). Anything but a confirmed body that permits the
    /// kind yields an <i>Ask</i> whose proposal is the body adjusted by this one write
    /// (<see cref="Allow"/>), its question built from <see cref="Describe"/> of that body and the
    /// changes against the confirmed one.
    /// </summary>
    public static RuleGateVerdict Evaluate(ProjectRules? rules, AutomationRun run, string actionKind, RunTexts texts)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(actionKind);
        ArgumentNullException.ThrowIfNull(texts);
        // The stored rules' own project name wins over ProjectOf, so the question names the rule
        // set that was actually read.
        string project = rules?.Project ?? ProjectOf(run);
        ProjectRules asked = rules ?? ProjectRules.Draft(run.WorkflowId, project,
            run.Subject?.Connection ?? "");

        // Only a confirmed stored body lets a write through without asking.
        if (rules is not null && ProjectRulesStore.IsConfirmed(rules) && Allows(rules.Rules, actionKind))
            return RuleGateVerdict.Allowed.Instance;

        ProjectRules proposed = asked with { Rules = Allow(asked.Rules, actionKind) };
        // With no earlier confirmation there is nothing to compare against, so the change list is
        // empty and the question shows only the full description.
        System.Collections.Immutable.ImmutableArray<RuleChange> changes = rules?.Confirmed is null
            ? System.Collections.Immutable.ImmutableArray<RuleChange>.Empty
            : ProjectRulesDiff.Compare(rules.Confirmed.Body, proposed.Rules);
        string question = texts.RuleQuestion(project, Describe(proposed.Rules, texts),
            ProjectRulesDiff.Render(changes), actionKind);
        return new RuleGateVerdict.Ask(question, project, proposed, changes);
    }

    /// <summary>Whether the body permits this kind of write.</summary>
    /// <remarks>
    /// A comment or a transition is governed by <c>MayComment</c> / <c>MayTransition</c>; every
    /// other kind must be listed in <c>AllowedActions</c>.
    /// </remarks>
    public static bool Allows(ProjectRuleBody body, string actionKind)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Kinds are matched ordinally and case-sensitively, so "Jira.addComment" falls to the
        // AllowedActions list rather than the comment flag.
        return actionKind switch
        {
            AddComment => body.MayComment,
            Transition => body.MayTransition,
            _ => body.AllowedActions.Contains(actionKind, StringComparer.Ordinal),
        };
    }

    // the two kinds that have a rule flag of their own
    private const string AddComment = "jira.addComment";
    private const string Transition = "jira.transitionIssue";

    /// <summary>
    /// The body adjusted to permit <paramref name="actionKind"/>: the same body where it already
    /// permits the write, otherwise with the kind's flag set or the kind added to the sorted list
    /// of allowed actions.
    /// </summary>
    public static ProjectRuleBody Allow(ProjectRuleBody body, string actionKind)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Returning the same instance keeps the hash unchanged, so confirming an already permitted
        // kind stores the body as it was.
        if (Allows(body, actionKind))
            return body;
        return actionKind switch
        {
            AddComment => body with { MayComment = true },
            Transition => body with { MayTransition = true },
            _ => body with { AllowedActions = body.AllowedActions.Add(actionKind)
                .OrderBy(x => x, StringComparer.Ordinal).ToImmutableArray() },
        };
    }

    /// <summary>
    /// Records that the user said yes to <paramref name="actionKind"/> on this run, updating the
    /// <b>project's</b> body so it permits the kind and storing the confirmation. Written with the
    /// same compare-and-swap loop as every update.
    /// </summary>
    /// <param name="expectedHash">
    /// The hash of the adjusted body the question showed. A fresh read that hashes differently
    /// writes nothing and returns <c>false</c>. <c>null</c> checks nothing.
    /// </param>
    public bool Confirm(AutomationRun run, string actionKind, string by, DateTimeOffset now,
        string? expectedHash = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        return Update(run, rules =>
        {
            // The change runs against the freshly read rules on every attempt, so a concurrent
            // edit is folded in rather than overwritten.
            ProjectRuleBody updated = Allow(rules.Rules, actionKind);
            string proposed = ProjectRulesStore.HashOf(updated);
            // If another writer changed the body since the question was shown, the adjusted body
            // hashes differently and the user's yes is not applied to rules they never saw.
            if (expectedHash is not null && !string.Equals(proposed, expectedHash, StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "The rules of {Workflow}/{Project} changed since run {RunId}'s question showed them; not confirmed",
                    rules.WorkflowId, rules.Project, run.Id);
                return null;
            }
            // The linked ticket is preferred over the subject key, so the observation records the
            // issue whose status was actually seen.
            string? ruleKey = run.Links.Ticket?.Key ?? run.Subject?.Key;
            RuleObservation observation = new RuleObservation(ruleKey, run.Links.Ticket?.Status);
            return rules with
            {
                Rules = updated,
                Confirmed = new RuleConfirmation(proposed, now, by, observation, updated),
            };
        });
    }

    /// <summary>
    /// Replaces the <b>project's</b> rule body with <paramref name="body"/> — the same
    /// compare-and-swap loop as <see cref="Confirm"/>.
    /// </summary>
    public bool Replace(AutomationRun run, ProjectRuleBody body)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(body);
        return Update(run, rules => rules with { Rules = body });
    }

    /// <summary>
    /// Adds <paramref name="tool"/> to the project's grants unless it is already there. Same
    /// compare-and-swap loop as <see cref="Confirm"/>.
    /// </summary>
    public bool Grant(AutomationRun run, string tool)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(tool);
        // Grants compare ordinally, so "Tool" and "tool" are stored as two entries; an existing
        // grant still rewrites the unchanged rules and bumps the revision.
        return Update(run, rules =>
            rules.Grants.Contains(tool, StringComparer.Ordinal)
                ? rules
                : rules with { Grants = rules.Grants.Add(tool) });
    }

    // -----------------------------
    // The question's explanation
    // -----------------------------

    /// <summary>
    /// «• Statuses: In Progress — «In Progress», «Blocked»; …» — what confirming would permit,
    /// one line per rule, followed by the engine-owned sections listed compactly.
    /// </summary>
    public static string Describe(ProjectRuleBody body, RunTexts texts)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(texts);
        List<string> lines = [];
        if (body.Statuses is { } statuses)
        {
            List<string> parts = [];
            Segment(texts.RuleInProgress, statuses.InProgress, parts);
            Segment(texts.RuleTesting, statuses.Testing, parts);
            Segment(texts.RuleReturned, statuses.Returned, parts);
            Segment(texts.RuleDone, statuses.Done, parts);
            if (parts.Count > 0)
                lines.Add("• " + texts.RuleStatuses + ": " + string.Join("; ", parts));
        }
        if (body.OnReturn is { } onReturn)
            lines.Add($"• {texts.RuleOnReturn}: {onReturn.Action}{(onReturn.Harness is { } harness ? " (" + harness + ")" : "")}");
        if (body.Merge is { } merge)
            lines.Add($"• {texts.RuleMerge}: {merge.Mode}{(merge.Strategy is { } strategy ? " (" + strategy + ")" : "")}");
        lines.Add("• " + texts.RuleMayComment + ": " + (body.MayComment ? texts.Yes : texts.No));
        lines.Add("• " + texts.RuleMayTransition + ": " + (body.MayTransition ? texts.Yes : texts.No));
        if (!body.AllowedActions.IsEmpty)
            lines.Add("• " + texts.RuleAllowed + ": " + string.Join(", ", body.AllowedActions));

        // The engine-owned sections are read from the serialized form, so only keys in this fixed
        // list appear, in this order, whatever the body holds.
        RunValue value = ProjectRulesStore.ToRunValue(body);
        foreach (string key in new[] { "transitions", "completion", "agent", "planApproval", "review", "deploy" })
            if (value[key] is RunMap section && section.Entries.Count > 0)
                lines.Add("• " + key + ": " + Compact(section));
        return lines.Count == 0 ? texts.RuleNothing : string.Join("\n", lines);
    }

    /// <summary>One labelled name list — omitted when the list is empty.</summary>
    private static void Segment(string label, System.Collections.Immutable.ImmutableArray<string> names, List<string> parts)
    {
        if (!names.IsEmpty)
            parts.Add(label + " — " + string.Join(", ", names.Select(n => "«" + n + "»")));
    }

    /// <summary>Renders one engine-owned section compactly for the question — text values as
    /// «agent=claude», other values as JSON, empty values omitted.</summary>
    private static string Compact(RunMap section)
    {
        System.Text.StringBuilder text = new();
        foreach ((string key, RunValue value) in section.Entries)
        {
            // Null, empty lists and empty maps are skipped so the question does not show settings
            // that carry no value.
            if (value.IsNull || value is RunList { Items.IsEmpty: true } || value is RunMap { Entries.Count: 0 })
                continue;
            if (text.Length > 0)
                text.Append(", ");
            text.Append(key).Append('=')
                .Append(value is RunText scalar ? scalar.Value : value.ToJson());
        }
        return text.ToString();
    }

    /// <summary>
    /// Reads the project's rules, lets <paramref name="change"/> derive the new rules from the
    /// <b>fresh</b> ones (<c>null</c> refuses and writes nothing), and writes them with a
    /// compare-and-swap against the revision that was read — re-read and redone up to
    /// <see cref="WriteAttempts"/> times when the file moved in between.
    /// </summary>
    private bool Update(AutomationRun run, Func<ProjectRules, ProjectRules?> change)
    {
        string project = ProjectOf(run);
        try
        {
            for (int attempt = 0; attempt < WriteAttempts; attempt++)
            {
                ProjectRules? stored = _store.Read(run.WorkflowId, project);
                // A project with nothing stored starts from the draft defaults, and revision 0
                // below asks the store to create it rather than replace.
                ProjectRules target = stored ?? ProjectRules.Draft(run.WorkflowId, project,
                    run.Subject?.Connection ?? "");
                ProjectRules? updated = change(target);
                if (updated is null)
                    return false;
                // The write succeeds only when the stored revision still equals the one read;
                // otherwise the loop re-reads and reapplies the change, at most three times.
                if (_store.Write(updated, stored?.Revision ?? 0).Written)
                    return true;
            }
            // Reaching here means every attempt lost the race; the method returns false without
            // throwing.
            _logger.LogWarning("The rules of {Workflow}/{Project} kept changing under run {RunId}; not written",
                run.WorkflowId, project, run.Id);
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException
            or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The rules of run {RunId} could not be written", run.Id);
        }
        return false;
    }
}
