using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Checks again whether the agent CLIs are installed, so someone who ran
    /// the installer sees the notice go without reopening the dialog.
    /// <see cref="IsCheckingHarnessInstall"/> is set while the check runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckHarnessInstalled))]
    private async Task CheckHarnessInstalledAsync()
    {
        IsCheckingHarnessInstall = true;
        try
        {
            // A fresh scope per check; services resolved here are disposed with it when the check
            // ends.
            using var scope = _scopeFactory.CreateScope();
            var presence = scope.ServiceProvider.GetService<AgentCliPresence>();
            // With no presence service registered there is nothing to recheck, and the install
            // state keeps its last answer.
            if (presence is null) return;

            var installed = await presence.RecheckAsync();
            // Writing state after close would raise change notifications on a dialog nobody shows
            // any more.
            if (_isClosed) return; // the dialog can be gone by the time the answer comes
            _installed = installed;
            RefreshInstallState();
        }
        catch (Exception ex)
        {
            // A failed check is logged and the previous install answer stays; the finally still
            // clears the busy flag.
            Log.Warning(ex, "Could not check whether the agent CLIs are installed");
        }
        finally
        {
            // Cleared on every path, including the early returns, so the check button can run
            // again.
            IsCheckingHarnessInstall = false;
        }
    }

    /// <summary>Opens the install page for the missing CLI.</summary>
    [RelayCommand]
    private async Task OpenHarnessInstallDocsAsync()
    {
        var url = HarnessInstallDocsUrl;
        // A null address means no install page applies to the current selection, so the command
        // does nothing.
        if (url is null) return;
        try
        {
            // The opener is optional; without one the press is silently ignored.
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
                await opener.OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the install page {Url}", url);
        }
    }

    /// <summary>
    /// Publishes the latest install answer. Nothing here changes a
    /// selection: if the selected harness is missing, that choice stays put
    /// and the notice says so.
    /// </summary>
    private void RefreshInstallState()
    {
        // Derived from the whole harness list, not just the selected one, so the notice can name
        // every missing CLI.
        MissingHarnessKinds = AiHarness.All.Select(o => o.Kind).Where(_installed.IsMissing).ToArray();
        OnPropertyChanged(nameof(MissingHarnessKinds));
        OnPropertyChanged(nameof(IsSelectedHarnessMissing));
        OnPropertyChanged(nameof(IsSelectedHarnessCertainlyMissing));
        OnPropertyChanged(nameof(HarnessMissingMessage));
        OnPropertyChanged(nameof(HarnessInstallCommands));
        OnPropertyChanged(nameof(HarnessInstallDocsUrl));
        // CanCreate depends on the selected harness being installed, so it is raised with the
        // install state.
        OnPropertyChanged(nameof(CanCreate));
    }

    // ----- Work in (This computer / Cloud) --------------------------

    /// <summary>Cloud needs Claude with cloud sessions available
    /// (<see cref="IsCloudAvailable"/>) and isn't offered for PR, folder,
    /// standalone or onboarding launches.</summary>
    public bool CanUseClaudeCloud
    {
        get
        {
            // Every condition must hold; any launch kind that has no repository behind it, or
            // comes from a PR, stays local.
            return IsClaude
                && IsCloudAvailable
                && !IsPrLaunch
                && !IsFolderLaunch
                && !IsStandaloneLaunch
                && !IsOnboarding;
        }
    }

    public string WorkInLabel => EffectiveRunInCloud ? "Cloud" : "This computer";
    public LucideIconKind WorkInIcon => EffectiveRunInCloud ? LucideIconKind.Cloud : LucideIconKind.Laptop;

    private string? CloudChoiceDescription
    {
        get
        {
            // Checked in the same order as the cloud conditions, so the first reason that blocks
            // cloud is the one shown.
            if (IsFolderLaunch) return "Cloud isn't available for folder sessions.";
            if (IsStandaloneLaunch) return "Cloud needs a repository.";
            if (IsPrLaunch) return "Cloud is unavailable when opening a pull request.";
            if (!IsClaude) return "Cloud is available with Claude.";
            if (!IsCloudAvailable)
                return CloudUnavailableReason ?? "Claude CLI is required for cloud sessions.";
            return "Run the agent on claude.ai.";
        }
    }

    /// <summary>
    /// A new array on every read; the view binds to the property and is refreshed by raising
    /// WorkInRows.
    /// </summary>
    public IReadOnlyList<ChipMenuRow> WorkInRows => new ChipMenuRow[]
    {
        new(
            ChipAxis.WorkIn,
            "local",
            "This computer",
            "Run the agent in the local workspace.",
            !EffectiveRunInCloud,
            IsHeader: false,
            IsAction: false,
            AiOptionTone.Neutral,
            IsAvailable: true,
            HasIcon: true,
            Icon: LucideIconKind.Laptop),
        new(
            ChipAxis.WorkIn,
            "cloud",
            "Cloud",
            CloudChoiceDescription,
            EffectiveRunInCloud,
            IsHeader: false,
            IsAction: false,
            AiOptionTone.Neutral,
            IsAvailable: CanUseClaudeCloud,
            HasIcon: true,
            Icon: LucideIconKind.Cloud),
    };

    /// <summary>
    /// Call whenever the harness, launch kind, cloud availability or onboarding changes, since all
    /// feed these values.
    /// </summary>
    private void RefreshWorkIn()
    {
        OnPropertyChanged(nameof(CanUseClaudeCloud));
        OnPropertyChanged(nameof(WorkInLabel));
        OnPropertyChanged(nameof(WorkInIcon));
        OnPropertyChanged(nameof(WorkInRows));
    }

    private string? CodexPermissionPreset
    {
        get
        {
            // A preset is recognised only from an exact pair of approval and sandbox ids; any
            // other pair yields null, shown as custom.
            if (SelectedCodexApproval.Id == "bypass-all")
                return "bypass-all";
            if (SelectedCodexApproval.Id == "approve-for-me")
                return "approve-for-me";
            // "on-request" alone is ambiguous; the sandbox decides between the ask and read-only
            // presets.
            if (SelectedCodexApproval.Id == "on-request" && SelectedCodexSandbox.Id == "workspace-write")
                return CodexAskPreset;
            if (SelectedCodexApproval.Id == "on-request" && SelectedCodexSandbox.Id == CodexReadOnlyPreset)
                return CodexReadOnlyPreset;
            return null;
        }
    }

    public string CodexPermissionsLabel => CodexPermissionPreset switch
    {
        CodexReadOnlyPreset => "Read only",
        CodexAskPreset => "Ask for approval",
        "approve-for-me" => "Approve for me",
        "bypass-all" => "Full access",
        _ => SelectedCodexSandbox.Id.Length == 0 && SelectedCodexApproval.Id.Length == 0
            ? "CLI default"
            : "Custom permissions",
    };

    public string? CodexPermissionsNote
    {
        get
        {
            // A recognised preset needs no extra note; the label already says what it is.
            if (CodexPermissionPreset is not null)
                return null;
            if (SelectedCodexSandbox.Id.Length == 0 && SelectedCodexApproval.Id.Length == 0)
                return "Using Codex's configured permissions. Choose a mode to override them.";
            // For example sandbox "Workspace write" and approval "Never" reads "Current settings:
            // Workspace write · Never".
            return $"Current settings: {SelectedCodexSandbox.DisplayName} · {SelectedCodexApproval.DisplayName}. Choose a mode to replace them.";
        }
    }

    public AiOptionTone CodexPermissionsTone => CodexPermissionPreset switch
    {
        "bypass-all" => AiOptionTone.Danger,
        "approve-for-me" => AiOptionTone.Neutral,
        CodexReadOnlyPreset => AiOptionTone.Safe,
        _ => CodexSandboxTone == AiOptionTone.Danger || CodexApprovalTone == AiOptionTone.Danger
            ? AiOptionTone.Danger
            : AiOptionTone.Neutral,
    };

    public IReadOnlyList<ChipMenuRow> CodexPermissionRows
    {
        get
        {
            // Without a probed CLI surface the fallback's capability lists decide which presets
            // are offered.
            var surface = _codexSurface ?? CodexCliSurface.Fallback;
            // Both the read-only and the ask presets rely on the on-request policy, so its absence
            // disables both.
            var hasOnRequest = surface.ApprovalPolicies.Contains("on-request", StringComparer.Ordinal);
            var readOnly = hasOnRequest &&
                surface.SandboxModes.Contains(CodexReadOnlyPreset, StringComparer.Ordinal);
            var workspaceWrite = hasOnRequest &&
                surface.SandboxModes.Contains("workspace-write", StringComparer.Ordinal);
            return new ChipMenuRow[]
            {
                new(
                    ChipAxis.CodexPermissions,
                    CodexReadOnlyPreset,
                    "Read only",
                    readOnly
                        ? "Read workspace files, with approval required for edits or internet access"
                        : "This Codex CLI does not support read-only with on-request approvals.",
                    CodexPermissionPreset == CodexReadOnlyPreset,
                    IsHeader: false,
                    IsAction: false,
                    AiOptionTone.Safe,
                    readOnly,
                    true,
                    LucideIconKind.Eye),
                new(
                    ChipAxis.CodexPermissions,
                    CodexAskPreset,
                    "Ask for approval",
                    workspaceWrite
                        ? "Read and edit workspace files and run commands, with approval required for internet access or edits outside the workspace"
                        : "This Codex CLI does not support workspace-write with on-request approvals.",
                    CodexPermissionPreset == CodexAskPreset,
                    IsHeader: false,
                    IsAction: false,
                    AiOptionTone.Neutral,
                    workspaceWrite,
                    true,
                    LucideIconKind.Hand),
                new(
                    ChipAxis.CodexPermissions,
                    "approve-for-me",
                    "Approve for me",
                    "Only ask for actions detected as potentially unsafe",
                    CodexPermissionPreset == "approve-for-me",
                    IsHeader: false,
                    IsAction: false,
                    AiOptionTone.Neutral,
                    IsAvailable: true,
                    HasIcon: true,
                    LucideIconKind.ShieldCheck),
                new(
                    ChipAxis.CodexPermissions,
                    "bypass-all",
                    "Full access",
                    "Use with caution: Codex can edit files outside this workspace and access the internet without approval",
                    CodexPermissionPreset == "bypass-all",
                    IsHeader: false,
                    IsAction: false,
                    AiOptionTone.Danger,
                    IsAvailable: true,
                    HasIcon: true,
                    LucideIconKind.ShieldAlert),
            };
        }
    }

    private void SelectCodexPermissions(string id)
    {
        // Ignores ids for unknown or disabled rows, so an unsupported preset can never be applied.
        if (!CodexPermissionRows.Any(r => r.Id == id && r.IsEnabled))
            return;

        // Presets other than ask and read-only use the id as the approval with an empty sandbox,
        // e.g. "bypass-all" gives ("", "bypass-all").
        var (sandbox, approval) = id switch
        {
            CodexAskPreset => ("workspace-write", "on-request"),
            CodexReadOnlyPreset => (CodexReadOnlyPreset, "on-request"),
            _ => ("", id),
        };
        // Backing fields are set directly so both values change together before any notification
        // goes out, instead of each setter reacting to a half-changed pair.
        selectedCodexSandbox = AiHarness.CodexSandboxForId(sandbox);
        selectedCodexApproval = AiHarness.CodexApprovalForId(approval);
        OnPropertyChanged(nameof(SelectedCodexSandbox));
        OnPropertyChanged(nameof(SelectedCodexApproval));
        OnPropertyChanged(nameof(IsCodexSandboxEnabled));
        OnPropertyChanged(nameof(CodexSandboxTone));
        OnPropertyChanged(nameof(CodexApprovalTone));
        // Dependent rows are rebuilt once, after both selections are in place.
        RebuildCodexRows();
    }

    private void RefreshCodexPermissions()
    {
        OnPropertyChanged(nameof(CodexPermissionsLabel));
        OnPropertyChanged(nameof(CodexPermissionsNote));
        OnPropertyChanged(nameof(CodexPermissionsTone));
        OnPropertyChanged(nameof(CodexPermissionRows));
    }

    // ----- Antigravity -------------------------------------------------

    public int AntigravityEffortBars => SelectedAntigravityEffort?.Bars ?? 0;

    public AiOptionTone AntigravityModeTone => SelectedAntigravityMode?.Tone ?? AiOptionTone.Neutral;

    /// <summary>
    /// The effort chip shows only when the catalogue says the selected
    /// model offers an effort setting.
    /// </summary>
    public bool ShowAntigravityEffortChip => IsAntigravity
        && AntigravityModels.OffersEffort(_antigravityCatalog, SelectedAntigravityModel?.Id, SelectedAntigravityEffort?.Id);

    private void ApplyAntigravityDefaults(WorkspaceDefaults defaults)
    {
        _antigravityCatalog = defaults.AntigravityCatalog;
        // A null catalogue means none was requested.
        _antigravityCatalogRequested = defaults.AntigravityCatalog is not null;

        // Auto flags come from the hints; without hints both are false and the stored launch
        // values are kept as given.
        _antigravityModelAuto = _hints?.AntigravityModelAuto == true;
        _antigravityEffortAuto = _hints?.AntigravityEffortAuto == true;

        // A missing launch falls back to empty options, so each row lookup below gets its none
        // value.
        var launch = defaults.AntigravityLaunch ?? AntigravityLaunchOptions.None;
        SelectedAntigravityModel = AntigravityModels.RowFor(_antigravityCatalog, launch.Model);
        SelectedAntigravityEffort = AiHarness.AntigravityEffortForId(launch.Effort);
        SelectedAntigravityMode = AiHarness.AntigravityModeForId(launch.Mode);
    }

    private void RebuildAntigravityRows()
    {
        AntigravityModelRows = AntigravityModels.Rows(_antigravityCatalog, SelectedAntigravityModel)
            .Select(o => new ChipMenuRow(
                ChipAxis.AntigravityModel, o.Id, o.DisplayName, o.Detail,
                o.Equals(SelectedAntigravityModel), IsHeader: false,
                IsAction: false, AiOptionTone.Neutral, IsAvailable: true,
                HasIcon: false, Icon: LucideIconKind.ShieldCheck)).ToList();

        // Effort rows depend on the selected model, so they are rebuilt whenever the model
        // changes.
        AntigravityEffortRows = AntigravityModels.EffortRows(_antigravityCatalog, SelectedAntigravityModel?.Id, SelectedAntigravityEffort)
            .Select(e => new ChipMenuRow(
                ChipAxis.AntigravityEffort, e.Id, e.DisplayName, e.Description,
                string.Equals(e.Id, SelectedAntigravityEffort?.Id, StringComparison.Ordinal),
                IsHeader: false, IsAction: false, AiOptionTone.Neutral,
                IsAvailable: true, HasIcon: false, Icon: LucideIconKind.ShieldCheck)).ToList();

        AntigravityModeRows = AntigravityModels.ModeRows(SelectedAntigravityMode)
            .Select(m => new ChipMenuRow(
                ChipAxis.AntigravityMode, m.Id, m.DisplayName, m.Description,
                string.Equals(m.Id, SelectedAntigravityMode?.Id, StringComparison.Ordinal),
                IsHeader: false, IsAction: false, m.Tone,
                IsAvailable: true, HasIcon: false, Icon: LucideIconKind.ShieldCheck)).ToList();

        // Whether the effort chip shows also depends on the model, so it is raised with the rows.
        OnPropertyChanged(nameof(ShowAntigravityEffortChip));
    }

    private async Task LoadAntigravityCatalogAsync()
    {
        AntigravityCatalog? catalog = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var reader = scope.ServiceProvider.GetService<AntigravityCatalogReader>();
            if (reader is not null)
                catalog = await reader.LoadAsync(_checkCts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load means the dialog is closing; nothing is updated.
            return;
        }
        catch (Exception)
        {
            // Any other failure keeps the rows the dialog already has.
        }

        // A closed dialog or an absent catalogue leaves the current selection untouched.
        if (_isClosed || catalog is null)
            return;

        _antigravityCatalog = catalog;
        // Starts from the current selection so the user's choices survive when no auto pick
        // applies.
        var launch = new AntigravityLaunchOptions(
            SelectedAntigravityModel?.Id ?? string.Empty,
            SelectedAntigravityEffort?.Id ?? string.Empty,
            SelectedAntigravityMode?.Id ?? string.Empty);
        if (_antigravityModelAuto && _hints is not null)
        {
            // The model and its effort come from one session: the effort is
            // only right alongside the model it was chosen for.
            var (model, effort) = _hints.AntigravityModelFor(catalog);
            launch = launch with
            {
                Model = model,
                Effort = _antigravityEffortAuto ? effort : launch.Effort,
            };
        }

        // Normalising against the loaded catalogue brings the model and effort into line with what
        // it offers.
        launch = AntigravityModels.Normalize(launch, catalog);
        // Backing fields are written directly so the model and effort change as a pair before
        // notifications go out.
        selectedAntigravityModel = AntigravityModels.RowFor(catalog, launch.Model);
        selectedAntigravityEffort = AiHarness.AntigravityEffortForId(launch.Effort);
        OnPropertyChanged(nameof(SelectedAntigravityModel));
        OnPropertyChanged(nameof(SelectedAntigravityEffort));
        OnPropertyChanged(nameof(AntigravityEffortBars));
        RebuildAntigravityRows();
    }

    // ----- Onboarding ------------------------------------------------

    /// <summary>The onboarding step this dialog is shown for. Null for
    /// every ordinary create.</summary>
    public OnboardingCreateMode? Onboarding { get; private set; }

    /// <summary>True when the dialog is shown as an onboarding step.</summary>
    public bool IsOnboarding => Onboarding is not null;

    /// <summary>The step indicator shows only for the first onboarding run.</summary>
    public bool ShowOnboardingStep => Onboarding?.Intent == OnboardingCreateIntent.First;

    /// <summary>The header for an onboarding dialog (null for every other).</summary>
    public string? OnboardingHeader
    {
        get
        {
            // Every onboarding intent shares this one header.
            if (!IsOnboarding) return null;
            return "Last step: start your first agent";
        }
    }

    /// <summary>
    /// What "Start over" creates. Null unless the onboarding intent is
    /// starting over.
    /// </summary>
    public string? OnboardingStartOverLine =>
        Onboarding?.Intent == OnboardingCreateIntent.StartOver
            ? IsStandaloneLaunch ? "This starts a new session." : "This makes a new workspace for the same project."
            : null;

    public bool HasOnboardingStartOverLine => OnboardingStartOverLine is not null;

    /// <summary>
    /// An onboarding launch without a project needs a prompt before it can
    /// start; a direct folder launch doesn't.
    /// </summary>
    public bool RequiresPromptToStart => IsOnboarding && IsStandaloneLaunch && !IsDirectFolderLaunch;

    /// <summary>
    /// Custom has no product name, so a generic phrase stands in.
    /// </summary>
    private string OnboardingAgentName => IsCustom ? "the agent" : AgentInstallHints.ProductNameFor(SelectedHarness?.Kind);

    /// <summary>
    /// The trust copy for the selected agent during onboarding. Null when
    /// there is nothing to say: outside onboarding, for Custom, for a
    /// standalone Claude launch, or for a standalone Codex launch without
    /// the plugin.
    /// </summary>
    public string? OnboardingNote
    {
        get
        {
            // Null outside onboarding; otherwise mode carries the status facts used below.
            if (Onboarding is not { } mode)
                return null;

            var standalone = IsStandaloneLaunch;

            if (IsClaude)
            {
                // Folder launches run on a copy of the folder, so the note names that copy.
                if (IsFolderLaunch)
                    return $"Claude Code will ask whether you trust this session's copy of {RepositoryName ?? "the folder"}.";
                // A standalone Claude launch has no folder to trust, so there is nothing to say.
                return standalone ? null : "Claude Code will ask whether you trust the folder Zensavex creates for this session.";
            }

            if (IsCodex)
            {
                if (standalone)
                {
                    // Without the plugin a standalone Codex launch has no trust prompt and no
                    // hooks to review.
                    return mode.StatusFacts.CodexPluginInstalled
                        ? "Codex asks you to review Zensavex's status hooks."
                        : null;
                }
                return mode.StatusFacts.CodexPluginInstalled
                    ? "Codex asks whether to trust the folder, then asks you to review Zensavex's status hooks."
                    : "Codex asks whether to trust the folder.";
            }

            return null;
        }
    }

    public bool HasOnboardingNote => OnboardingNote is not null;

    /// <summary>
    /// Says when the selected Claude profile has no live status set up,
    /// from the status facts the onboarding mode carries. Null otherwise.
    /// </summary>
    public string? ProfileStatusNote
    {
        get
        {
            if (Onboarding is null || !IsClaude)
                return null;

            // Profile homes are normalised before lookup so the key matches how the status facts
            // were stored.
            var key = WorkspacePathMatcher.Normalize(ClaudePaths.HomeFor(SelectedClaudeProfile?.ConfigDirectory));
            // A profile missing from the facts, or one already wired, gets no note; only a known
            // unwired profile is named.
            if (!Onboarding.StatusFacts.ClaudeStatusByConfigDir.TryGetValue(key, out var wired) || wired)
                return null;

            return "Live status isn't set up for " + (SelectedClaudeProfile?.Name ?? "this profile");
        }
    }

    public bool HasProfileStatusNote => ProfileStatusNote is not null;

    // ----- Confirm (run before a dialog result is returned) ---------

    /// <summary>
    /// Runs once, on the Create press, before the dialog closes.
    /// </summary>
    public Func<CreateWorkspaceDialogResult, string, Task>? BeforeCloseAsync { get; set; }

    /// <summary>True when there is a confirm error message to show.</summary>
    public bool HasConfirmError => !string.IsNullOrEmpty(ConfirmError);

    /// <summary>True when it is safe to close right now — never while the
    /// confirm step is running.</summary>
    public bool CanCloseNow => !IsConfirming;

    /// <summary>What the dialog shows when saving the launch fails.</summary>
    private string SaveFailedMessage =>
        "Zensavex couldn't save this launch, so it created nothing. Your task is kept — press " +
        $"{CreateButtonLabel} to try again.";

    /// <summary>
    /// Shows the dialog as an onboarding step. Called once, before the
    /// dialog's defaults are applied. Seeds the starters from the mode and
    /// picks the starter that matches the prompt.
    /// </summary>
    internal void EnterOnboarding(OnboardingCreateMode mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // Called after defaults, or twice, it throws instead of leaving a half-seeded state.
        if (_defaultsApplied || Onboarding is not null)
            throw new InvalidOperationException(
                "Onboarding mode is entered once, before the dialog's defaults are applied.");

        Onboarding = mode;

        // The onboarding notes carry the trust story, so the folder's own
        // hint is turned off.
        if (Folder is not null)
            Folder.ShowTrustHint = false;

        // Folder launches get folder wording for each starter.
        Starters = mode.Starters
            .Select(s => new OnboardingStarterChip(IsFolderLaunch || IsDirectFolderLaunch ? StarterTask.ForFolder(s) : s))
            .ToList();

        // An empty prompt is seeded with the default starter (or the first
        // one); a prompt that is already there keeps its text and selects
        // the starter with the same text, if any.
        if (string.IsNullOrWhiteSpace(Prompt))
        {
            // Prefers the default starter's label, falling back to the first; with no starters the
            // prompt stays empty.
            var preferred = Starters.FirstOrDefault(
                                c => c.Label == StarterTask.Default.Label)
                            ?? Starters.FirstOrDefault();
            if (preferred is not null)
            {
                // A dialog write, so it isn't treated as the user typing.
                WritePrompt(preferred.Starter.Prompt);
                SelectedStarter = preferred.Starter;
            }
        }
        else
        {
            // Ordinal match: a prompt differing only in case or spacing selects no starter.
            var match = Starters.FirstOrDefault(
                c => string.Equals(c.Starter.Prompt, Prompt, StringComparison.Ordinal));
            if (match is not null)
                SelectedStarter = match.Starter;
        }

        OnPropertyChanged(nameof(Onboarding));
        OnPropertyChanged(nameof(IsOnboarding));
        OnPropertyChanged(nameof(Starters));
        OnPropertyChanged(nameof(ShowOnboardingStep));
        OnPropertyChanged(nameof(OnboardingHeader));
        OnPropertyChanged(nameof(OnboardingStartOverLine));
        OnPropertyChanged(nameof(HasOnboardingStartOverLine));
        // Onboarding rules out cloud, so the effective cloud choice and work-in rows are raised
        // again.
        OnPropertyChanged(nameof(EffectiveRunInCloud));
        OnPropertyChanged(nameof(RequiresPromptToStart));
        OnPropertyChanged(nameof(PromptWatermark));
        OnPropertyChanged(nameof(CanCreate));
        RaiseOnboardingNotes();
        RefreshWorkIn();
    }

    /// <summary>
    /// Re-applies the profile, branch and custom command of the attempt
    /// being retried. Without a profile id the default profile is chosen;
    /// a branch the project doesn't have is skipped, and the custom command
    /// is only carried over when this launch is a custom one too.
    /// </summary>
    internal void ApplyOnboardingRetry()
    {
        // Only a retry carries a previous attempt; every other onboarding run leaves the fields as
        // they are.
        if (Onboarding?.RetryOf is not { } attempt)
            return;

        var profile = attempt.ClaudeProfileId is { } profileId
            ? ClaudeProfiles.FirstOrDefault(p => p.Id == profileId)
            : ClaudeProfiles.FirstOrDefault(p => p.IsDefault);
        if (profile is not null)
            SelectedClaudeProfile = profile;

        // An empty or unknown branch keeps the current selection rather than selecting a branch
        // the project lacks.
        if (attempt.BaseBranch is { Length: > 0 } branch && AvailableBranches.Contains(branch))
            SelectedBranch = branch;

        // A blank stored command never clears a command already in the field.
        if (IsCustom && !string.IsNullOrWhiteSpace(attempt.HarnessCommand))
            CustomCommand = attempt.HarnessCommand!;
    }

    // ----- Starters ---------------------------------------------------

    [RelayCommand]
    private void SelectStarter(StarterTask starter)
    {
        if (starter is null) return;
        // Reselecting the same fill-in starter would rewrite the prompt, so it is ignored.
        if (starter.IsFillIn && ReferenceEquals(SelectedStarter, starter)) return;

        var previous = Prompt;
        var previousStarter = SelectedStarter;
        // Only text the user wrote counts as replaced: empty text, the same text or any starter's
        // text does not.
        var replacesUserText = !string.IsNullOrWhiteSpace(previous)
            && !string.Equals(previous, starter.Prompt, StringComparison.Ordinal)
            && !Starters.Any(c => string.Equals(c.Starter.Prompt, previous, StringComparison.Ordinal));

        if (starter.IsFillIn && replacesUserText)
        {
            // A fill-in starter doesn't overwrite the user's own text.
            SelectedStarter = starter;
        }
        else
        {
            WritePrompt(starter.Prompt);
            SelectedStarter = starter;
            if (replacesUserText)
            {
                _replacedText = previous;
                // Only a fill-in starter is remembered for undo; any other previous starter is
                // forgotten.
                _replacedStarter = previousStarter is { IsFillIn: true } ? previousStarter : null;
                ShowReplacedTextUndo = true;
            }
            else if (!ShowReplacedTextUndo)
            {
                _replacedText = null;
                _replacedStarter = null;
            }
        }
    }

    [RelayCommand]
    private void UndoStarter()
    {
        // Without saved text there is nothing to undo.
        if (_replacedText is not { } previous) return;
        WritePrompt(previous);
        SelectedStarter = _replacedStarter;
        _replacedText = null;
        _replacedStarter = null;
        ShowReplacedTextUndo = false;
    }

    // Sets the prompt as the dialog's own write rather than the user's typing.
    private void WritePrompt(string text)
    {
        // The flag lets the Prompt handler tell this write from typing, and the finally resets it
        // even if a handler throws.
        _writingPromptItself = true;
        try { Prompt = text; }
        finally { _writingPromptItself = false; }
    }

    /// <summary>
    /// Re-raises the onboarding notes. A no-op off onboarding.
    /// </summary>
    private void RaiseOnboardingNotes()
    {
        if (Onboarding is null) return;
        OnPropertyChanged(nameof(OnboardingNote));
        OnPropertyChanged(nameof(HasOnboardingNote));
        OnPropertyChanged(nameof(ProfileStatusNote));
        OnPropertyChanged(nameof(HasProfileStatusNote));
    }

    // ----- Project (picker) ------------------------------------------

    public ProjectChoice SelectedProject => _selectedProject;
    public Guid? SelectedRepositoryId => _selectedProject.RepositoryId;
    public IReadOnlyList<ProjectChoice> Projects => _projects;

    /// <summary>
    /// When locked, the project can't be changed: the chip is hidden and the
    /// static label is shown instead.
    /// </summary>
    public bool IsProjectLocked
    {
        get => _isProjectLocked;
        set
        {
            // An unchanged value raises nothing.
            if (_isProjectLocked == value) return;
            _isProjectLocked = value;
            OnPropertyChanged(nameof(IsProjectLocked));
            OnPropertyChanged(nameof(ShowProjectChip));
            OnPropertyChanged(nameof(ShowStaticProjectLabel));
        }
    }

    /// <summary>
    /// True when the No Project choice is selected outside a folder launch.
    /// </summary>
    public bool IsStandaloneLaunch => !IsFolderLaunch && _selectedProject.IsNoProject;

    public bool IsDirectFolderLaunch => !IsFolderLaunch && _selectedProject.IsFolder;

    /// <summary>
    /// The project chip is offered unless this is a folder, direct folder
    /// or PR launch, or the project is locked.
    /// </summary>
    public bool ShowProjectChip
        => !IsFolderLaunch && !IsDirectFolderLaunch && !IsPrLaunch && !IsProjectLocked;

    public bool ShowStaticProjectLabel
        => !ShowProjectChip && (HasRepositoryName || IsStandaloneLaunch);

    public string StaticProjectLabel => IsDirectFolderLaunch
        ? _selectedProject.Name ?? RepositoryName!
        : IsStandaloneLaunch ? "No project" : RepositoryName!;

    /// <summary>A folder icon for a repository or folder; a separate glyph
    /// for No Project.</summary>
    public LucideIconKind StaticProjectIcon => IsStandaloneLaunch && !IsDirectFolderLaunch
        ? LucideIconKind.SquareSlash
        : LucideIconKind.Folder;

    public bool IsProjectPickerEnabled => !IsLoading
        && !IsCreatingCloud
        && !IsPullingBaseBranch
        && !IsCreatingInitialCommit
        && !IsConfirmingCreate;

    // ----- Chip rows (everything the dialog decides) -----------------

    public string ProjectChipLabel
        => !_selectedProject.IsNoProject
            ? NameOf(_selectedProject)
            : "No project";

    /// <summary>A folder icon for a project; a separate glyph for
    /// No Project.</summary>
    public LucideIconKind ProjectChipIcon => _selectedProject.IsNoProject
        ? LucideIconKind.MessageSquareText
        : LucideIconKind.Folder;

    public string ProjectChipTooltip
        => !_selectedProject.IsNoProject
            ? "Project: " + NameOf(_selectedProject)
            : "No project";

    public string BranchChipLabel => IsLoadingBranches ? "Loading…" : SelectedBranch;
}
