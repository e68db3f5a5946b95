/*
 * Collects what the setup assistant can see around it, checks the statuses a workflow names
 * against the Jira project, and turns the results into model prompts and template input.
 * ReadEnvironmentAsync builds a SetupEnvironment of accounts, Telegram state, repositories and
 * installed skills. VerifyStatusesAsync uses it to pick a Jira account and project, then either
 * reuses a successful check or calls ProbeAsync. ProbeAsync records each check in
 * Snapshot.Verified and posts a message about it. PromptInput, TemplateContext and
 * TemplateSkeleton read that same Snapshot, the environment and _state.TemplateAnswers to build
 * the model input and the template fill.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// Returns the status check plus the references it could not match, or an empty Verification
    /// with a null check when no project, no Jira account or nothing to verify can be found.
    /// </summary>
    private async Task<Verification> VerifyStatusesAsync(
        WorkflowDocument document,
        SetupRulesDraft? rules,
        string? projectHint,
        string? sampleHint,
        SetupEnvironment environment,
        CancellationToken ct)
    {
        // Every place our rules or the workflow name one: the `rules` statuses
        // and the statuses the workflow's graph refers to.
        var references = WorkflowStatusReferences.Of(document.Graph).ToList();
        // The rules' statuses are added in the order in progress, testing, returned, done, each
        // tagged with source "rules" and field "statuses".
        if (rules?.Body.Statuses is { } named)
            foreach (var name in named.InProgress.Concat(named.Testing).Concat(named.Returned).Concat(named.Done))
                references.Add(new("rules", "statuses", name));
        var Connected = SetupConnections.Required(document.Graph);
        // Skips only when the graph needs no Jira connection and nothing names a status, so status
        // references alone are enough to start a check.
        if (!Connected.Contains("jira") && references.Count == 0) return new(null, []);
        // The project is taken from the first that is set: the hint, the rules' project, the key
        // found in the document, then the top issue prefix.
        var project = projectHint ?? rules?.Project
                     ?? ProjectKeyOf(document, null) ?? TopIssuePrefix();
        var account = project is null ? null : environment.Jira(DigestJiraHosts());
        if (account is null) return new(null, []);
        // Only a successful earlier check is reused, so a project whose probe failed is probed
        // again on the next call.
        var check = VerifiedFor(project) ?? await ProbeAsync(account, project, sampleHint ?? SampleFor(project), ct, references).ConfigureAwait(false);
        // After a failed probe no reference is judged unknown, because there is no list of known
        // names to compare against.
        if (!check.Ok) return new(check, []);
        return new(check, WorkflowStatusReferences.Unknown(references, check.KnownNames));
    }

    private async Task<SetupStatusCheck> ProbeAsync(
        SetupAccount account,
        string project,
        string? sample,
        CancellationToken ct,
        IReadOnlyCollection<WorkflowStatusReference>? references = null)
    {
        // The busy text and progress are saved first so the finally block can restore them after
        // the probe, including when it throws or is cancelled.
        var busyText = Snapshot.BusyText;
        var progress = Snapshot.Progress;
        Set(s => s with { Snapshot = s.Snapshot with { IsBusy = true, BusyText = Texts.Busy, Progress = null } }, raise: false);
        TrackerProjectProbe probe;
        try
        {
            probe = await _tracker.ProbeProjectAsync(account.Id, project, sample, ct).ConfigureAwait(false);
        }
        finally
        {
            Set(s => s with { Snapshot = s.Snapshot with { IsBusy = false, BusyText = busyText, Progress = progress } }, raise: false);
        }

        // Every name the project knows counts: its statuses, its transitions and the statuses
        // they lead to, and the columns the observed changes moved between.
        var known = probe.Statuses.Select(s => s.Name)
            .Concat(probe.Transitions.SelectMany(t => new[] { t.Name, t.To?.Name }))
            .Concat(probe.ObservedChanges.SelectMany(c => new[] { c.FromStatusName, c.ToStatusName }).OfType<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToImmutableArray();
        // Statuses holds only the names the probe reports as statuses, while KnownNames is the
        // wider set above; transition names are deduplicated case-insensitively.
        var check = new SetupStatusCheck(
            probe.ProjectKey, probe.Ok, probe.Error,
            [.. probe.StatusNames.ToArray()],
            probe.SampleKey, probe.SampleStatus?.Name,
            [.. probe.Transitions.Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()],
            known, _time.GetUtcNow());
        // Drops any earlier successful check for the same project key, compared
        // case-insensitively, then appends this one, so at most one Ok entry per key stays while
        // failed entries remain.
        Set(s => s with { Snapshot = s.Snapshot with { Verified = s.Snapshot.Verified.RemoveAll(v => v.Ok && string.Equals(v.ProjectKey, check.ProjectKey, StringComparison.OrdinalIgnoreCase)).Add(check) } });
        // Say it on the page too, including whether every status the workflow names was found.
        var routesProved = check.Ok && references is { Count: > 0 }
                           && WorkflowStatusReferences.Unknown(references, check.KnownNames).IsEmpty;
        AddMessage(SetupMessageKind.Local, check.Ok
                ? Texts.Verified(check, routesProved)
                : Texts.VerifyFailed(project, check.Error ?? "unknown error."),
            "checked");
        return check;
    }

    /// <summary>
    /// Matches on the key the probe reported, not on the string it was asked for, and ignores
    /// failed checks.
    /// </summary>
    private SetupStatusCheck? VerifiedFor(string project) =>
        Snapshot.Verified.FirstOrDefault(v => v.Ok && string.Equals(v.ProjectKey, project, StringComparison.OrdinalIgnoreCase));

    /// <summary>Note, on the card while the build is still in flight, that some of its statuses could not be proved — so the gap shows where the diagram is, not only in the repair loop.</summary>
    private void MarkStatusesNotVerified()
    {
        var marker = Texts.StatusesNotVerified;
        var proposal = Snapshot.Proposal;
        // Does nothing without a proposal, and adds the marker at most once per proposal.
        if (proposal is null || proposal.Warnings.Contains(marker)) return;
        Set(s => s with { Snapshot = s.Snapshot with { Proposal = proposal with { Warnings = proposal.Warnings.Add(marker) } } });
    }

    /// <summary>Back to the model with the statuses Jira really has.</summary>
    private static string StatusRepair(SetupStatusCheck check, ImmutableArray<string> unknown)
    {
        // Names seen only in transitions or history, for example Statuses [To Do, Done] and
        // KnownNames [To Do, Done, Start] give [Start].
        var referenced = check.KnownNames.Except(check.Statuses, StringComparer.OrdinalIgnoreCase).ToList();
        var sb = new StringBuilder();
        // Each unknown name is wrapped in curly quotes so names with spaces or commas stay
        // readable in the list.
        sb.Append(CultureInfo.InvariantCulture, $"The project {check.ProjectKey} has no such statuses: {string.Join(", ", unknown.Select(n => "“" + n + "”"))}. ");
        sb.Append(CultureInfo.InvariantCulture, $"Its real statuses: {string.Join(", ", check.Statuses)}");
        if (referenced.Count > 0)
            sb.Append(CultureInfo.InvariantCulture, $" (the history and the transitions also name: {string.Join(", ", referenced)})");
        sb.Append(". Use only these — in the YAML and in proposal.rules — and return the same proposal.");
        return sb.ToString();
    }

    private static string UsesRepair(ImmutableArray<string> unknown, ImmutableArray<string> skills)
    {
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"Zensavex has no such actions: {string.Join(", ", unknown)}. The available actions are listed in the format. ");
        sb.Append("Replace each one with an agent step");
        // The skill hint is left out when no skill is installed, and at most 12 skills are named.
        if (skills.Length > 0)
            sb.Append(CultureInfo.InvariantCulture, $" (with a skill from state.skills when one fits: {string.Join(", ", skills.Take(12))})");
        sb.Append(" or with a local element local.<id> described in proposal.elements (argv without a shell). Leave everything else as it was.");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first required kind that is not connected, in the order Required yields them, or
    /// null when all are connected.
    /// </summary>
    private string? NextMissingConnection(WorkflowDocument document, SetupEnvironment environment) =>
        SetupConnections.Required(document.Graph).FirstOrDefault(kind => !environment.IsConnected(kind));

    private void NeedConnection(string kind, string reason, string? projectKey, string? sample)
    {
        var host = kind == "jira" && DigestJiraHosts().FirstOrDefault() is { } first ? "https://" + first : null;
        var help = SetupConnections.Help(kind, reason, host, projectKey,
            sample ?? (projectKey is null ? null : SampleFor(projectKey)));
        // ConnectionReturn keeps the phase from before the first request, so a second request
        // while already in NeedsConnection does not overwrite it with NeedsConnection.
        Set(s => s with
        {
            ConnectionReturn = s.Snapshot.Phase == SetupPhase.NeedsConnection ? s.ConnectionReturn : s.Snapshot.Phase,
            Snapshot = s.Snapshot with { Phase = SetupPhase.NeedsConnection, Connection = help }
        });
    }

    /// <summary>
    /// Each source is read in its own try block: a missing service or a failure logs a warning and
    /// leaves that part at its empty default, while cancellation still propagates.
    /// </summary>
    private async Task<SetupEnvironment> ReadEnvironmentAsync(CancellationToken ct)
    {
        var accounts = ImmutableArray<SetupAccount>.Empty;
        var repositories = ImmutableArray<RepositoryListItem>.Empty;
        var repositoriesListed = false;
        var skills = ImmutableArray<string>.Empty;
        var telegram = false;
        string? telegramName = null;
        using var scope = _scopes.CreateScope();
        var services = scope.ServiceProvider;
        try
        {
            if (services.GetService<IIntegrationAccountService>() is { } integrations)
            {
                var listed = await integrations.ListAsync(ct).ConfigureAwait(false);
                // The kind falls back to the lower-cased provider name when KindOf has no match,
                // and an account counts as active only with status Active.
                accounts = listed.Select(a => new SetupAccount(a.Id,
                        SetupConnections.KindOf(a.Provider) ?? a.Provider.ToString().ToLowerInvariant(),
                        a.DisplayName, a.BaseUrl, a.Status == IntegrationAccountStatus.Active))
                    .ToImmutableArray();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Setup assistant: the integration accounts could not be listed");
        }
        try
        {
            if (services.GetService<ISettingsService>() is { } settings)
            {
                telegramName = await settings.GetAsync("automation.telegram.botUsername", ct).ConfigureAwait(false);
                var chat = await settings.GetAsync("automation.telegram.chatId", ct).ConfigureAwait(false);
                // Telegram counts as connected only when both the bot name and the chat id are
                // non-blank.
                telegram = !string.IsNullOrWhiteSpace(telegramName) && !string.IsNullOrWhiteSpace(chat);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Setup assistant: the Telegram settings could not be read");
        }
        try
        {
            if (services.GetService<IRepoService>() is { } repos)
            {
                var listed = await repos.ListRepositoriesAsync(ct).ConfigureAwait(false);
                repositories = listed.ToImmutableArray();
                // Set only after a successful listing, so an empty list can be told apart from one
                // that could not be read.
                repositoriesListed = true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Setup assistant: the repositories could not be listed");
        }
        try
        {
            if (services.GetService<ISkillDiscoveryService>() is { } skillsSvc)
            {
                // No library sources: only the skills already installed are listed.
                var scan = await skillsSvc.DiscoverAsync([], null, ct).ConfigureAwait(false);
                // Names are deduplicated and sorted ordinally, then capped at MaxSkills.
                skills = scan.Skills.Select(s => s.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .Take(MaxSkills)
                    .ToImmutableArray();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Setup assistant: the installed skills could not be listed");
        }
        return new SetupEnvironment(accounts, telegram, string.IsNullOrWhiteSpace(telegramName) ? null : telegramName.Trim(), repositories, repositoriesListed, skills);
    }

    private SetupPromptInput PromptInput(SetupEnvironment environment, string? userText, string? repair, string? currentYaml)
    {
        var s = Snapshot;
        // One entry per kind: Telegram from the settings, a single not-connected entry for a kind
        // with no account, otherwise one connected entry per account, active or not.
        var connections = SetupConnections.Kinds.SelectMany(kind =>
        {
            if (kind == "telegram")
                return new[] { new SetupConnectionState(kind, environment.TelegramConnected, environment.TelegramName, null) };
            var of = environment.Accounts.Where(a => a.Kind == kind).ToList();
            if (of.Count == 0) return new[] { new SetupConnectionState(kind, false, null, null) };
            return of.Select(a => new SetupConnectionState(kind, true, a.Name, HostOf(a.BaseUrl)));
        }).ToList();
        var repositories = environment.Repositories
            .Select(r => new SetupRepositoryState(r.DisplayName, r.OriginGroup, r.ProviderHint.ToString().ToLowerInvariant()))
            .ToList();
        // Local messages stay on the page and never go to the model.
        var history = s.Messages.Where(m => m.Kind != SetupMessageKind.Local).ToList();
        // The latest own message equal to userText is dropped so the same text is not sent twice,
        // once in the history and once as userText.
        if (userText is not null && history.Count > 0 && history[^1].Kind == SetupMessageKind.Mine && history[^1].Text == userText)
            history.RemoveAt(history.Count - 1);
        return new SetupPromptInput(
            s.Phase.ToString().ToLowerInvariant(),
            s.Language,
            s.Mode.ToString().ToLowerInvariant(),
            connections,
            repositories,
            environment.Skills,
            s.Verified,
            s.Mode == SetupMode.History ? Digest?.Text : null,
            history,
            currentYaml,
            repair,
            userText);
    }

    private SetupTemplateContext TemplateContext(SetupEnvironment environment)
    {
        var jiraAccounts = environment.Accounts.Where(a => a.Kind == "jira").ToList();
        // A Jira pick is made only with more than one Jira account, counting inactive ones; with
        // one or none the host stays null.
        var pickedJira = jiraAccounts.Count > 1 ? TemplateJira(environment) : null;
        // With more than one Jira account, the host is the one the author chose.
        var jiraHost = pickedJira is null ? null
            : _state.TemplateAnswers.ContainsKey("jira-host") ? pickedJira.Id.ToString()
            : HostOf(pickedJira.BaseUrl);
        // The statuses the chosen project really has; before the project question is answered they are empty.
        var statuses = _state.TemplateAnswers.TryGetValue("project", out var project) && !project.IsDefaultOrEmpty
            ? VerifiedFor(project[0])?.Statuses ?? ImmutableArray<string>.Empty
            : ImmutableArray<string>.Empty;
        return new(
            [.. environment.Repositories.Select(r => r.DisplayName)],
            jiraHost,
            IssuePrefixes(),
            _timeZone,
            statuses)
        {
            TelegramConnected = environment.TelegramConnected,
            JiraAccounts = [.. jiraAccounts
                .Where(a => a.Active)
                .Select(a => new SetupOption(a.Id.ToString(), a.Name + " · " + HostOf(a.BaseUrl)))],
            // The connected kinds, active ones only.
            ConnectedTrackers = [.. environment.Accounts
                .Where(a => a.Active).Select(a => a.Kind).Distinct()],
            // The code host an entry watches: an active account on the repository's very host.
            CodeHostRepositories = [.. environment.Repositories
                .Where(r => r.WebProvider is ProviderKind.GitHub or ProviderKind.GitLab
                            && HostOf(r.WebUrl) is { } host
                            && environment.Accounts.Count(a => a.Active && a.Kind == SetupConnections.KindOf(r.WebProvider.Value)
                                && string.Equals(RunPullRequests.WebHostOf(a.BaseUrl), host, StringComparison.OrdinalIgnoreCase)) == 1)
                .Select(r => r.DisplayName)],
        };
    }

    /// <summary>
    /// When the host question is answered, only a Jira account with that id is taken, with no
    /// fallback if none matches; otherwise the account is picked from the digest hosts.
    /// </summary>
    private SetupAccount? TemplateJira(SetupEnvironment environment) =>
        _state.TemplateAnswers.TryGetValue("jira-host", out var host) && !host.IsDefaultOrEmpty
            ? environment.Accounts.FirstOrDefault(a => a.Kind == "jira" && a.Id.ToString() == host[0])
            : environment.Jira(DigestJiraHosts());

    /// <summary>
    /// Produces a skeleton only in Template mode with a known built-in template id; otherwise null.
    /// </summary>
    private string? TemplateSkeleton(SetupEnvironment environment) =>
        Snapshot.Mode == SetupMode.Template && _state.TemplateId is { } id && WorkflowBuiltInTemplates.Find(id) is not null
            ? WorkflowSetupTemplates.Fill(id, _state.TemplateAnswers, TemplateContext(environment))
            : null;
}
