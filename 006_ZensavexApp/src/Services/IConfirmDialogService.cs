using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;

namespace Zensavex.App.Services;

/// <summary>
/// Presents app-native confirmation dialogs and returns the user's choice.
/// The implementation is responsible for marshaling onto the UI thread.
///
/// Copy stays specific to the task. The task passes its plain-language title
/// and body so the service owns no wording of its own.
/// </summary>
public interface IConfirmDialogService
{
    /// <summary>
    /// Returns true only when the user confirms the discard. The dialog can warn separately when
    /// untracked files are among the paths, since those have no committed copy to fall back on.
    /// </summary>
    Task<bool> ConfirmDiscardAsync(
        string title, IReadOnlyList<string> paths, bool hasUntracked);

    /// <summary>
    /// Asks whether to commit all pending changes before creating a pull request.
    /// Pass <c>0</c> when the snapshot has no untracked files.
    /// </summary>
    Task<bool> ConfirmCommitAllBeforePrAsync(
        IReadOnlyList<string> paths, int untrackedCount);

    /// <summary>
    /// Both flags only change the warning shown. Passing true for isUnmerged or
    /// hasUncommittedChanges tells the person that work may be lost with the branch.
    /// </summary>
    Task<bool> ConfirmDeleteBranchAsync(
        string branchName, bool isUnmerged, bool hasUncommittedChanges = false);

    /// <summary>
    /// Named prompt for workspace removal, with a live impact summary loaded on a
    /// background thread while the dialog shows a loading state. Returns true only
    /// when the user chooses the destructive remove action.
    /// </summary>
    Task<bool> ConfirmDeleteWorkspaceAsync(
        WorkspaceDeletePrompt prompt,
        Func<CancellationToken, Task<WorkspaceDeleteImpact>> loadImpact);

    /// <summary>
    /// Prompt for repository removal, naming the repository, its workspaces and its
    /// running agents. Returns the chosen action.
    /// </summary>
    Task<RepositoryRemoveChoice> ConfirmDeleteRepositoryAsync(
        string displayName, string canonicalPath, int workspaceCount, int runningAgents);

    /// <summary>
    /// Confirms taking back the last commit. The dialog names the commit and says
    /// whether it has already been pushed. Returns true only when the user chooses
    /// the destructive action.
    /// </summary>
    Task<bool> ConfirmUndoLastCommitAsync(
        string commitSubject, string shortSha, bool isPushed);
    /// <summary>
    /// Confirms dropping a stash entry. Returns true only when the user chooses to drop it.
    /// </summary>
    Task<bool> ConfirmDropStashAsync(
        string stashRef, string stashMessage);

    /// <summary>
    /// Confirms irreversible deletion of a local tag. <paramref name="tagName"/> is
    /// plain text and is bound into the message — never interpolated into XAML.
    /// </summary>
    Task<bool> ConfirmDeleteTagAsync(string tagName);

    /// <summary>Confirms abort of an in-progress merge, cherry-pick, rebase, or revert.</summary>
    Task<bool> ConfirmAbortOperationAsync(InProgressOperation operation);

    /// <summary>
    /// Confirms force-pushing the workspace branch over a branch that has moved. The
    /// remote-tracking counts come from the last fetch, so the dialog says they may be
    /// stale. Returning true only ever runs the force-with-lease path — never plain force.
    /// </summary>
    Task<bool> ConfirmForcePushWithLeaseAsync(string branchName, int ahead, int behind);

    /// <summary>
    /// Confirms stashing local edits that are in the way of switching to
    /// <paramref name="targetBranch"/>, switching, then restoring them. Returns true only
    /// when the user chooses that action — never discards. <paramref name="paths"/> are the
    /// affected files. The paths and branch name are bound as plain text, never
    /// interpolated into XAML.
    /// </summary>
    Task<bool> ConfirmStashAndSwitchAsync(
        string targetBranch, IReadOnlyList<string> paths);

    /// <summary>
    /// Warns before quitting while coding agents are still running. Keeping the app open
    /// stops the quit; force-quit returns true so the caller ends the agents and exits.
    /// Counts are bound as plain text.
    /// </summary>
    Task<bool> ConfirmCloseWithActiveAgentsAsync(int working, int waiting);

    /// <summary>
    /// Confirms merging a pull request on the provider. Names the PR (e.g. "#12"),
    /// the chosen merge method, and whether the source branch is deleted afterward.
    /// </summary>
    Task<bool> ConfirmMergePrAsync(
        string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch);

    /// <summary>
    /// Confirms closing an open pull request without merging it. Names the PR only.
    /// </summary>
    Task<bool> ConfirmClosePrAsync(string prExternalId);

    /// <summary>
    /// Asks whether to generate the task title with the named agent.
    /// <paramref name="agentName"/> is the agent's display name, resolved by the caller.
    /// </summary>
    Task<GenerateTitleChoice> ConfirmGenerateTitleWithAgentAsync(string agentName);

    /// <summary>
    /// Archiving a task that has further unarchived subtasks beneath it; asks whether
    /// the subtasks are archived too.
    /// </summary>
    Task<ArchiveTreeChoice> ConfirmArchiveTaskTreeAsync(
        string taskTitle, int subtaskCount);

    /// <summary>
    /// Asks whether the person wants to review the crash report that describes an
    /// unexpected end of agent sessions. A cancelled dialog is reported as false and
    /// changes nothing. The text is bound as plain data — never interpolated into XAML.
    /// </summary>
    Task<bool> ConfirmReviewCrashReportAsync(AbandonedSessionSummary summary);

    /// <summary>
    /// Confirms deleting a skill, carrying its per-tool removal impact. Returns true only
    /// when the user chooses Delete.
    /// </summary>
    Task<bool> ConfirmDeleteSkillAsync(
        SkillDeletePrompt prompt, Func<CancellationToken, Task<SkillDeleteImpact>> loadImpact);

    /// <summary>
    /// The catalog counterpart to <see cref="ConfirmDeleteSkillAsync"/>: confirms an
    /// install or remove of a catalog item and returns the chosen action.
    /// </summary>
    Task<CatalogConfirmChoice> ConfirmCatalogActionAsync(CatalogConfirmPrompt prompt);

    /// <summary>
    /// Asks what to do about a folder that lies inside a repository. Cancelling adds
    /// nothing.
    /// </summary>
    Task<InsideRepositoryChoice> ConfirmAddInsideRepositoryAsync(
        string folderPath, string repositoryPath);

    /// <summary>
    /// Confirms removing a folder from Zensavex's library. Removal leaves the files in
    /// place, so the person cannot confuse removal with deletion.
    /// Both values arrive as ordinary text to bind, never markup to interpolate.
    /// </summary>
    Task<bool> ConfirmRemoveFolderAsync(string displayName, string canonicalPath);
    /// <summary>
    /// Asks how to discard a folder session, with a live impact summary.
    /// Every dismissal cancels.
    /// </summary>
    Task<FolderSessionDiscardChoice> ConfirmDiscardFolderSessionAsync(
        FolderSessionDiscardPrompt prompt,
        Func<CancellationToken, Task<FolderSessionDiscardImpact>> loadImpact);

    /// <summary>Deletes a standalone session: its own folder with what it holds, or a folder's session's link.</summary>
    Task<bool> ConfirmDeleteStandaloneSessionAsync(
        StandaloneSessionDeletePrompt prompt,
        Func<CancellationToken, Task<Zensavex.Application.Dto.StandaloneSessions.StandaloneSessionContents>> loadContents);

    /// <summary>
    /// Each of these folder and workflow prompts returns true only for the confirming action. Any
    /// other dismissal reports false, and the caller does nothing.
    /// </summary>
    Task<bool> ConfirmMergeFolderRepositoryAsync(FolderRepositoryMergePrompt prompt);
    Task<bool> ConfirmApplyLooseFilesAsync(LooseFilesApplyPrompt prompt);
    Task<bool> ConfirmForceOverwriteGroupAsync(string folderName, IReadOnlyList<string> paths);
    Task<bool> ConfirmFolderRecoveryActionAsync(FolderRecoveryActionPrompt prompt);
    Task<bool> ConfirmOpenFolderRecoveryAsync(FolderRecoveryOffer offer);
    Task<bool> ConfirmDeleteWorkflowAsync(string name, string id, bool hasUnsavedChanges);
    /// <summary>
    /// The agent counts and the automationHidden flag let the dialog describe everything that
    /// closing would end, alongside the unsaved workflow names.
    /// </summary>
    Task<bool> ConfirmCloseWithUnsavedWorkflowsAsync(IReadOnlyList<string> workflowNames,
        int working, int waiting, bool automationHidden);
    /// <summary>
    /// Asked when the first session's check failed: null for Close, else try again, start over or
    /// open the project.
    /// </summary>
    Task<FirstLaunchCheckChoice?> ConfirmFirstLaunchCheckFailedAsync(FirstLaunchCheckPrompt prompt);
    /// <summary>
    /// Confirms closing a workflow whose file is gone from disk.
    /// </summary>
    /// <param name="id">The stable workflow id, presented with the name.</param>
    Task<bool> ConfirmCloseMissingWorkflowAsync(string name, string id);
    /// <summary>The first agent's launch failed: true to start it again.</summary>
    Task<bool> ConfirmRestartFirstAgentAsync(FirstLaunchFailurePrompt prompt);
    /// <summary>
    /// Confirms converting a switch node to a condition, which removes
    /// <paramref name="removedBranches"/> of its branches.
    /// </summary>
    Task<bool> ConfirmConvertSwitchToConditionAsync(
        string nodeName, string nodeId, int removedBranches);
    /// <summary>
    /// Asks before forgetting the Zensavex sign-in on this computer, naming the server and what stops working.
    /// </summary>
    Task<bool> ConfirmZensavexSignOutAsync(ZensavexSignOutPrompt prompt);
    /// <summary>Asks before a new setup replaces the draft in progress (what it loses, and what starts).</summary>
    Task<bool> ConfirmReplaceSetupAsync(SetupReplacement starting, SetupDraftLoss draft);
    /// <summary>Asks before Start over drops the setup draft in progress.</summary>
    Task<bool> ConfirmStartOverSetupAsync(SetupDraftLoss draft);
    /// <summary>Asks before the Telegram bot (and its group, when one is chosen) is disconnected.</summary>
    Task<bool> ConfirmDisconnectTelegramAsync(string botUsername, string? groupTitle);
}
