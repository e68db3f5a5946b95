using Zensavex.App.Services;
using Zensavex.Application.Dto;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class CreateWorkspaceDialogViewModel
{
    partial void OnSelectedCodexModelChanged(AiModelOption? value)
    {
        // Rows are rebuilt first, even while defaults are applied, so the cards reflect the new
        // model before any effort change rebuilds them again.
        RebuildCodexRows();
        if (_applyingDefaults)
        {
            return;
        }

        // An automatic effort follows the new model's hint and skips the support check below,
        // since the hint is taken to name an effort the model accepts.
        if (_codexEffortAuto && _hints is not null)
        {
            SelectedCodexEffort = AiHarness.CodexEffortForId(_hints.CodexEffortFor(
                value?.Id, _codexSurface));
            return;
        }

        // The chosen model doesn't support the persisted effort (e.g. "none"
        // on spark); settle on that model's own default so the card can't
        // stay picked while Codex would refuse the override.
        if (!CodexModels.Supports(_codexSurface, value?.Id, SelectedCodexEffort?.Id))
        {
            SelectedCodexEffort = AiHarness.CodexEffortForId(
                HarnessDefaults.CodexEffort(value?.Id, configEffort: null, surface: _codexSurface));
        }
    }

    partial void OnSelectedCodexEffortChanged(AiEffortOption? value)
    {
        RebuildCodexRows();
    }

    partial void OnSelectedCodexSandboxChanged(AiCodexSandboxOption? value)
    {
        RebuildCodexRows();
    }

    partial void OnSelectedCodexApprovalChanged(AiCodexApprovalOption? value)
    {
        RebuildCodexRows();
    }

    partial void OnSelectedOpenCodeModelChanged(AiModelOption? value)
    {
        RebuildOpenCodeRows();
    }

    partial void OnIsOpenCodeModelCustomChanged(bool value)
    {
        RebuildOpenCodeRows();
    }

    partial void OnSelectedOpenCodeAgentChanged(AiOpenCodeAgentOption? value)
    {
        RebuildOpenCodeRows();
    }

    partial void OnSelectedModelChanged(AiModelOption? value)
    {
        RebuildModelRows();

        // When the effort was auto-picked, follow the selected model's
        // curated default.
        if (_applyingDefaults || !_claudeEffortAuto || _hints is null
            || value is null || value.IsHeader || value.IsAction)
        {
            return;
        }

        SelectedEffort = AiHarness.EffortForId(_hints.ClaudeEffortFor(
            value.Id, SelectedClaudeProfile?.Id));
    }

    partial void OnShowMoreModelsChanged(bool value)
    {
        RebuildVisibleModels();
    }

    partial void OnSelectedClaudeProfileChanged(ClaudeProfile? value)
    {
        RebuildProfileRows();
        RaiseOnboardingNotes();

        // The harness defaults are keyed per profile, so switching
        // profiles puts each still-automatic dial back on its
        // recommendation. A dial the user chose stays.
        if (_applyingDefaults || _hints is null)
        {
            return;
        }

        // The model is updated before the effort so the effort hint below is looked up for the new
        // model, not the old one.
        if (_claudeModelAuto)
        {
            SelectedModel = AiHarness.ModelForId(_hints.ClaudeModelFor(value?.Id));
            // The visible list is rebuilt because the recommended model may be hidden behind "show
            // more".
            RebuildVisibleModels();
        }

        if (_claudeEffortAuto)
        {
            SelectedEffort = AiHarness.EffortForId(_hints.ClaudeEffortFor(
                SelectedModel?.Id, value?.Id));
        }
    }

    partial void OnSelectedEffortChanged(AiEffortOption? value)
    {
        RebuildEffortRows();
    }

    partial void OnSelectedPermissionModeChanged(AiPermissionModeOption? value)
    {
        RebuildPermissionRows();
    }

    partial void OnSelectedBranchChanged(string? value)
    {
        RebuildBranchRows();
        OnPropertyChanged(nameof(BaseBranchTooltip));
        OnPropertyChanged(nameof(PullBaseBranchLabel));

        // Re-check the moment the user picks a different base branch, so the
        // verdict always matches the branch the workspace will fork from.
        // Selections rewritten while defaults are applied are skipped.
        if (_applyingDefaults || _isClosed || HasNoBaseBranchPicker || value is null)
        {
            return;
        }

        StartBaseBranchCheck(refreshFromRemote: false);
    }

    /// <summary>
    /// This overload runs alongside the single-value one on every change; it only refreshes the
    /// chip label.
    /// </summary>
    partial void OnSelectedBranchChanged(string? oldValue, string? newValue)
    {
        OnPropertyChanged(nameof(BranchChipLabel));
    }

    partial void OnPromptChanged(string value)
    {
        // Text the view model writes itself is not typing.
        if (_writingPromptItself)
        {
            return;
        }

        var selected = SelectedStarter;
        // A fill-in starter stays selected while its text is edited; any other starter is dropped
        // as soon as the prompt no longer matches its text exactly.
        if (selected is not null && !selected.IsFillIn
            && !string.Equals(value, SelectedStarter!.Prompt, StringComparison.Ordinal))
        {
            SelectedStarter = null;
        }

        // Any edit clears the undo offer.
        if (ShowReplacedTextUndo)
        {
            ShowReplacedTextUndo = false;
            _replacedText = null;
            _replacedStarter = null;
        }

    }

    partial void OnRunInCloudChanged(bool value)
    {
        // A failed prepare should disappear once the user turns the toggle off.
        if (!value)
        {
            CloudError = null;
        }
        RefreshWorkIn();
    }

    partial void OnIsCloudAvailableChanged(bool value) { RefreshWorkIn(); }

    partial void OnCloudUnavailableReasonChanged(string? value) { RefreshWorkIn(); }

    partial void OnSelectedAntigravityModelChanged(AiModelOption? value)
    {
        if (!_applyingDefaults)
        {
            // An empty id stands for no model; with no model there is nothing to check the effort
            // against, so it falls back to the empty effort.
            var model = value?.Id ?? string.Empty;
            // An auto-picked effort is treated as empty so a model change keeps it automatic
            // instead of pinning the previous pick.
            var effort = _antigravityEffortAuto ? string.Empty : SelectedAntigravityEffort?.Id ?? string.Empty;
            if (model.Length == 0 || !AntigravityModels.Supports(_antigravityCatalog, model, effort))
            {
                effort = string.Empty;
            }

            // Runs even when the effort is unchanged, so the effort always ends up valid for the
            // new model before the rows are rebuilt.
            SelectedAntigravityEffort = AiHarness.AntigravityEffortForId(effort);
        }

        RebuildAntigravityRows();
    }

    partial void OnSelectedAntigravityEffortChanged(AiEffortOption? value)
    {
        RebuildAntigravityRows();
    }

    partial void OnSelectedAntigravityModeChanged(AiPermissionModeOption? value)
    {
        RebuildAntigravityRows();
    }

    partial void OnSelectedStarterChanged(StarterTask? value)
    {
        // Selection is by reference, so at most one chip is marked, and none when the value is
        // null.
        foreach (var chip in Starters)
        {
            chip.IsSelected = ReferenceEquals(chip.Starter, value);
        }
    }
}

public sealed partial class OnboardingStarterChip : ObservableObject
{
    public OnboardingStarterChip(StarterTask starter)
    {
        Starter = starter;
    }

    public StarterTask Starter { get; }

    public string Label => Starter.Label;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private bool isSelected;

    /// <summary>
    /// Screen readers hear the selection state because the chip's look alone doesn't announce it.
    /// </summary>
    public string AccessibleName => IsSelected ? Label + ", selected" : Label;
}
