using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Setup;

#nullable disable
public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// Puts the template's detected hints for a question at the top of its options. An option
    /// that already held a hinted value is replaced by one marked with the sources that
    /// suggested it; a hinted value no option held is added the same way.
    /// </summary>
    private SetupQuestion WithTemplateHints(SetupTemplateQuestion question) {
        var mapped = question.ToQuestion();
        // A default ImmutableArray throws when enumerated, so it is checked here alongside the
        // empty case.
        if (this._state.TemplateHints.IsDefaultOrEmpty) {
            return mapped;
        }
        var options = mapped.Options.ToList();
        // Grouping by value gives one option per hinted value, with its label listing every source
        // that suggested it.
        foreach (var group in this._state.TemplateHints.Where(h => h.Field == question.Id).GroupBy(h => h.Value)) {
            // Only the option's value is trimmed, so a hint value with surrounding spaces never
            // matches an option and is added as a new one.
            var same = options.FirstOrDefault(o => o.Id.Trim() == group.Key);
            if (same is not null) {
                _ = options.Remove(same);
            }

            // Each group is inserted at index 0, so the last group ends up first; an option that
            // was replaced keeps its own label rather than the raw value.
            options.Insert(0, new SetupOption(group.Key, (same?.Label ?? group.Key) + " · suggested from " + string.Join(", ", group.Select(h => h.Source))));
        }

        return mapped with { Options = [.. options] };
    }

    /// <summary>Posts a question of the setup itself, which is not the model speaking.</summary>
    private void ShowTemplateQuestion(SetupQuestion question) => this.Set(s => s with {
        PendingText = null,
        Snapshot = s.Snapshot with { Phase = SetupPhase.Asking, Question = question, IsBusy = false, BusyText = null, Failure = null }
    });

    /// <summary>
    /// Takes back a template answer the user names by typing "Change" and its field name:
    /// removes it, and the answers that depend on it, so the next step asks again from the
    /// first of those fields. The delivery method cannot be changed this way.
    ///
    /// Dependence is fixed rather than inferred. In the task implementation template the
    /// tracker, the repository and the lifecycle clear everything asked after them; the
    /// sources and the audience clear what was asked because of them; the pull request clears
    /// the merge; and the project or its host clear the statuses read from it.
    /// </summary>
    private async Task ReviseTemplateAsync(string typed, CancellationToken ct) {
        var answers = this._state.TemplateAnswers;
        var named = typed.StartsWith("Change ", StringComparison.OrdinalIgnoreCase)
            ? typed[7..].Trim().ToLowerInvariant() : null;
        // The delivery method field is treated as if no field were named, so it always falls
        // through to the usage hint.
        var mentioned = named is null || named == "fill-method" ? null : named;
        // Field names are lowercased before lookup, so this only matches answers stored under
        // lowercase keys.
        if (mentioned is null || !answers.ContainsKey(mentioned)) {
            this.AddMessage(SetupMessageKind.Local, "To change a template answer, type Change followed by its field name.");
            return;
        }

        answers = answers.Remove(mentioned);
        // The lifecycle list also clears "lifecycle" itself, so changing the tracker or repository
        // asks for the lifecycle again. ImmutableDictionary.RemoveRange ignores keys that are not
        // present, so these lists need not match the answers held.
        if (this._state.TemplateStartId == "task-implementation" && mentioned is "tracker" or "repository" or "lifecycle") {
            answers = answers.RemoveRange(["lifecycle", "jira-host", "project", "testing", "returned", "done", "rework", "merge", "pr"]);
        }
        if (mentioned == "sources") {
            answers = answers.RemoveRange(["author", "jira-host", "project"]);
        }
        if (mentioned == "audience") {
            answers = answers.RemoveRange(["author", "channel", "review"]);
        }
        if (mentioned == "pr") {
            answers = answers.Remove("merge");
        }
        // Changing "sources" removes "project" and "jira-host" but leaves the statuses read from
        // them in place; only naming one of these two fields clears them.
        if (mentioned is "project" or "jira-host") {
            answers = answers.RemoveRange(["testing", "returned", "done"]);
        }

        // Without a lifecycle answer the template falls back to the starting template. The
        // proposal, verified checks and connection are cleared because they were built from the
        // old answers.
        this.Set(s => s with {
            TemplateAnswers = answers,
            TemplateId = answers.ContainsKey("lifecycle") ? s.TemplateId : s.TemplateStartId,
            Snapshot = s.Snapshot with { Proposal = null, Verified = [], Connection = null }
        });
        // The next step asks again from the first field that is now unanswered.
        await this.NextTemplateStepAsync(ct).ConfigureAwait(false);
    }

    /// <summary>How long the history walkthrough may read before we give the user a way out.</summary>
    public static readonly TimeSpan AnalysisTimeout = TimeSpan.FromSeconds(180d);

    /// <summary>How long one conversational reply may take.</summary>
    public static readonly TimeSpan TurnTimeout = TimeSpan.FromSeconds(120d);

    /// <summary>
    /// The refusal is shown to the user as a local message and also returned to the caller, so both
    /// see the same reason.
    /// </summary>
    private WorkflowCreationResult Refuse(string reason) {
        this.AddMessage(SetupMessageKind.Local, this.Texts.SaveRefused(reason));
        return WorkflowCreationResult.Refused(reason);
    }

    /// <summary>
    /// Attaches the history's digest to the progress being shown, marking it as analysing the
    /// history; without progress there is nothing to attach it to.
    /// </summary>
    private SetupSessionState WithHistory(SetupSessionState s) => s with { Snapshot = s.Snapshot with {
        Progress = s.Snapshot.Progress is { } progress ? progress with {
            Stage = SetupProgressStage.AnalyzingHistory,
            History = this._facts,
        } : null
    } };

    /// <summary>Maps a confirming phase back to proposing; every other phase stays as it is.</summary>
    internal static SetupPhase? Settled(SetupPhase? phase) => phase == SetupPhase.Confirming ? SetupPhase.Proposing : phase;

    private sealed record ReadLine(string? MessageId, HistoryDigestFacts? Facts, bool Widened = false);

    /// <summary>What a reading hands to the conversation that ends it.</summary>
    private sealed record Handover(string Text, HistoryDigestFacts Facts, ImmutableArray<string> SentTo, string? LineId, ImmutableArray<string> HeldSentTo);

    /// <summary>The profile the analyzer runs under: its configuration directory and name.</summary>
    private sealed record AnalyzerProfile(string ConfigDirectory, string Name);

    /// <summary>A status check and the values it left unknown.</summary>
    private sealed record Verification(SetupStatusCheck Check, ImmutableArray<string> Unknown);

    /// <summary>One account as the planner sees it.</summary>
    private sealed record SetupAccount(Guid Id, string Kind, string Name, string BaseUrl, bool Active);

    private sealed partial record SetupEnvironment(ImmutableArray<SetupAccount> Accounts, bool TelegramConnected, string TelegramName, ImmutableArray<RepositoryListItem> Repositories, bool RepositoriesListed, ImmutableArray<string> Skills)
    {
        /// <summary>Whether an account of that kind is held; Telegram is a connection of its own.</summary>
        public bool IsConnected(string kind) => kind == "telegram" ? this.TelegramConnected : this.Accounts.Any(a => a.Kind == kind);
    }
}
