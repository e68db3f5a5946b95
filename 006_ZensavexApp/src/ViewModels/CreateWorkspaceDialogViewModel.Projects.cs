using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the workspace/session creation launcher.
/// </summary>
public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Replaces the always-available repository list. The pinned No-project
    /// entry leads the selectable chip rows.
    /// </summary>
    public void SetProjects(IReadOnlyList<ProjectChoice> repositories)
    {
        ArgumentNullException.ThrowIfNull(repositories);
        var projects = new List<ProjectChoice> { ProjectChoice.NoProject };
        foreach (var project in repositories)
        {
            // Contains uses ProjectChoice equality, so a duplicate identity in the input keeps
            // only its first occurrence; an incoming No-project entry is dropped because index 0
            // already holds one.
            if (!project.IsNoProject && !projects.Contains(project))
            {
                projects.Add(project);
            }
        }
        // Preserve the launch selection when the refreshed list lost its row —
        // a repository whose working copy was deleted. The chip still shows
        // the known name and path, and the repository may return later. An
        // already-enriched registry row keeps the registry's name instead.
        if (!_selectedProject.IsNoProject)
        {
            // IndexOf uses the same equality as Contains, so a row with the same identity matches
            // even when its name or path differ.
            var existing = projects.IndexOf(_selectedProject);
            if (existing < 0)
            {
                // Index 1 places the kept selection directly after the pinned No-project entry at
                // index 0.
                projects.Insert(1, _selectedProject);
            }
            else if (_selectedProject.Name == null || _selectedProject.Path == null)
            {
                // Enrich a degraded selection (a missing name or path): adopting
                // the registry row fills the chip's name fallback and the Work-in
                // row's compact-path fallback instead of leaving them blank.
                SetSelectedProject(projects[existing]);
            }
        }

        _projects = projects;
        OnPropertyChanged(nameof(Projects));
        // Row rebuild tracks the project selection, not the branch section: the
        // initial section can still be loading here, where a SelectProject
        // before SetProjects would miss the rows.
        RebuildProjectRows();
    }

    /// <summary>
    /// Switches the repository the agent works in (from the project chip). The
    /// outgoing repository's settled branch section is remembered; a section
    /// switched away from earlier resumes as it stood, otherwise the new
    /// repository's branches are loaded. A no-op for the already-selected
    /// project and across the closing transition.
    /// </summary>
    public void SelectProject(ProjectChoice target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Equals, not reference identity, decides the no-op, so re-picking the same repository
        // from a rebuilt row list does not reset its branch section.
        if (_isClosed || !ShowProjectChip || !IsProjectPickerEnabled || target.Equals(_selectedProject))
        {
            return;
        }

        // Park the outgoing repository's section — attachments, fetch outcome
        // and editability as they stand — but only once the initial load
        // settled, so a trailing walk of that repository can never overwrite
        // a completed one.
        if (_selectedProject.RepositoryId is { } outgoing && _defaultsApplied && !IsLoadingBranches)
        {
            // Branches are copied with ToList because AvailableBranches is cleared and refilled by
            // the reset that follows.
            _branchSections[outgoing] = new RepositoryBranchDefaults(
                AvailableBranches.ToList(), SelectedBranch, _defaultBranch, BranchesUnavailableReason);
        }

        // Adopt the selectable identity from the available list (its name is
        // already registry-enriched) rather than the possibly-stale target.
        SetSelectedProject(_projects.FirstOrDefault(p => p.Equals(target)) ?? target);
        // Runs after SetSelectedProject, so SelectedRepositoryId already names the new repository
        // when the reset bumps the tickets.
        ResetBranchSection();
        if (target.RepositoryId is not { } repositoryId)
        {
            // The No-project choice has no branches to load.
            return;
        }

        if (_branchSections.TryGetValue(repositoryId, out var remembered))
        {
            // A remembered section is replayed synchronously with no load, so IsLoadingBranches
            // stays false after the reset.
            ApplyBranchSection(repositoryId, remembered);
            return;
        }

        var cts = CancellationTokenSource.CreateLinkedTokenSource(_checkCts.Token);
        _projectLoadCts = cts;
        // The ticket captured here is compared after the await and in finally; any later
        // SelectProject or ResetBranchSection bumps _projectSeq, so an older load neither applies
        // its result nor clears IsLoadingBranches.
        var ticket = ++_projectSeq;
        IsLoadingBranches = true;
        // The load runs under a token linked to _checkCts, so cancelling that source also cancels
        // this load; ResetBranchSection cancels only this one through _projectLoadCts.
        ProjectSwitch = LoadProjectBranchesAsync(repositoryId, ticket, cts.Token);
    }

    private async Task LoadProjectBranchesAsync(Guid repositoryId, int ticket, CancellationToken cancellationToken)
    {
        try
        {
            var section = await WorkspaceDefaultsLoader.LoadBranchesAsync(repositoryId, _scopeFactory, cancellationToken);
            // A rapid second selection bumped the ticket or the repository;
            // either way the newer switch owns the UI — drop this result.
            if (ticket != _projectSeq || _isClosed || SelectedRepositoryId != repositoryId)
            {
                return;
            }
            ApplyBranchSection(repositoryId, section);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load never mutates state.
        }
        finally
        {
            // Only the newest ticket may clear the spinner; a superseded load finishing late would
            // otherwise hide the loading state of the load that replaced it.
            if (ticket == _projectSeq)
            {
                IsLoadingBranches = false;
            }
        }
    }

    /// <summary>
    /// Clears the branch section for a fresh load: cancels an in-flight load
    /// and any attachment walk, invalidating the walk's ticket (the project
    /// load only holds during IsLoadingBranches, so switching away from a
    /// ready repository needs its own bump).
    /// </summary>
    private void ResetBranchSection()
    {
        _projectLoadCts?.Cancel();
        _projectLoadCts = null;
        // Bumped even when no load is in flight, so a load whose ticket was taken before this
        // reset can never apply its section to the new repository.
        _projectSeq++;
        _baseBranchCheckSeq++;
        IsCheckingBaseBranch = false;
        IsLoadingBranches = false;
        BaseBranchCheck = Task.CompletedTask;
        ClearBaseBranchState();
        BaseBranchPullError = null;
        InitialCommitError = null;
        BranchesUnavailableReason = null;
        BaseBranchAutoPullFailed = false;
        AvailableBranches.Clear();
        SelectedBranch = null;
        _defaultBranch = null;
        RebuildBranchRows();
        OnPropertyChanged(nameof(BranchChipLabel));
    }

    /// <summary>
    /// Applies a loaded or remembered per-repository branch section: the
    /// branch set, the default branch, the unavailability reason and the
    /// selected branch, then starts the base-branch check.
    /// </summary>
    private void ApplyBranchSection(Guid repositoryId, RepositoryBranchDefaults section)
    {
        // Set while the section is replayed so that handlers which react to branch changes (for
        // example on SelectedBranch) can tell a restore from a user edit.
        _applyingDefaults = true;
        try
        {
            foreach (var branch in section.Branches)
            {
                AvailableBranches.Add(branch);
            }
            _defaultBranch = section.DefaultBranch;
            BranchesUnavailableReason = section.BranchesUnavailableReason;
            SelectedBranch = section.SelectedBranch;
            RebuildBranchRows();
        }
        finally
        {
            _applyingDefaults = false;
        }

        // Raised outside the try block, once the whole section is in place, so bindings read a
        // consistent set of branches, default branch and reason.
        OnPropertyChanged(nameof(HasNoCommitsYet));
        OnPropertyChanged(nameof(ShowBranchChip));
        OnPropertyChanged(nameof(BranchChipLabel));
        StartBaseBranchCheck(true);
    }

    /// <summary>
    /// Applies a project selection and raises every property that derives
    /// from it, then refreshes the Work-in row and the project rows.
    /// </summary>
    private void SetSelectedProject(ProjectChoice project)
    {
        _selectedProject = project;
        OnPropertyChanged(nameof(SelectedProject));
        OnPropertyChanged(nameof(SelectedRepositoryId));
        OnPropertyChanged(nameof(IsStandaloneLaunch));
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(EffectiveRunInCloud));
        OnPropertyChanged(nameof(ShowBranchChip));
        OnPropertyChanged(nameof(HasNoCommitsYet));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(CreateButtonLabel));
        OnPropertyChanged(nameof(PromptWatermark));
        OnPropertyChanged(nameof(ShowCloudAttachmentNotice));
        RaiseProjectChipChanged();
        RefreshWorkIn();
        RebuildProjectRows();
    }

    /// <summary>
    /// Every project-chip facet — the chip's own (label, icon, tooltip) and
    /// the static project label display. Call after the chip's members
    /// change (in ADDITION to the owning flow's own notifications).
    /// </summary>
    private void RaiseProjectChipChanged()
    {
        OnPropertyChanged(nameof(ProjectChipLabel));
        OnPropertyChanged(nameof(ProjectChipIcon));
        OnPropertyChanged(nameof(ProjectChipTooltip));
        OnPropertyChanged(nameof(ShowStaticProjectLabel));
        OnPropertyChanged(nameof(StaticProjectLabel));
        OnPropertyChanged(nameof(StaticProjectIcon));
    }

    /// <summary>
    /// Recomputes the project popup's flattened rows from the available
    /// identities and the selection (repositories and the No-project entry
    /// carry distinct glyphs).
    /// </summary>
    private void RebuildProjectRows()
    {
        // The No-project row shows a fixed caption and is selected whenever the current selection
        // is No-project; repository rows fall back to an empty subtitle when the path cannot be
        // abbreviated.
        ProjectRows = _projects.Select(p => p.IsNoProject
            ? new ChipMenuRow(
                ChipAxis.Project, NoProjectRowId, "No project",
                "The agent works in a private folder of its own", _selectedProject.IsNoProject,
                false, IsAction: false,
                AiOptionTone.Neutral, IsAvailable: true, HasIcon: true,
                Icon: LucideIconKind.HardDrive)
            : new ChipMenuRow(
                ChipAxis.Project, ProjectRowId(p), NameOf(p),
                GitSettingsText.Abbreviate(p.Path) ?? string.Empty, p.Equals(_selectedProject),
                false, IsAction: false,
                AiOptionTone.Neutral, IsAvailable: true, HasIcon: true,
                Icon: LucideIconKind.FolderGit2)).ToList();
    }

    /// <summary>
    /// A chip choice's identity as a menu-row key (stable across rebuilds).
    /// </summary>
    internal static string ProjectRowId(ProjectChoice project)
        => project.RepositoryId is { } id ? id.ToString("D") : NoProjectRowId;

    /// <summary>
    /// A repository entry's display name: the identity's own, then the launch
    /// context's (for the launch repository), then a generic fallback.
    /// </summary>
    private string NameOf(ProjectChoice project)
        => project.Name
           ?? (project.Equals(_initialProject) ? RepositoryName : null)
           ?? "Repository";
}
