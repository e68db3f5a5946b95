using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using CoreServices = Zensavex.Application.Services;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// Installs status integrations for the agents the user approved in the status step.
///
/// <para>Records are written before any install work starts, and they are written for the user's
/// decision as a whole rather than as the installs finish: the user can press Done at once and
/// then quit mid-install, and a decision that had to wait on a finished install would be lost with
/// it. Progress is exposed so the setup step can give each approved agent a row that accurately
/// says what is happening.</para>
/// </summary>
internal sealed class AgentStatusSetupRunner
{
    /// <summary>
    /// The reason recorded for an approved agent whose install needs the zensavex command when that
    /// command could not be installed.
    /// </summary>
    internal const string NeedsZensavexCliReason = "needs the zensavex command";

    private readonly IServiceScopeFactory _scopes;
    private readonly Func<SettingsRefresh, Task> _applyRefresh;
    private readonly Dictionary<string, AgentStatusProgress> _progress = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> _messages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task> _inFlight = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _installedAt = new(StringComparer.Ordinal);
    private long _sequence;
    private int _cliStepsPending;

    /// <summary>
    /// The scope factory this runner's per-step work runs in and the window refresh it pokes.
    /// Both are captured once so a step never reaches for the service provider by hand.
    /// </summary>
    public AgentStatusSetupRunner(IServiceScopeFactory scopes, Func<SettingsRefresh, Task> applyRefresh)
    {
        _scopes = scopes;
        _applyRefresh = applyRefresh;
        StatusSetupTask = Task.CompletedTask;
    }

    /// <summary>Raised whenever a setup row's progress changes.</summary>
    public event Action? Changed;

    /// <summary>The progress shown on an agent's own row in the setup step.</summary>
    public AgentStatusProgress ProgressFor(string kind) =>
        _progress.TryGetValue(kind, out var progress) ? progress : AgentStatusProgress.None;

    /// <summary>The plainly worded outcome of a setup action, or null.</summary>
    public string? MessageFor(string kind)
    {
        _messages.TryGetValue(kind, out var message);
        return message;
    }

    /// <summary>True while this runner is working on an agent's setup.</summary>
    public bool IsInFlight(string kind) =>
        _inFlight.TryGetValue(kind, out var task) && !task.IsCompleted;

    /// <summary>
    /// True while the zensavex command is being installed for an approved agent. Tracked here once,
    /// because the rows of every agent need it and the runner already owns this work.
    /// </summary>
    public bool IsInstallingZensavexCli => _cliStepsPending > 0;

    /// <summary>
    /// Test seam: what detection would find for an agent's surface, in place of the real detector.
    /// The real detector reads the machine's own installation state, which a test cannot control.
    /// </summary>
    internal Func<string, Task<AgentStatusDetection>>? DetectOverride { get; set; }

    /// <summary>The agent status setup work this runner is tracking, or completed when there is none.</summary>
    internal Task StatusSetupTask { get; private set; }

    /// <summary>
    /// Records the user's one status decision and installs the approved integrations.
    ///
    /// <para>Every write happens before this returns: the user's settings first, then the records,
    /// and then exactly one notification. Doing them in any other order would let a reader
    /// interleave between a setting and its record.</para>
    /// </summary>
    public async Task StartAsync(AgentStatusSetupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        foreach (var pair in request.SettingsWrites)
        {
            // Setup keys belong to the onboarding checklist and are rejected before anything is
            // written, so a bad request leaves no partial writes.
            if (IsSetupKey(pair.Key))
            {
                throw new ArgumentException(
                    $"The status setup never writes the setup key '{pair.Key}'.", nameof(request));
            }
        }

        // Without a scope factory nothing can be persisted, so the request is validated and then
        // dropped.
        if (_scopes == null) return;

        // Captured before any install finishes so RunInstallsAsync can tell installs that
        // completed after this call began from older ones.
        var startSequence = _sequence;
        var installs = new List<AgentStatusDecision>();
        var wroteAnything = request.SettingsWrites.Count > 0;

        using (var scope = _scopes.CreateScope())
        {
        var settings = scope.ServiceProvider.GetRequiredService<CoreServices.ISettingsService>();
        // The user's own settings go first so no reader sees a record without the setting it
        // depends on.
        if (request.SettingsWrites.Count > 0)
        {
            await settings.SetManyAsync(request.SettingsWrites);
        }

        var now = DateTime.UtcNow;
        var records = new Dictionary<string, string>(StringComparer.Ordinal);
        var progress = new List<(string Kind, AgentStatusProgress State, string? Message)>();
        foreach (var decision in request.Decisions)
        {
            var kind = decision.Kind;
            var detected = decision.Detected;
            var choice = decision.Choice;

            // An approval for an integration that is already in place is recorded as completed
            // without installing it again.
            if (choice == AgentStatusChoice.Approve
                && detected is { Verdict: StatusInstallability.AlreadyOn or StatusInstallability.AwaitingTrust, Target: not null })
            {
                var target = detected.Target!;
                // A decline flag is cleared only when one was set before, so a fresh approval
                // writes no needless key.
                if (decision.HadDecline)
                {
                    records[CoreServices.SettingsKeys.AgentStatusDeclined(kind)] = "false";
                }
                records[CoreServices.SettingsKeys.AgentStatusSetup(kind)] = Record(kind,
                    CoreServices.AgentStatusSetupState.Installed, target.Directory, null, now);
                MarkPromptShown(records, kind);
                progress.Add((kind, detected.Verdict == StatusInstallability.AwaitingTrust
                    ? AgentStatusProgress.AwaitingTrust : AgentStatusProgress.On, null));
                continue;
            }
            // Reassigning choice lets an approval that cannot be installed reach the Ineligible
            // branch below.
            if (choice == AgentStatusChoice.Approve
                && (detected.Verdict != StatusInstallability.Installable || detected.Target is null))
            {
                // An approval with nothing to install into is recorded as ineligible.
                choice = AgentStatusChoice.Ineligible;
            }

            if (choice == AgentStatusChoice.Decline)
            {
                records[CoreServices.SettingsKeys.AgentStatusDeclined(kind)] = "true";
                MarkPromptShown(records, kind);
                progress.Add((kind, AgentStatusProgress.None, null));
                continue;
            }

            if (choice == AgentStatusChoice.Approve)
            {
                if (decision.HadDecline)
                {
                    records[CoreServices.SettingsKeys.AgentStatusDeclined(kind)] = "false";
                }
                records[CoreServices.SettingsKeys.AgentStatusSetup(kind)] = Record(kind,
                    CoreServices.AgentStatusSetupState.Approved, detected.Target!.Directory, null, now);
                MarkPromptShown(records, kind);
                installs.Add(decision);
                progress.Add((kind, AgentStatusProgress.Waiting, null));
                continue;
            }

            // Any other choice writes nothing and gets no row update.
            if (choice != AgentStatusChoice.Ineligible) continue;

            records[CoreServices.SettingsKeys.AgentStatusSetup(kind)] = Record(kind,
                CoreServices.AgentStatusSetupState.Ineligible, detected.Target?.Directory, detected.Reason, now);
            MarkPromptShown(records, kind);
            progress.Add((kind, AgentStatusProgress.Ineligible, detected.Reason));
        }

        if (records.Count > 0)
        {
            await settings.SetManyAsync(records);
            wroteAnything = true;
        }

        // Rows are updated quietly; one notification follows once every row is set.
        foreach (var (kind, state, message) in progress)
        {
            // Rows update without notifying so the UI sees one consistent change after all rows
            // are set.
            SetProgress(kind, state, message, notify: false);
        }
        }

        if (installs.Count == 0)
        {
            // Nothing to install: notify, and refresh after whatever was written.
            Changed?.Invoke();
            if (wroteAnything)
            {
                // The refresh is chained onto the current task so StatusSetupTask keeps tracking
                // earlier work still running.
                StatusSetupTask = RefreshAfterWritesAsync(StatusSetupTask);
            }
            return;
        }

        var needsCli = installs.Any(d => d.Detected.NeedsZensavexCli);
        // The counter is raised before the install task is created so IsInstallingZensavexCli is
        // already true when Changed fires below; RunInstallsAsync lowers it exactly once through
        // cliStepOpen.
        if (needsCli) _cliStepsPending++;
        var task = RunInstallsAsync(StatusSetupTask, installs, needsCli, startSequence);
        StatusSetupTask = task;
        foreach (var decision in installs)
        {
            // Every agent in this batch shares one task, so a retry on any of them returns it
            // rather than starting a second install.
            _inFlight[decision.Kind] = task;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Retries one agent's setup from its row. Shares the in-flight task, so a second press cannot
    /// start a second installation.
    /// </summary>
    public Task RetryAsync(string kind)
    {
        ArgumentNullException.ThrowIfNull(kind);
        if (_scopes == null) return Task.CompletedTask;
        if (_inFlight.TryGetValue(kind, out var busy) && !busy.IsCompleted)
        {
            return busy;
        }
        // The task is registered as in flight before it starts, so work that runs synchronously
        // already sees it.
        var started = new Task<Task>(() => RetryCoreAsync(kind));
        var task = started.Unwrap();
        _inFlight[kind] = task;
        started.RunSynchronously();
        return task;
    }

    /// <summary>
    /// Runs the approved installs one after another, after whatever a previous step still owns.
    /// </summary>
    private async Task RunInstallsAsync(Task previous, List<AgentStatusDecision> installs, bool cliStepCounted, long startSequence)
    {
        // cliStepOpen tracks whether this run still owes a decrement of _cliStepsPending; the
        // inner finally clears it after decrementing so the outer finally does not decrement
        // twice.
        var cliStepOpen = cliStepCounted;
        try
        {
            // Yield so the caller returns before any work runs; a previous step's failure does not
            // stop this one.
            await Task.Yield();
            // Awaiting the previous step chains runs in order; its exception is swallowed because
            // it has already been reported on its own rows.
            try { await previous; }
            catch (Exception) { }

            // An install that finished while this one waited may already have settled a row: that
            // work is noticed here and not repeated.
            var remaining = new List<AgentStatusDecision>();
            foreach (var decision in installs)
            {
                if (await InstalledByEarlierRunAsync(decision, startSequence))
                {
                    SetProgress(decision.Kind, await ProgressWhenPresentAsync(decision.Kind), message: null);
                }
                else
                {
                    remaining.Add(decision);
                }
            }

            // One zensavex command serves every approved agent that wants it, so it is installed once
            // and before any of them is set up.
            string? cliFailure = null;
            if (cliStepOpen)
            {
                try
                {
                    var cli = remaining.Where(d => d.Detected.NeedsZensavexCli).ToList();
                    if (cli.Count > 0)
                    {
                        foreach (var decision in cli)
                        {
                            SetProgress(decision.Kind, AgentStatusProgress.InstallingCli, message: null);
                        }
                        var (ok, message) = await EnsureZensavexCliAsync();
                        if (!ok) cliFailure = message ?? "The zensavex command couldn't be installed.";
                    }
                }
                finally
                {
                    // The command step is shared, so its marker is dropped here, before any plugin
                    // install and whether the command landed or not.
                    cliStepOpen = false;
                    // Dropped even when no remaining decision needs the command, because the count
                    // was raised for this run in StartAsync before earlier installs were filtered
                    // out.
                    _cliStepsPending--;
                    Changed?.Invoke();
                }
            }

            foreach (var decision in remaining)
            {
                // Agents that need the command skip their plugin install when it failed; the
                // others still install.
                if (cliFailure != null && decision.Detected.NeedsZensavexCli)
                {
                    await RecordCliFailureAsync(decision, cliFailure);
                    continue;
                }
                await InstallOneAsync(decision);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Drops the marker when the command step never ran.
            if (cliStepOpen)
            {
                _cliStepsPending--;
                Changed?.Invoke();
            }
        }
        await RefreshAsync();
    }

    private async Task RefreshAfterWritesAsync(Task previous)
    {
        // Yields so StartAsync returns before the refresh runs; the previous task is awaited
        // afterwards only so this task completes no sooner than it.
        await Task.Yield();
        await RefreshAsync();
        try { await previous; }
        catch (Exception) { }
    }

    private async Task RetryCoreAsync(string kind)
    {
        try
        {
            SetProgress(kind, AgentStatusProgress.Waiting, message: null);
            var detection = await DetectAsync(kind);
            var decided = detection.Decision;

            switch (decided.Verdict)
            {
                case StatusInstallability.Installable when decided.Target is not null:
                    await RetryInstallAsync(kind, decided, decided.Target);
                    break;
                case StatusInstallability.AlreadyOn or StatusInstallability.AwaitingTrust when decided.Target is not null:
                    // Already in place: record it as completed.
                    await WriteRecordAsync(kind, CoreServices.AgentStatusSetupState.Installed, decided.Target.Directory, null);
                    SetProgress(kind, decided.Verdict == StatusInstallability.AwaitingTrust
                        ? AgentStatusProgress.AwaitingTrust : AgentStatusProgress.On, message: null);
                    break;
                default:
                    await WriteRecordAsync(kind, CoreServices.AgentStatusSetupState.Ineligible, decided.Target?.Directory, decided.Reason);
                    SetProgress(kind, AgentStatusProgress.Ineligible, decided.Reason);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failing detection or record write leaves the row as a retryable failure rather
            // than throwing to the caller.
            SetProgress(kind, AgentStatusProgress.Failed, ex.Message);
        }
        await RefreshAsync();
    }

    private async Task RetryInstallAsync(string kind, StatusTargetDecision decided, EffectiveStatusTarget target)
    {
        var decision = new AgentStatusDecision(kind, AgentStatusChoice.Approve, decided, false);
        if (!decided.NeedsZensavexCli)
        {
            await WriteRecordAsync(kind, CoreServices.AgentStatusSetupState.Approved, target.Directory, null);
            await InstallOneAsync(decision);
            return;
        }

        // A retry installs the command on its own, outside any batch, so it raises and lowers the
        // shared counter itself.
        _cliStepsPending++;
        (bool Ok, string? Message) cliResult;
        try
        {
            await WriteRecordAsync(kind, CoreServices.AgentStatusSetupState.Approved, target.Directory, null);
            SetProgress(kind, AgentStatusProgress.InstallingCli, message: null);
            cliResult = await EnsureZensavexCliAsync();
        }
        finally
        {
            _cliStepsPending--;
            Changed?.Invoke();
        }
        if (!cliResult.Ok)
        {
            await RecordCliFailureAsync(decision, cliResult.Message ?? "The zensavex command couldn't be installed.");
            return;
        }
        await InstallOneAsync(decision);
    }

    // ----- detection and installation -----

    private async Task<AgentStatusDetection> DetectAsync(string kind)
    {
        if (DetectOverride != null)
        {
            return await DetectOverride(kind);
        }

        CoreServices.CliInstallStatus cli;
        InstalledHarnesses harnesses;
        using (var scope = _scopes!.CreateScope())
        {
            cli = scope.ServiceProvider.GetRequiredService<CoreServices.ICliInstaller>().GetStatus();
            var presence = scope.ServiceProvider.GetService<AgentCliPresence>();
            harnesses = presence != null ? await presence.RecheckAsync() : InstalledHarnesses.Unknown;
        }
        return await AgentStatusDetector.DetectAsync(kind, _scopes, cli, harnesses);
    }

    /// <summary>
    /// Installs one agent's status integration under the agent's ownership lock. The recorded
    /// decision is read again first, so a withdrawn or already completed one is left alone.
    /// </summary>
    private async Task InstallOneAsync(AgentStatusDecision decision)
    {
        var kind = decision.Kind;
        // Callers only pass decisions whose target was confirmed non-null.
        var target = decision.Detected.Target!;
        var operationKey = AgentStatusOperations.KeyFor(kind, target.Directory);
        SetProgress(kind, AgentStatusProgress.InstallingPlugin, message: null);
        try
        {
            using var scope = _scopes!.CreateScope();
            var services = scope.ServiceProvider;
            var settings = services.GetRequiredService<CoreServices.ISettingsService>();

            var (outcome, message) = await AgentStatusOwnership.RunAsync(services, kind, target.Directory,
                async waited =>
                {
                    var setupKey = CoreServices.SettingsKeys.AgentStatusSetup(kind);
                    var declinedKey = CoreServices.SettingsKeys.AgentStatusDeclined(kind);
                    var values = await settings.GetManyAsync(new[] { setupKey, declinedKey });
                    // A decline written after the approval wins: the install is abandoned and the
                    // row cleared.
                    if (AgentStatusSetupGate.IsTrue(values.GetValueOrDefault(declinedKey)))
                    {
                        return (InstallOutcome.Withdrawn, (string?)null);
                    }
                    var record = CoreServices.AgentStatusSetupRecord.Parse(values.GetValueOrDefault(setupKey));
                    // A record for another directory means the decision was made again for a
                    // different target, so this install no longer applies.
                    if (record == null || !AgentStatusTargets.SameDirectory(record.Target, target.Directory))
                    {
                        return (InstallOutcome.Withdrawn, (string?)null);
                    }
                    if (record.State == CoreServices.AgentStatusSetupState.Installed)
                    {
                        return (InstallOutcome.AlreadyThere, (string?)null);
                    }
                    // Only Pending and Failed records are installable; an Ineligible or any other
                    // state means the decision changed while this install waited.
                    if (record.State is not CoreServices.AgentStatusSetupState.Approved
                        and not CoreServices.AgentStatusSetupState.Failed)
                    {
                        return (InstallOutcome.Withdrawn, (string?)null);
                    }

                    // Re-checking what is on disk only happens when this call waited on the
                    // ownership lock or this runner already installed here once; otherwise a fresh
                    // install runs even if a plugin is present, so an outdated one gets replaced.
                    if ((waited || _installedAt.ContainsKey(operationKey))
                        && await IsInstalledAndCurrentAsync(services, kind, target))
                    {
                        await AgentStatusOwnership.WriteRecordAsync(settings, kind,
                            CoreServices.AgentStatusSetupState.Installed, target.Directory, null);
                        return (InstallOutcome.AlreadyThere, (string?)null);
                    }

                    var (ok, installMessage) = await InstallPluginAsync(services, kind, target);
                    await AgentStatusOwnership.WriteRecordAsync(settings, kind, ok
                        ? CoreServices.AgentStatusSetupState.Installed
                        : CoreServices.AgentStatusSetupState.Failed, target.Directory, ok ? null : installMessage);
                    return (ok ? InstallOutcome.Installed : InstallOutcome.Failed, installMessage);
                });
            switch (outcome)
            {
                case InstallOutcome.Installed:
                    // The sequence number is taken after the install settles, so a queued run that
                    // captured an earlier start sequence sees this value as newer and skips
                    // repeating the work; a run that started after it sees it as older and checks
                    // again.
                    _installedAt[operationKey] = ++_sequence;
                    // A fresh codex install resets the stored confirmation, so it always awaits
                    // the user's trust, unlike other kinds.
                    SetProgress(kind, kind == "codex"
                        ? AgentStatusProgress.AwaitingTrust : AgentStatusProgress.On);
                    break;
                case InstallOutcome.AlreadyThere:
                    _installedAt[operationKey] = ++_sequence;
                    SetProgress(kind, await ProgressWhenPresentAsync(kind));
                    break;
                case InstallOutcome.Failed:
                    SetProgress(kind, AgentStatusProgress.Failed, message);
                    break;
                default:
                    // The decision was withdrawn, so the row shows nothing.
                    SetProgress(kind, AgentStatusProgress.None);
                    break;
            }
        }
        catch (Exception ex)
        {
            SetProgress(kind, AgentStatusProgress.Failed, ex.Message);
            // The record write is best effort; the row already shows the failure if settings
            // cannot be written.
            try { await WriteRecordAsync(kind, CoreServices.AgentStatusSetupState.Failed, target.Directory, ex.Message); }
            catch (Exception) { }
        }
    }

    /// <summary>Installs an agent's runtime status plugin for a target and returns what actually happened.</summary>
    private static async Task<(bool Ok, string? Message)> InstallPluginAsync(
        IServiceProvider services, string kind, EffectiveStatusTarget target)
    {
        switch (kind)
        {
            case "claude":
            {
                var result = await services.GetRequiredService<CoreServices.IClaudeCodePluginService>()
                    .InstallAsync(target.ClaudeConfigDir);
                return (result.Success, result.Message);
            }
            case "codex":
            {
                // A successful install resets the stored status confirmation.
                var result = await services.GetRequiredService<CoreServices.ICodexPluginService>().InstallAsync();
                if (result.Success)
                {
                    await CodexStatusConfirmation.ResetStoredAsync(services);
                }
                return (result.Success, result.Message);
            }
            case "opencode":
            {
                var result = await services.GetRequiredService<CoreServices.IOpenCodePluginService>().InstallAsync();
                return (result.Success, result.Message);
            }
            default:
                // An unknown kind gives a failed result rather than an exception, so it is
                // recorded as Failed and can be retried.
                return (false, $"{AgentInstallHints.ProductNameFor(kind)} has no status plugin.");
        }
    }

    /// <summary>Whether the agent's plugin is in place and current right now.</summary>
    private static async Task<bool> IsInstalledAndCurrentAsync(
        IServiceProvider services, string kind, EffectiveStatusTarget target)
    {
        switch (kind)
        {
            case "claude":
            {
                var status = await services.GetRequiredService<CoreServices.IClaudeCodePluginService>()
                    .GetStatusAsync(target.ClaudeConfigDir);
                return status is { PluginInstalled: true, UpdateAvailable: false };
            }
            case "codex":
            {
                var status = await services.GetRequiredService<CoreServices.ICodexPluginService>().GetStatusAsync();
                return status is { PluginCheckFailed: false, PluginInstalled: true, UpdateAvailable: false };
            }
            case "opencode":
            {
                var status = await services.GetRequiredService<CoreServices.IOpenCodePluginService>().GetStatusAsync();
                return status is { PluginInstalled: true, PluginIsCurrent: true };
            }
            default:
                return false;
        }
    }

    /// <summary>Whether an install that finished after this step began already settled this decision.</summary>
    private async Task<bool> InstalledByEarlierRunAsync(AgentStatusDecision decision, long startSequence)
    {
        // Only an install this runner finished after the step began, backed by a completed record
        // for the same target, counts as done.
        var target = decision.Detected.Target!;
        // An install from before this step began does not count, since the decision being handled
        // may be newer than it.
        if (!_installedAt.TryGetValue(AgentStatusOperations.KeyFor(decision.Kind, target.Directory), out var sequence)
            || sequence <= startSequence)
        {
            return false;
        }
        using var scope = _scopes!.CreateScope();
        var record = CoreServices.AgentStatusSetupRecord.Parse(await scope.ServiceProvider.GetRequiredService<CoreServices.ISettingsService>()
            .GetAsync(CoreServices.SettingsKeys.AgentStatusSetup(decision.Kind)));
        return record is { State: CoreServices.AgentStatusSetupState.Installed }
            && AgentStatusTargets.SameDirectory(record.Target, target.Directory);
    }

    /// <summary>Whether what is now installed for an agent is awaiting the user, or simply running.</summary>
    private async Task<AgentStatusProgress> ProgressWhenPresentAsync(string kind)
    {
        if (kind != "codex") return AgentStatusProgress.On;
        try
        {
            using var scope = _scopes!.CreateScope();
            var confirmed = AgentChecks.IsConfirmed(
                await scope.ServiceProvider.GetRequiredService<CoreServices.ISettingsService>()
                    .GetAsync("codex.statusConfirmedAt"));
            return confirmed ? AgentStatusProgress.On : AgentStatusProgress.AwaitingTrust;
        }
        catch (Exception)
        {
            // If the confirmation cannot be read, the row shows the state that asks the user, not
            // On.
            return AgentStatusProgress.AwaitingTrust;
        }
    }

    /// <summary>Installs the zensavex command, reporting a failed result rather than a thrown one.</summary>
    private async Task<(bool Ok, string? Message)> EnsureZensavexCliAsync()
    {
        try
        {
            using var scope = _scopes!.CreateScope();
            return await ZensavexCliStep.EnsureAsync(scope.ServiceProvider.GetRequiredService<CoreServices.ICliInstaller>());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Records that the zensavex command could not be set up and gives the row an honest, retryable
    /// failure. A decline that already holds is never shown as a failure.
    /// </summary>
    private async Task RecordCliFailureAsync(AgentStatusDecision decision, string message)
    {
        var kind = decision.Kind;
        try
        {
            using var scope = _scopes!.CreateScope();
            var declined = AgentStatusSetupGate.IsTrue(await scope.ServiceProvider.GetRequiredService<CoreServices.ISettingsService>()
                .GetAsync(CoreServices.SettingsKeys.AgentStatusDeclined(kind)));
            // A decline recorded meanwhile hides the failure, because the user no longer wants
            // this integration.
            if (declined)
            {
                SetProgress(kind, AgentStatusProgress.None);
                return;
            }
        }
        catch (Exception)
        {
        }

        SetProgress(kind, AgentStatusProgress.NeedsZensavexCli, message);
        // The fixed reason string marks the record as a command failure so it can be told apart
        // from a plugin failure.
        try { await WriteRecordAsync(kind, CoreServices.AgentStatusSetupState.Failed, decision.Detected.Target?.Directory, NeedsZensavexCliReason); }
        catch (Exception) { }
    }

    private async Task WriteRecordAsync(string kind, CoreServices.AgentStatusSetupState state, string? target, string? reason)
    {
        using var scope = _scopes!.CreateScope();
        await AgentStatusOwnership.WriteRecordAsync(scope.ServiceProvider.GetRequiredService<CoreServices.ISettingsService>(), kind, state, target, reason);
    }

    /// <summary>Asks for a settings refresh. Never throws into a caller.</summary>
    private async Task RefreshAsync()
    {
        try
        {
            await _applyRefresh(SettingsRefresh.AgentOptions | SettingsRefresh.AgentStatus);
        }
        catch (Exception)
        {
        }
    }

    private void SetProgress(string kind, AgentStatusProgress progress, string? message = null, bool notify = true)
    {
        _progress[kind] = progress;
        _messages[kind] = message;
        if (notify) Changed?.Invoke();
    }

    private static void MarkPromptShown(Dictionary<string, string> writes, string kind)
    {
        var key = AgentStatusOwnership.PluginPromptShownKey(kind);
        // Kinds without a prompt-shown key return null and get no write.
        if (key != null) writes[key] = "true";
    }

    private static string Record(string kind, CoreServices.AgentStatusSetupState state, string? target,
        string? reason, DateTime now) =>
        new CoreServices.AgentStatusSetupRecord(kind, state, target, reason, now).Serialize();

    private static bool IsSetupKey(string key) =>
        key.StartsWith("onboarding.setup.", StringComparison.Ordinal)
        || string.Equals(key, "onboarding.checklist.dismissed", StringComparison.Ordinal);

    private enum InstallOutcome
    {
        Installed,
        AlreadyThere,
        Failed,
        Withdrawn,
    }
}
