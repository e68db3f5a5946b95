/*
 * Builds and shows the app's confirmation dialogs. Each public Confirm…Async method calls an
 * internal static Build… method, which fills a ConfirmDialogViewModel with a title, heading,
 * message, optional items, identity row, checkbox, extra choices and coloured facts, and then
 * hands it to ShowAsync. ShowAsync passes the view model to the injected dialog service and
 * returns its bool. Where a dialog has a checkbox or extra buttons, the wrapper keeps the view
 * model and reads IsChecked or ChosenId after the await, wrapping the answer in a choice record or
 * returning null on cancel. Dialogs that need a slow check get a Loader delegate that replaces the
 * facts when the load ends, fails or is cancelled. The Build methods take the platform and time
 * zone as parameters, so only the public wrappers read OperatingSystem.IsWindows() and
 * TimeZoneInfo.Local.
 */
using System.Globalization;
using System.Threading;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.Domain.Enums;
using Lucide.Avalonia;
namespace Zensavex.App.Services;

/// <summary>
/// The injected dialog service is the only instance state. The Build methods are internal and
/// static, so a view model can be built and inspected without an instance or a window.
/// </summary>
public sealed class ConfirmDialogService(IDialogService dialogs) : IConfirmDialogService
{
    /// <summary>
    /// Only ShowAsync uses this, and every public method reaches the dialog service through
    /// ShowAsync.
    /// </summary>
    private readonly IDialogService _dialogs = dialogs;

    /// <summary>
    /// The fact shown wherever confirming throws away workflow edits that have not been saved.
    /// </summary>
    internal const string UnsavedWorkflowEditsLostText = "Unsaved edits will be lost";
    /// <summary>
    /// This is added as a blue fact by BuildQuitWithUnsavedWorkflows, and only when its
    /// automationHidden argument is true.
    /// </summary>
    internal const string AutomationHiddenText = "Automation is hidden — turn it on in Settings to keep editing";

    /// <summary>
    /// The fact both setup dialogs show about saved workflows. Replacing a setup adds
    /// <see cref="BlankAndImportKeepDraftText"/> to it.
    /// </summary>
    internal const string SavedWorkflowsStayText = "Saved workflows stay as they are.";

    /// <summary>
    /// Only BuildReplaceSetup passes this to SetupDropFacts, which appends it after
    /// SavedWorkflowsStayText with a space between them. Start over shows the saved-workflows
    /// sentence alone.
    /// </summary>
    internal const string BlankAndImportKeepDraftText = "Blank workflow and Import never replace a draft.";

    /// <summary>
    /// Ids of the extra choices in the first-launch failure dialog. The id is never shown: the dialog's
    /// <c>ChosenId</c> says which button was picked.
    /// </summary>
    internal const string FirstLaunchStartOverChoice = "start-over";

    /// <summary>
    /// ConfirmFirstLaunchCheckFailedAsync compares this with ChosenId. The no-project variant of
    /// the dialog never offers it, so in that variant it can't come back.
    /// </summary>
    internal const string FirstLaunchOpenProjectChoice = "open-project";

    /// <summary>
    /// Every dialog goes through here. The public wrappers read true as confirmed and anything else
    /// as cancelled. Wrappers that need the checkbox or a chosen button keep their own reference to
    /// the view model and read it after this await returns.
    /// </summary>
    private async Task<bool> ShowAsync(ConfirmDialogViewModel viewModel) =>
        await _dialogs.ShowDialogAsync<bool>(viewModel);

    /// <summary>
    /// A destructive (red) dialog before the listed files' changes are discarded.
    /// </summary>
    public Task<bool> ConfirmDiscardAsync(string title, IReadOnlyList<string> paths, bool hasUntracked) =>
        ShowAsync(BuildDiscard(title, paths, hasUntracked));

    /// <summary>
    /// The heading counts the paths through Count: one path reads 'Discard changes to 1 file?' and
    /// three read '… to 3 files?'. The same list becomes the item rows, so the count and the rows
    /// always agree.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDiscard(string title, IReadOnlyList<string> paths, bool hasUntracked)
    {
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = title,
            Heading = "Discard changes to " + Count(paths.Count, "file") + "?",
            Message = "Your edits to these files will be lost. This can't be undone.",
            Items = paths,
            ConfirmLabel = "Discard",
            IsDestructive = true,
        };
        // Untracked files are deleted from disk rather than reverted, so they get an extra red
        // fact. Without them the dialog shows no facts at all.
        if (hasUntracked)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.FileExclamationPoint, "New files in this list will be deleted from disk."));
        }

        return vm;
    }

    /// <summary>
    /// A dialog listing the files to commit; OK commits, pushes and then creates the pull request, cancel backs out.
    /// </summary>
    public Task<bool> ConfirmCommitAllBeforePrAsync(IReadOnlyList<string> paths, int untrackedCount) =>
        ShowAsync(BuildCommitAll(paths, untrackedCount));

    /// <summary>
    /// IsDestructive is not set here, unlike the discard dialog. The message counts the paths, so 4
    /// paths read 'commits 4 files, pushes the branch and creates the pull request'.
    /// </summary>
    internal static ConfirmDialogViewModel BuildCommitAll(IReadOnlyList<string> paths, int untrackedCount)
    {
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Create pull request",
            Heading = "Commit all changes first?",
            Message = "Zensavex commits " + Count(paths.Count, "file") + ", pushes the branch and creates the pull request.",
            Items = paths,
            ConfirmLabel = "Commit and create",
        };
        // Any untracked count above zero adds the amber warning. 1 reads '1 new file will be
        // committed for the first time', and 2 read '2 new files will be committed…'. A count of
        // zero or less adds nothing.
        if (untrackedCount > 0)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.FileExclamationPoint, Count(untrackedCount, "new file") + " will be committed for the first time. Check that none should stay out of git (for example .env)."));
        }

        return vm;
    }

    /// <summary>
    /// A destructive (red) dialog before Zensavex deletes a workspace branch and its folder: the local branch goes,
    /// the remote branch is left alone.
    /// </summary>
    public Task<bool> ConfirmDeleteBranchAsync(string branchName, bool isUnmerged, bool hasUncommittedChanges = false) =>
        ShowAsync(BuildDeleteBranch(branchName, isUnmerged, hasUncommittedChanges));

    /// <summary>
    /// This starts with no facts. Each flag adds its own red fact, so a branch that is both
    /// unmerged and dirty shows two: the lost-commits fact first, then the uncommitted-changes
    /// fact. The branch name goes into the heading exactly as given.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteBranch(string branchName, bool isUnmerged, bool hasUncommittedChanges)
    {
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Delete branch",
            Heading = "Delete branch " + branchName + "?",
            Message = "Zensavex deletes the local branch and the workspace folder that has it checked out. The remote branch stays.",
            FooterNote = "This can't be undone.",
            ConfirmLabel = "Delete branch",
            IsDestructive = true,
        };
        if (isUnmerged)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.GitCommitHorizontal, "Its commits aren't in the default branch and will be lost."));
        }

        // This is checked independently of isUnmerged, so both red facts can appear together.
        if (hasUncommittedChanges)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.FileDiff, "Its workspace has uncommitted changes. They will be lost."));
        }

        return vm;
    }

    /// <summary>
    /// The warning before a workspace folder and its local branch are removed. What would be lost is loaded
    /// while the dialog is open and shown as facts.
    /// </summary>
    public Task<bool> ConfirmDeleteWorkspaceAsync(WorkspaceDeletePrompt prompt, Func<CancellationToken, Task<WorkspaceDeleteImpact>> loadImpact) =>
        ShowAsync(BuildDeleteWorkspace(prompt, loadImpact));

    /// <summary>
    /// No facts exist at build time. The identity row comes straight from the prompt, LoadingText
    /// shows until the loader finishes, and then the facts come from WorkspaceDeleteFacts.Compose.
    /// The closure captures loadImpact, and it is only called when the dialog runs Loader with its
    /// cancellation token.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteWorkspace(WorkspaceDeletePrompt prompt, Func<CancellationToken, Task<WorkspaceDeleteImpact>> loadImpact)
    {
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Delete workspace",
            Heading = "Delete this workspace?",
            IdentityText = prompt.DisplayName,
            IdentityMono = prompt.BranchName,
            IdentityIcon = prompt.HarnessIcon,
            IdentityGlyph = prompt.HarnessGlyph,
            IdentityIsCloud = prompt.IsCloud,
            Message = "Zensavex deletes the workspace folder and its local branch. The remote branch and any pull request stay as they are.",
            LoadingText = "Checking for unsaved work…",
            FooterNote = "This can't be undone.",
            ConfirmLabel = "Delete workspace",
            IsDestructive = true,
            Loader = async (dialog, cancellationToken) =>
            {
                // This starts as Failed, so a load that throws still gives Compose an impact to
                // describe instead of leaving the dialog with no facts.
                var impact = WorkspaceDeleteImpact.Failed;
                // Exceptions are swallowed only while the token is not cancelled. An exception
                // thrown after cancellation fails the filter and propagates out of the loader.
                try
                {
                    impact = await loadImpact(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }

                // A load that returned normally after cancellation is dropped here too: the loader
                // ends with OperationCanceledException and never reaches ReplaceFacts.
                cancellationToken.ThrowIfCancellationRequested();
                // Compose receives the same prompt that built the identity row, plus either the
                // loaded impact or the Failed fallback.
                dialog.ReplaceFacts(WorkspaceDeleteFacts.Compose(prompt, impact));
            },
        };
    }

    /// <summary>
    /// Sidebar "Remove from Zensavex…". The answer carries the remove-or-delete choice; <c>null</c> when cancelled.
    /// </summary>
    public async Task<RepositoryRemoveChoice?> ConfirmDeleteRepositoryAsync(string displayName, string canonicalPath, int workspaceCount, int runningAgents)
    {
        // The view model is kept in a local so IsChecked can be read after the dialog closes. The
        // platform check happens here, so BuildRemoveRepository itself does not read the running
        // OS.
        var vm = BuildRemoveRepository(displayName, canonicalPath, workspaceCount, runningAgents, OperatingSystem.IsWindows());
        // On confirm, the checkbox state is wrapped as the remove-or-delete choice. Cancel gives
        // null, not a choice with an unticked box.
        return await ShowAsync(vm) ? new RepositoryRemoveChoice(vm.IsChecked) : null;
    }

    /// <summary>
    /// This is a two-mode dialog. Unticked, it removes the repository from the sidebar and is red
    /// only when agents are running. The Checked… properties carry the 'Delete from disk' label and
    /// red tone for the ticked state. The canonical path is shown as the detail line.
    /// </summary>
    internal static ConfirmDialogViewModel BuildRemoveRepository(string displayName, string canonicalPath, int workspaceCount, int runningAgents, bool isWindows)
    {
        // The checkbox help describes the disk effect. With 2 workspaces it reads 'Permanently
        // deletes this folder and its 2 workspace folders.', and with 0 it is just 'Permanently
        // deletes this folder.'.
        var effect = workspaceCount > 0
            ? "Permanently deletes this folder and its " + Count(workspaceCount, "workspace folder") + "."
            : "Permanently deletes this folder.";

        // The open-files sentence is appended only when isWindows is true, after either form of
        // the effect text.
        if (isWindows)
        {
            effect += " Files open in other programs can block this.";
        }

        // The message joins a workspace clause with the fixed reassurance. For example, 3
        // workspaces give 'It leaves the sidebar together with its 3 workspaces. Nothing on disk
        // changes, and you can add it again anytime.'.
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Remove repository",
            Heading = "Remove " + displayName + " from Zensavex?",
            Message = (workspaceCount > 0
                    ? "It leaves the sidebar together with its " + Count(workspaceCount, "workspace") + "."
                    : "It leaves the sidebar.")
                + " Nothing on disk changes, and you can add it again anytime.",
            Detail = canonicalPath,
            CheckboxLabel = "Also delete from disk",
            CheckboxHelp = effect,
            ConfirmLabel = "Remove",
            CheckedConfirmLabel = "Delete from disk",
            IsDestructive = runningAgents > 0,
            CheckedIsDestructive = true,
        };
        // This uses the same condition as IsDestructive above, so the amber stop-agents fact and
        // the red unticked style always appear together.
        if (runningAgents > 0)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Bot, Count(runningAgents, "running agent") + " in its workspaces will be stopped."));
        }

        return vm;
    }

    /// <summary>
    /// Changes-tab "Undo last commit…": the commit is removed and its changes stay staged. A pushed commit adds
    /// an amber fact about the force push that follows.
    /// </summary>
    public Task<bool> ConfirmUndoLastCommitAsync(string commitSubject, string shortSha, bool isPushed) =>
        ShowAsync(BuildUndoCommit(commitSubject, shortSha, isPushed));

    /// <summary>
    /// A null, empty or whitespace subject shows '(no message)' instead of a blank identity line.
    /// The short SHA fills the mono slot unchanged. IsDestructive is not set.
    /// </summary>
    internal static ConfirmDialogViewModel BuildUndoCommit(string commitSubject, string shortSha, bool isPushed)
    {
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Undo commit",
            Heading = "Undo the last commit?",
            IdentityText = string.IsNullOrWhiteSpace(commitSubject) ? "(no message)" : commitSubject,
            IdentityMono = shortSha,
            IdentityGlyph = LucideIconKind.GitCommitVertical,
            Message = "The commit is removed and its changes stay staged, so you can edit them and commit again.",
            ConfirmLabel = "Undo commit",
        };
        // Only a pushed commit gets the amber force-push warning. An unpushed one shows no facts.
        if (isPushed)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.CloudUpload, "This commit is already pushed. After undoing it, your next push has to be a force push."));
        }

        return vm;
    }

    /// <summary>
    /// Branch box stashed-tab ⋯ → Drop stash. Destructive (red) type: the stash's saved changes are deleted
    /// permanently, which is irreversible once `stash drop` runs.
    /// </summary>
    public Task<bool> ConfirmDropStashAsync(string stashRef, string stashMessage) =>
        ShowAsync(BuildDropStash(stashRef, stashMessage));

    /// <summary>
    /// The stash reference always fills the mono slot. Unlike BuildUndoCommit, a blank message is
    /// not replaced by a placeholder.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDropStash(string stashRef, string stashMessage) =>
        new()
        {
            WindowTitle = "Drop stash",
            Heading = "Drop this stash?",
            // A blank message leaves only the reference as the identity.
            IdentityText = string.IsNullOrWhiteSpace(stashMessage) ? null : stashMessage,
            IdentityMono = stashRef,
            IdentityGlyph = LucideIconKind.Archive,
            Message = "Its saved changes will be permanently deleted.",
            ConfirmLabel = "Drop stash",
            IsDestructive = true,
        };

    /// <summary>
    /// Branch box tags-tab hover "Delete tag". Destructive (red) type: removes a local tag. Pushed tags remain
    /// on the remote.
    /// </summary>
    public Task<bool> ConfirmDeleteTagAsync(string tagName) =>
        ShowAsync(BuildDeleteTag(tagName));

    /// <summary>
    /// The tag name goes into the heading as given. There are no facts, only the message that
    /// pushed tags stay on the remote.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteTag(string tagName) =>
        new()
        {
            WindowTitle = "Delete tag",
            Heading = "Delete tag " + tagName + "?",
            Message = "The tag is removed from this repository. Tags already pushed stay on the remote.",
            ConfirmLabel = "Delete tag",
            IsDestructive = true,
        };

    /// <summary>
    /// Changes-tab "Abort" on the in-progress banner. Destructive (red) type: every conflict resolution so far
    /// is discarded and the branch goes back to how it was before.
    /// </summary>
    public Task<bool> ConfirmAbortOperationAsync(Zensavex.Domain.Enums.InProgressOperation operation) =>
        ShowAsync(BuildAbortOperation(operation));

    /// <summary>
    /// The label is reused in the window title, heading and button, so Merge gives 'Abort merge',
    /// 'Abort the merge?' and 'Abort merge'.
    /// </summary>
    internal static ConfirmDialogViewModel BuildAbortOperation(Zensavex.Domain.Enums.InProgressOperation operation)
    {
        // Rebase and interactive rebase share 'rebase'. Any other enum value falls back to the
        // generic 'operation' rather than throwing.
        var operationLabel = operation switch
        {
            Zensavex.Domain.Enums.InProgressOperation.Merge => "merge",
            Zensavex.Domain.Enums.InProgressOperation.Rebase or Zensavex.Domain.Enums.InProgressOperation.InteractiveRebase => "rebase",
            Zensavex.Domain.Enums.InProgressOperation.CherryPick => "cherry-pick",
            Zensavex.Domain.Enums.InProgressOperation.Revert => "revert",
            _ => "operation",
        };
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Abort " + operationLabel,
            Heading = "Abort the " + operationLabel + "?",
            Message = "Your conflict resolutions so far are discarded and the branch goes back to how it was before.",
            ConfirmLabel = "Abort " + operationLabel,
            IsDestructive = true,
        };
    }

    /// <summary>
    /// Changes-tab chevron menu "Force push (with lease)…". The dialog identifies the two histories whose
    /// ahead/behind counts drove the confirmation.
    /// </summary>
    public Task<bool> ConfirmForcePushWithLeaseAsync(string branchName, int ahead, int behind) =>
        ShowAsync(BuildForcePush(branchName, ahead, behind));

    /// <summary>
    /// For behind 0 (or negative), only the replacement is stated. With ahead 3 and behind 1, the
    /// message reads 'The remote branch has 1 commit that yours doesn't. Force-pushing replaces it
    /// with your branch (3 commits), and that remote commit is removed from it.'. With behind 2 the
    /// end reads 'those remote commits are removed from it'.
    /// </summary>
    internal static ConfirmDialogViewModel BuildForcePush(string branchName, int ahead, int behind)
    {
        // Ahead goes through Count even when it is 0, which gives 'your branch (0 commits)'.
        var yours = "your branch (" + Count(ahead, "commit") + ")";
        var message = behind <= 0
            ? "Force-pushing replaces the remote branch with " + yours + "."
            : "The remote branch has " + Count(behind, "commit") + " that yours doesn't. "
                + "Force-pushing replaces it with " + yours + ", and "
                + (behind == 1 ? "that remote commit is" : "those remote commits are")
                + " removed from it.";

        // The blue lease fact is added in the initializer, so every force-push dialog shows it,
        // whatever the counts.
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Force push",
            Heading = "Force-push " + branchName + "?",
            Message = message,
            ConfirmLabel = "Force push",
            IsDestructive = true,
            Facts =
            {
                new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "Safe mode: the push is refused if the remote changed since your last fetch."),
            },
        };
    }

    /// <summary>
    /// Switching branch with uncommitted changes: switching would overwrite the listed changes, so Zensavex
    /// stashes them first.
    /// </summary>
    public Task<bool> ConfirmStashAndSwitchAsync(string targetBranch, IReadOnlyList<string> paths) =>
        ShowAsync(BuildStashAndSwitch(targetBranch, paths));

    /// <summary>
    /// This is not destructive. The same paths list feeds the file count in the message and becomes
    /// the item rows.
    /// </summary>
    internal static ConfirmDialogViewModel BuildStashAndSwitch(string targetBranch, IReadOnlyList<string> paths) =>
        new()
        {
            WindowTitle = "Switch branch",
            Heading = "Stash your changes and switch to " + targetBranch + "?",
            Message = "Switching would overwrite your uncommitted changes to " + Count(paths.Count, "file") + ". Zensavex puts them in a stash first; bring them back from the Stash tab.",
            Items = paths,
            ConfirmLabel = "Stash and switch",
        };

    /// <summary>
    /// Asked before quitting while agents are working or waiting for input: quitting stops them mid-task.
    /// Red, because confirming does not undo itself.
    /// </summary>
    public Task<bool> ConfirmCloseWithActiveAgentsAsync(int working, int waiting) =>
        ShowAsync(BuildQuit(working, waiting));

    /// <summary>
    /// The quit verbs come from AppLabels rather than fixed text, so the title, message and button
    /// all follow whatever verb that class supplies.
    /// </summary>
    internal static ConfirmDialogViewModel BuildQuit(int working, int waiting) =>
        new()
        {
            WindowTitle = AppLabels.QuitVerb + " Zensavex",
            Heading = "Agents are still running",
            Message = RunningBreakdown(working, waiting) + ". "
                + AppLabels.QuittingVerb + " stops them mid-task, so their current turn may be lost. Workspaces and files are kept.",
            ConfirmLabel = AppLabels.QuitVerb + " anyway",
            IsDestructive = true,
        };

    /// <summary>"2 agents are working and 1 is waiting for your input"; a bucket that is zero is left out.</summary>
    internal static string RunningBreakdown(int working, int waiting)
    {
        // 1 takes 'is'. Every other count, including 0, takes 'are'.
        static string Verb(int n) => n == 1 ? "is" : "are";

        // When both counts are positive, only the working number goes through Count and the
        // waiting number is written bare. So 2 working and 1 waiting give '2 agents are working
        // and 1 is waiting for your input'.
        if (working > 0 && waiting > 0)
        {
            return Count(working, "agent") + " " + Verb(working) + " working and " + waiting + " " + Verb(waiting) + " waiting for your input";
        }

        // Working is zero or less here, so only waiting is described: 1 gives '1 agent is waiting
        // for your input'.
        if (waiting > 0)
        {
            return Count(waiting, "agent") + " " + Verb(waiting) + " waiting for your input";
        }

        // This is reached whenever waiting is zero or less. With both counts at zero it still
        // returns '0 agents are working'.
        return Count(working, "agent") + " " + Verb(working) + " working";
    }

    /// <summary>
    /// Asked when a quit would discard unsaved workflow edits, together with any running agents, in one dialog.
    /// </summary>
    public Task<bool> ConfirmCloseWithUnsavedWorkflowsAsync(IReadOnlyList<string> workflowNames, int working, int waiting, bool automationHidden) =>
        ShowAsync(BuildQuitWithUnsavedWorkflows(workflowNames, working, waiting, automationHidden));

    /// <summary>
    /// This combines the running-agents and unsaved-workflow warnings in one red dialog. The
    /// workflow names become the item rows, and the red unsaved-edits fact is always present.
    /// </summary>
    internal static ConfirmDialogViewModel BuildQuitWithUnsavedWorkflows(IReadOnlyList<string> workflowNames, int working, int waiting, bool automationHidden = false)
    {
        // This count drives only the headings. The items show every name whatever the count.
        var count = workflowNames.Count;
        // Any running or waiting agent switches both the heading and the message to the combined
        // wording. A sum of zero uses the workflow-only wording.
        var agents = working + waiting > 0;
        // This is used only in the combined heading: 1 name gives '…still running and a workflow
        // has unsaved changes', and any other count gives '…and workflows have unsaved changes'.
        var were = count == 1 ? "a workflow has" : "workflows have";
        var message = agents
            ? RunningBreakdown(working, waiting) + ". " + AppLabels.QuittingVerb + " stops them mid-task, so their current "
                + "turn may be lost, and loses the workflow edits you have not saved."
            : AppLabels.QuittingVerb + " now loses the edits you have not saved. Workflow files on disk are kept as they are.";
        // Without agents, the heading picks between 'A workflow has unsaved changes' and, for
        // example, '3 workflows have unsaved changes'. A count of 0 also takes the numbered form.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = AppLabels.QuitVerb + " Zensavex",
            Heading = agents ? "Agents are still running and " + were + " unsaved changes"
                : count == 1 ? "A workflow has unsaved changes"
                : $"{count} workflows have unsaved changes",
            Message = message,
            Items = workflowNames,
            ConfirmLabel = AppLabels.QuitVerb + " anyway",
            IsDestructive = true,
            Facts =
            {
                new ConfirmFact(NavTone.Red, LucideIconKind.CircleAlert, UnsavedWorkflowEditsLostText),
            },
        };
        // Only said when closing really leaves automation hidden again.
        if (automationHidden)
        {
            viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Info, AutomationHiddenText));
        }
        return viewModel;
    }

    /// <summary>
    /// Pull-request merge confirmation. The strategy and whether the source branch is deleted come from the
    /// caller; the message names both.
    /// </summary>
    public Task<bool> ConfirmMergePrAsync(string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch) =>
        ShowAsync(BuildMergePr(prExternalId, strategy, deleteSourceBranch));

    /// <summary>
    /// The PR id is placed after '#' exactly as given. The source-branch sentence is appended only
    /// when deleteSourceBranch is true, so the message always opens with the strategy's effect.
    /// </summary>
    internal static ConfirmDialogViewModel BuildMergePr(string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch)
    {
        // Squash and Rebase have their own sentences. Every other strategy value, including a
        // merge commit, gets the merge-commit text.
        var effect = strategy switch
        {
            PrMergeStrategy.Squash => "Its commits are squashed into one commit on the target branch.",
            PrMergeStrategy.Rebase => "Its commits are rebased onto the target branch.",
            _ => "Its commits are added to the target branch with a merge commit.",
        };
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Merge pull request",
            Heading = "Merge pull request #" + prExternalId + "?",
            Message = deleteSourceBranch ? effect + " The source branch is then deleted." : effect,
            ConfirmLabel = "Merge",
            // Enter does not merge.
            ConfirmOnEnter = false,
        };
    }

    /// <summary>
    /// Changes-workspace pull-request row red close-button confirmation. Callers invoke Abandon directly
    /// on yes.
    /// </summary>
    public Task<bool> ConfirmClosePrAsync(string prExternalId) =>
        ShowAsync(BuildClosePr(prExternalId));

    /// <summary>
    /// This shows the PR id after '#' and has no facts. It is red even though the message says the
    /// pull request can be reopened.
    /// </summary>
    internal static ConfirmDialogViewModel BuildClosePr(string prExternalId) =>
        new()
        {
            WindowTitle = "Close pull request",
            Heading = "Close pull request #" + prExternalId + "?",
            Message = "It's closed without merging. You can reopen it later.",
            ConfirmLabel = "Close pull request",
            IsDestructive = true,
        };

    /// <summary>
    /// Changes-tab Commit ⋯ → Generate title. The heading names the agent that will run; the answer carries the
    /// "Don't ask again" checkbox, or is <c>null</c> when cancelled.
    /// </summary>
    public async Task<GenerateTitleChoice?> ConfirmGenerateTitleWithAgentAsync(string agentName)
    {
        // The view model is kept so the 'Don't ask again' checkbox can be read after the dialog
        // returns.
        var vm = BuildGenerateTitle(agentName);
        // Confirm wraps the checkbox state. Cancel returns null, and the checkbox is ignored in
        // that case.
        return await ShowAsync(vm) ? new GenerateTitleChoice(vm.IsChecked) : null;
    }

    /// <summary>
    /// The agent name appears in the heading, the message and the blue usage fact. IsChecked is not
    /// set here, so the checkbox starts at the view model's own initial value.
    /// </summary>
    internal static ConfirmDialogViewModel BuildGenerateTitle(string agentName) =>
        new()
        {
            WindowTitle = "Generate title",
            Heading = "Generate the title with " + agentName + "?",
            Message = "Zensavex runs " + agentName + " in the background on this workspace's changes and fills in the Title field.",
            CheckboxLabel = "Don't ask again",
            ConfirmLabel = "Generate",
            Facts =
            {
                new ConfirmFact(NavTone.Blue, LucideIconKind.Info, "This is a real " + agentName + " request: it counts against your plan's usage limits, or your API credits if the CLI signs in with a key."),
            },
        };

    /// <summary>
    /// Sidebar archive of a task that has subtasks: archive the task with its subtasks, or the task alone.
    /// The checkbox is read at confirm time, so it says which.
    /// </summary>
    public async Task<ArchiveTreeChoice> ConfirmArchiveTaskTreeAsync(string taskTitle, int subtaskCount)
    {
        // This is built first so IsChecked can be read afterwards. The builder ticks the box, so a
        // user who confirms without touching it archives the subtasks too.
        var vm = BuildArchiveTaskTree(taskTitle, subtaskCount);
        // Cancel and the close button are the same outcome: nothing is archived.
        return await ShowAsync(vm) ? new ArchiveTreeChoice(true, vm.IsChecked) : new ArchiveTreeChoice(false, false);
    }

    /// <summary>
    /// With 3 subtasks, the message reads 'It has 3 subtasks in your Inbox…', the checkbox reads
    /// 'Also archive 3 subtasks', and the ticked confirm label is 'Archive 4 tasks'. With 1 subtask
    /// the ticked label is 'Archive 2 tasks'.
    /// </summary>
    internal static ConfirmDialogViewModel BuildArchiveTaskTree(string taskTitle, int subtaskCount) =>
        new()
        {
            WindowTitle = "Archive task",
            Heading = "Archive “" + taskTitle + "”?",
            Message = "It has " + Count(subtaskCount, "subtask") + " in your Inbox. New activity in the tracker brings a task back on its own.",
            CheckboxLabel = "Also archive " + Count(subtaskCount, "subtask"),
            CheckboxHelp = "Restoring the task from the Archive brings them back with it.",
            ConfirmLabel = "Archive task",
            // The count includes the task itself.
            CheckedConfirmLabel = "Archive " + Count(subtaskCount + 1, "task"),
            // By default a task with subtasks is archived with them.
            IsChecked = true,
        };

    /// <summary>
    /// Offers a problem report after the last session ended abnormally. Confirming opens the report for review;
    /// nothing is sent from here.
    /// </summary>
    public Task<bool> ConfirmReviewCrashReportAsync(AbandonedSessionSummary summary) =>
        ShowAsync(BuildCrashOffer(summary, TimeZoneInfo.Local));

    /// <summary>
    /// The crash times arrive as offsets and are converted into the given zone only when formatted.
    /// The public wrapper passes TimeZoneInfo.Local. The heading and the repeat fact both follow
    /// ClosedUnexpectedly, which separates a crash from a run that simply did not end normally.
    /// </summary>
    internal static ConfirmDialogViewModel BuildCrashOffer(AbandonedSessionSummary summary, TimeZoneInfo zone)
    {
        // For a crash with a known LastCrashUtc, the message opens with 'It happened on <day
        // month> at <HH:mm>.' and then the review sentence. The inner expression only tests
        // whether a time exists: with no time it yields an empty string, whose trimmed length is
        // zero, so only the review sentence is used. When ClosedUnexpectedly is false, the message
        // lists other causes instead and the crash time is ignored.
        var context = summary.ClosedUnexpectedly
            ? (summary.LastCrashUtc is { } lastCrashUtc
                ? $"It happened on {Day(lastCrashUtc, zone)} at {Time(lastCrashUtc, zone)}. "
                : string.Empty).Trim().Length == 0
                    ? "You'll see everything the report contains before anything is sent."
                    : $"It happened on {Day(summary.LastCrashUtc!.Value, zone)} at {Time(summary.LastCrashUtc!.Value, zone)}. "
                        + "You'll see everything the report contains before anything is sent."
            : "This can also happen after a force quit, a restart or a power cut. "
                + "You'll see everything the report contains before anything is sent.";

        // 'Not now' replaces the default cancel text. The dialog offers review only, so the
        // confirm label ends in an ellipsis.
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Report a problem",
            Heading = summary.ClosedUnexpectedly
                ? "Zensavex closed unexpectedly — send a report?"
                : "Zensavex didn't quit normally last time — send a report?",
            Message = context,
            CancelLabel = "Not now",
            ConfirmLabel = "Review report…",
            // A stray Enter must not open the report.
            ConfirmOnEnter = false,
        };

        // Only when it has happened before.
        if (summary.Count > 1)
        {
            // With a count of 3 for a crash, this reads 'Closed unexpectedly 3 times since'
            // followed by the day of FirstUtc in the same zone.
            vm.Facts.Add(new ConfirmFact(
                NavTone.Amber,
                LucideIconKind.RotateCcw,
                $"{(summary.ClosedUnexpectedly ? "Closed unexpectedly" : "Didn't quit normally")} {summary.Count} times since {Day(summary.FirstUtc, zone)}"));
        }

        // This is added after the optional repeat fact, so it is always the last fact and is
        // present in every crash offer.
        vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "Nothing is sent unless you click Send report"));
        return vm;
    }

    /// <summary>
    /// Adding a folder that sits inside a Git repository: the checkbox says whether the folder is added as a
    /// plain folder instead of the repository. <c>null</c> when cancelled.
    /// </summary>
    public async Task<InsideRepositoryChoice?> ConfirmAddInsideRepositoryAsync(string folderPath, string repositoryPath)
    {
        // The view model is kept so the plain-folder checkbox can be read after the dialog.
        var vm = BuildAddInsideRepository(folderPath, repositoryPath);
        // Confirm wraps the checkbox: unticked means add the enclosing repository, and ticked
        // means add the chosen folder as a plain folder. Cancel returns null.
        return await ShowAsync(vm) ? new InsideRepositoryChoice(vm.IsChecked) : null;
    }

    /// <summary>
    /// The default is the repository: the unticked button is 'Add repository', and ticking the box
    /// swaps it to 'Add folder'. The heading and message use the last path segments, while the full
    /// repository path is the detail line.
    /// </summary>
    internal static ConfirmDialogViewModel BuildAddInsideRepository(string folderPath, string repositoryPath)
    {
        // For a path such as '/work/repo/app/', the trailing separator is trimmed first, so the
        // name is 'app' rather than an empty string.
        var folderName = LeafName(folderPath);
        var repositoryName = LeafName(repositoryPath);
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Add a folder or repository",
            Heading = "Add the enclosing repository " + repositoryName + "?",
            Message = folderName + " is inside the repository " + repositoryName + ". "
                + "Agents work on a repository in workspaces of their own, and their changes come back through git.",
            Detail = repositoryPath,
            CheckboxLabel = "Use " + folderName + " as a plain folder instead",
            CheckboxHelp = "Agents then work right in the folder, as they would in a terminal there, and nothing "
                + "comes back through Zensavex's git review.",
            ConfirmLabel = "Add repository",
            CheckedConfirmLabel = "Add folder",
        };
    }

    /// <summary>
    /// Deleting a workflow moves its file to the platform's trash.
    /// </summary>
    public Task<bool> ConfirmDeleteWorkflowAsync(string name, string id, bool hasUnsavedChanges) =>
        ShowAsync(BuildDeleteWorkflow(name, id, OperatingSystem.IsWindows(), hasUnsavedChanges));

    /// <summary>
    /// Closing a workflow whose file is gone from the library folder loses its unsaved edits.
    /// </summary>
    public Task<bool> ConfirmCloseMissingWorkflowAsync(string name, string id) =>
        ShowAsync(BuildCloseMissingWorkflow(name, id));

    /// <summary>
    /// The mono line is the id plus '.workflow.yaml', built from the id rather than read from disk.
    /// The red unsaved-edits fact is always present, followed by a blue note that saving again
    /// writes the file anew.
    /// </summary>
    internal static ConfirmDialogViewModel BuildCloseMissingWorkflow(string name, string id) =>
        new()
        {
            WindowTitle = "Close workflow",
            Heading = "Close " + name + " without saving?",
            IdentityText = name,
            IdentityMono = id + ".workflow.yaml",
            IdentityGlyph = LucideIconKind.Workflow,
            ConfirmLabel = "Close workflow",
            IsDestructive = true,
            Facts =
            {
                new ConfirmFact(NavTone.Red, LucideIconKind.CircleAlert, UnsavedWorkflowEditsLostText),
                new ConfirmFact(NavTone.Blue, LucideIconKind.Info, "Its file is no longer in the library folder. Save again writes it anew."),
            },
        };

    /// <summary>
    /// Turning a switch node into a condition removes every case beyond the first and the default.
    /// </summary>
    public Task<bool> ConfirmConvertSwitchToConditionAsync(string nodeName, string nodeId, int removedBranches) =>
        ShowAsync(BuildConvertSwitchToCondition(nodeName, nodeId, removedBranches));

    /// <summary>
    /// Deleting a webhook on the Zensavex server.
    /// </summary>
    public Task<bool> ConfirmWebhookDeletionAsync() =>
        ShowAsync(BuildWebhookDeletion());

    /// <summary>
    /// This takes no input: four fixed facts in a fixed order. Red marks what stops working, amber
    /// marks runs in progress, and blue marks what stays.
    /// </summary>
    internal static ConfirmDialogViewModel BuildWebhookDeletion() =>
        new()
        {
            WindowTitle = "Delete webhook",
            Heading = "Delete this webhook?",
            Message = "The Zensavex server deletes it. This cannot be undone.",
            ConfirmLabel = "Delete webhook",
            IsDestructive = true,
            Facts =
            {
                new ConfirmFact(NavTone.Red, LucideIconKind.Link2Off, "Its URL stops working: a sender's requests are refused."),
                new ConfirmFact(NavTone.Red, LucideIconKind.Key, "Its signing secret and callback secret can't be used again."),
                new ConfirmFact(NavTone.Amber, LucideIconKind.CircleStop, "A run it started stops at its next check with the server."),
                new ConfirmFact(NavTone.Blue, LucideIconKind.Workflow, "The workflow stays; its trigger can get a new webhook."),
            },
        };

    /// <summary>
    /// The removed-branch count is written without Count, so 1 reads '1 branch will be removed' and
    /// 3 reads '3 branches will be removed'. The blue fact says undo restores them.
    /// </summary>
    internal static ConfirmDialogViewModel BuildConvertSwitchToCondition(string nodeName, string nodeId, int removedBranches) =>
        new()
        {
            WindowTitle = "Convert to condition",
            Heading = "Make " + nodeName + " a condition?",
            Message = "A condition has two exits: the first case becomes Then, and the default becomes Else.",
            IdentityText = nodeName,
            IdentityMono = nodeId,
            IdentityGlyph = LucideIconKind.Diamond,
            ConfirmLabel = "Convert to condition",
            IsDestructive = true,
            Facts =
            {
                new ConfirmFact(NavTone.Red, LucideIconKind.GitCommitHorizontal, removedBranches == 1 ? "1 branch will be removed" : $"{removedBranches} branches will be removed"),
                new ConfirmFact(NavTone.Blue, LucideIconKind.Undo2, "Undo brings them back with their transitions."),
            },
        };

    /// <summary>
    /// The trash name comes from FileManagerLabels for the given platform flag, which the public
    /// wrapper takes from OperatingSystem.IsWindows. The same name is used in the blue trash fact.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteWorkflow(string name, string id, bool isWindows, bool hasUnsavedChanges = false)
    {
        var trashName = FileManagerLabels.TrashNameFor(isWindows);
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Delete workflow",
            Heading = "Delete " + name + "?",
            IdentityText = name,
            IdentityMono = id + ".workflow.yaml",
            IdentityGlyph = LucideIconKind.Workflow,
            ConfirmLabel = "Delete workflow",
            IsDestructive = true,
        };
        // Facts are added in a fixed order: the optional red unsaved-edits warning first, then the
        // blue trash note, then the amber note that the start policy and Background return to
        // their defaults.
        if (hasUnsavedChanges)
        {
            vm.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.CircleAlert, UnsavedWorkflowEditsLostText));
        }

        vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Trash2, "The file moves to the " + trashName + ". You can put it back from there."));
        vm.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.RotateCcw, "Its start policy and Background setting go back to the defaults."));
        return vm;
    }

    /// <summary>
    /// Removing a plain folder from the sidebar; nothing on disk changes.
    /// </summary>
    public Task<bool> ConfirmRemoveFolderAsync(string displayName, string canonicalPath) =>
        ShowAsync(BuildRemoveFolder(displayName, canonicalPath));

    /// <summary>
    /// This is not destructive and has no facts. The canonical path is shown as the detail so the
    /// user can tell apart folders with the same display name.
    /// </summary>
    internal static ConfirmDialogViewModel BuildRemoveFolder(string displayName, string canonicalPath) =>
        new()
        {
            WindowTitle = "Remove folder",
            Heading = "Remove " + displayName + " from Zensavex?",
            Message = "It leaves the sidebar. Nothing on disk changes, repositories found in it stay in Zensavex, and you can add it again anytime.",
            Detail = canonicalPath,
            ConfirmLabel = "Remove",
        };

    /// <summary>
    /// Discarding a folder session. The answer carries whether branches with unmerged commits are kept;
    /// <c>null</c> when cancelled.
    /// </summary>
    public async Task<FolderSessionDiscardChoice?> ConfirmDiscardFolderSessionAsync(
        FolderSessionDiscardPrompt prompt, Func<CancellationToken, Task<FolderSessionDiscardImpact>> loadImpact)
    {
        // The view model is kept so the keep-branches checkbox can be read once the dialog closes.
        var vm = BuildDiscardFolderSession(prompt, loadImpact);
        // Confirm wraps IsChecked as whether branches with unmerged commits are kept. Cancel
        // yields null.
        return await ShowAsync(vm) ? new FolderSessionDiscardChoice(vm.IsChecked) : null;
    }

    /// <summary>
    /// This follows the same loader pattern as BuildDeleteWorkspace: no facts and a loading text at
    /// first, then facts composed from the prompt and the loaded or failed impact. Enter does not
    /// confirm this red dialog.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDiscardFolderSession(
        FolderSessionDiscardPrompt prompt, Func<CancellationToken, Task<FolderSessionDiscardImpact>> loadImpact) =>
        new()
        {
            WindowTitle = "Discard session",
            Heading = "Discard this folder session?",
            IdentityText = prompt.DisplayName,
            IdentityMono = prompt.FolderName,
            IdentityIcon = prompt.HarnessIcon,
            IdentityGlyph = prompt.HarnessGlyph,
            Message = "Zensavex deletes the session's copy of " + prompt.FolderName + ", its repository workspaces and their branches.",
            LoadingText = "Checking for unapplied changes…",
            CheckboxLabel = "Keep branches with unmerged commits",
            CheckboxHelp = "Each stays in its repository, so its commits can still be merged or pushed later.",
            FooterNote = "This can't be undone.",
            ConfirmLabel = "Discard session",
            IsDestructive = true,
            ConfirmOnEnter = false,
            Loader = async (dialog, cancellationToken) =>
            {
                // FailedImpact is what Compose sees when loadImpact throws before cancellation, so
                // the facts can still report that the check failed.
                var impact = FolderSessionDiscardFacts.FailedImpact;
                try
                {
                    impact = await loadImpact(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }

                // A result that arrives after cancellation is discarded here instead of replacing
                // the facts.
                cancellationToken.ThrowIfCancellationRequested();
                dialog.ReplaceFacts(FolderSessionDiscardFacts.Compose(prompt, impact));
            },
        };

    /// <summary>
    /// Merging a folder session's repository work into the original checkout's branch.
    /// </summary>
    public Task<bool> ConfirmMergeFolderRepositoryAsync(FolderRepositoryMergePrompt prompt) =>
        ShowAsync(BuildMergeFolderRepository(prompt));

    /// <summary>
    /// Without a rewritten history, the checkbox label and help are null and CheckboxRequired is
    /// false, so the dialog has no checkbox. With a rewritten history, 'Merge anyway' is shown and
    /// required. The facts are composed once at build time from the prompt, with no loader.
    /// </summary>
    internal static ConfirmDialogViewModel BuildMergeFolderRepository(FolderRepositoryMergePrompt prompt)
    {
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Merge repository",
            Heading = $"Merge {prompt.RelativePath} into {prompt.SourceBranch}?",
            IdentityText = prompt.RelativePath,
            IdentityMono = prompt.SessionBranch,
            IdentityGlyph = LucideIconKind.GitPullRequest,
            Message = $"Zensavex merges the session's work into {prompt.SourceBranch} in your original checkout of {prompt.RelativePath}.",
            Detail = prompt.SourceCheckoutPath,
            // A rewritten history has to be acknowledged before the merge can be confirmed.
            CheckboxLabel = prompt.HistoryRewritten ? "Merge anyway" : null,
            CheckboxHelp = prompt.HistoryRewritten ? "Zensavex makes a merge commit; nothing already on the branch is lost." : null,
            CheckboxRequired = prompt.HistoryRewritten,
            ConfirmLabel = "Merge into " + prompt.SourceBranch,
            ConfirmOnEnter = false,
        };
        vm.ReplaceFacts(FolderRepositoryMergeFacts.Compose(prompt));
        return vm;
    }

    /// <summary>
    /// Copying a folder session's loose files over the originals.
    /// </summary>
    public Task<bool> ConfirmApplyLooseFilesAsync(LooseFilesApplyPrompt prompt) =>
        ShowAsync(BuildApplyLooseFiles(prompt));

    /// <summary>
    /// The count text is built once and shared by the heading and the button, so 5 files give
    /// 'Apply 5 files to …?' and 'Apply 5 files'. The count comes from FileCount, while the rows
    /// come from Items, one line each through LooseApplyFacts.ItemLine.
    /// </summary>
    internal static ConfirmDialogViewModel BuildApplyLooseFiles(LooseFilesApplyPrompt prompt)
    {
        var files = Count(prompt.FileCount, "file");
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Apply files",
            Heading = $"Apply {files} to {prompt.FolderName}?",
            Message = "Files are copied over the originals — nothing is merged.",
            Items = prompt.Items.Select(LooseApplyFacts.ItemLine).ToList(),
            Detail = prompt.FolderPath,
            ConfirmLabel = "Apply " + files,
            IsDestructive = true,
            ConfirmOnEnter = false,
        };
        // The facts are composed from the whole prompt after the view model exists and replace
        // whatever the initializer left.
        vm.ReplaceFacts(LooseApplyFacts.Compose(prompt));
        return vm;
    }

    /// <summary>
    /// Applying files that also changed in the original folder after the session started.
    /// </summary>
    public Task<bool> ConfirmForceOverwriteGroupAsync(string folderName, IReadOnlyList<string> paths) =>
        ShowAsync(BuildForceOverwriteGroup(folderName, paths));

    /// <summary>
    /// The wording is picked from paths.Count: 1 gives 'This file changed… Applying it replaces
    /// that change…', and more give 'These files… Applying them replaces those changes…'. An empty
    /// list takes the plural wording.
    /// </summary>
    internal static ConfirmDialogViewModel BuildForceOverwriteGroup(string folderName, IReadOnlyList<string> paths) =>
        new()
        {
            WindowTitle = "Force overwrite",
            Heading = $"Overwrite {Count(paths.Count, "file")} that changed in {folderName}?",
            Message = (paths.Count == 1 ? "This file" : "These files") + " changed in " + folderName + " after the session started. "
                + "Applying " + (paths.Count == 1 ? "it replaces that change" : "them replaces those changes") + " with the session's; "
                + "Zensavex keeps a backup until you discard the session.",
            Items = paths,
            FooterNote = "Nothing is written until you apply the files.",
            ConfirmLabel = "Force overwrite",
            IsDestructive = true,
            ConfirmOnEnter = false,
        };

    /// <summary>
    /// One of the recovery actions for an apply that Zensavex did not finish.
    /// </summary>
    public Task<bool> ConfirmFolderRecoveryActionAsync(FolderRecoveryActionPrompt prompt) =>
        ShowAsync(BuildFolderRecoveryAction(prompt));

    /// <summary>
    /// One builder covers four recovery actions, and none of them binds Enter to confirm. Any other
    /// action value throws ArgumentOutOfRangeException, whose message says that action asks
    /// nothing.
    /// </summary>
    internal static ConfirmDialogViewModel BuildFolderRecoveryAction(FolderRecoveryActionPrompt prompt)
    {
        var folderName = prompt.FolderName;
        // A null ChangedPaths becomes an empty array, so the roll-back item list and its count
        // check never see null.
        var changed = prompt.ChangedPaths ?? Array.Empty<string>();
        // This is clamped at zero, so a Done larger than Total cannot produce a negative count:
        // Total 10 and Done 7 give 3, while Done 12 gives 0.
        var remaining = Math.Max(0, prompt.Total - prompt.Done);
        ConfirmDialogViewModel vm;
        switch (prompt.Action)
        {
            case FolderSessionRecoveryAction.RollBack:
                vm = new ConfirmDialogViewModel
                {
                    WindowTitle = "Roll back",
                    Heading = "Roll back the files applied to " + folderName + "?",
                    Message = "Zensavex puts every file the unfinished apply changed in " + folderName + " back as it was, from the backups it kept.",
                    Items = changed,
                    ConfirmLabel = "Roll back",
                    IsDestructive = true,
                    ConfirmOnEnter = false,
                };
                // Files that changed after the stop are restored too. For example, 2 give '2 files
                // changed in <folder> after … stopped are put back too'.
                if (changed.Count > 0)
                {
                    vm.Facts.Add(new ConfirmFact(
                        NavTone.Amber,
                        LucideIconKind.TriangleAlert,
                        $"{Count(changed.Count, "file")} changed in {folderName} after Zensavex stopped {(changed.Count == 1 ? "is" : "are")} put back too"));
                }

                // This appears only once something was written: Done 3 of Total 5 reads '3 of 5
                // changes already written are undone'.
                if (prompt.Done > 0)
                {
                    vm.Facts.Add(new ConfirmFact(
                        NavTone.Red,
                        LucideIconKind.RotateCcw,
                        $"{prompt.Done} of {Count(prompt.Total, "change")} already written {(prompt.Done == 1 ? "is" : "are")} undone"));
                }

                // Every roll-back dialog ends with this blue note, after whichever optional facts
                // applied.
                vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "The session keeps its changes: you can apply them again"));
                break;

            case FolderSessionRecoveryAction.FinishApplying:
                vm = new ConfirmDialogViewModel
                {
                    WindowTitle = "Finish applying",
                    Heading = "Finish applying files to " + folderName + "?",
                    Message = "Files are copied over the originals — nothing is merged.",
                    ConfirmLabel = "Finish applying",
                    IsDestructive = true,
                    ConfirmOnEnter = false,
                };
                // With Total 5 and Done 1, the green fact reads '1 of 5 changes was written before
                // … stopped'. With a Total of 0 it is omitted.
                if (prompt.Total > 0)
                {
                    vm.Facts.Add(new ConfirmFact(
                        NavTone.Green,
                        LucideIconKind.CircleCheckBig,
                        $"{prompt.Done} of {Count(prompt.Total, "change")} {(prompt.Done == 1 ? "was" : "were")} written before Zensavex stopped"));
                }

                // This uses the clamped remaining count: Total 5 and Done 1 give 'The other 4
                // changes are written over the files in <folder> now'.
                if (remaining > 0)
                {
                    vm.Facts.Add(new ConfirmFact(
                        NavTone.Red,
                        LucideIconKind.Replace,
                        $"The other {Count(remaining, "change")} {(remaining == 1 ? "is" : "are")} written over the files in {folderName} now"));
                }

                vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "Backups of what the apply replaced stay until you discard the session"));
                break;

            // This dialog is not red because nothing is written. The amber fact warns that the
            // folder may be left partly updated.
            case FolderSessionRecoveryAction.MarkAsFixed:
                vm = new ConfirmDialogViewModel
                {
                    WindowTitle = "Mark as fixed",
                    Heading = "Leave " + folderName + " as it is now?",
                    Message = "Zensavex stops recovering the unfinished apply and goes back to the session's review. Nothing is finished or put back.",
                    ConfirmLabel = "Mark as fixed",
                    ConfirmOnEnter = false,
                };
                vm.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert, folderName + " may still be partly updated"));
                vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "Backups of what the apply replaced stay until you discard the session"));
                break;

            // The heading names the session rather than the folder, and prompt.Detail becomes the
            // detail line. The only fact says the folder itself stays unchanged.
            case FolderSessionRecoveryAction.Forget:
                vm = new ConfirmDialogViewModel
                {
                    WindowTitle = "Forget session",
                    Heading = "Forget " + prompt.SessionName + "?",
                    Message = "Zensavex can't read this session's records, so all it can do is stop listing it. Nothing is deleted: its files and its repository workspaces stay on disk.",
                    Detail = prompt.Detail,
                    ConfirmLabel = "Forget session",
                    ConfirmOnEnter = false,
                };
                vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, folderName + " itself is not changed"));
                break;

            // Any action not matched by the four cases above reaches this branch.
            default:
                throw new ArgumentOutOfRangeException(nameof(prompt), prompt.Action, "This recovery action asks nothing.");
        }

        return vm;
    }

    /// <summary>
    /// Offered when folder sessions were left in the middle of something; confirming opens the folder.
    /// </summary>
    public Task<bool> ConfirmOpenFolderRecoveryAsync(FolderRecoveryOffer offer) =>
        ShowAsync(BuildOpenFolderRecovery(offer));

    /// <summary>
    /// Zero or one session name gives the single-session wording, chosen by the recovery kind. Two
    /// or more give a count heading and list the names as items.
    /// </summary>
    internal static ConfirmDialogViewModel BuildOpenFolderRecovery(FolderRecoveryOffer offer)
    {
        var folderName = offer.FolderName;
        // An empty list counts as single, so it still gets a per-kind message, with 'a session'
        // standing in for the name.
        var single = offer.SessionNames.Count <= 1;
        var sessionName = offer.SessionNames.FirstOrDefault() ?? "a session";
        // In single mode, Apply and Preparation have their own messages. Any other kind gets the
        // unreadable-records text.
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Folder session",
            Heading = single
                ? "Finish what Zensavex was doing in " + folderName + "?"
                : $"{offer.SessionNames.Count} folder sessions need your attention",
            Message = !single
                ? "Zensavex stopped in the middle of something in each of them. Nothing is deleted automatically."
                : offer.Kind switch
                {
                    FolderSessionRecoveryKind.Apply =>
                        $"Zensavex stopped while applying files from {sessionName} to {folderName}. Open the folder to finish applying or roll back; backups are kept.",
                    FolderSessionRecoveryKind.Preparation =>
                        $"Zensavex stopped while preparing {sessionName} and couldn't undo everything it had made. Nothing in {folderName} changed.",
                    _ => "Zensavex can't read the records of " + sessionName + ". Nothing is deleted automatically.",
                },
            Items = single ? Array.Empty<string>() : offer.SessionNames,
            CancelLabel = "Later",
            ConfirmLabel = "Open " + folderName,
            ConfirmOnEnter = false,
        };
        // This fact is added in both single and multi mode, after the message is chosen.
        vm.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "Nothing changes until you choose what to do"));
        return vm;
    }

    /// <summary>
    /// This returns the last path segment. When GetFileName yields nothing, as for a root like '/',
    /// it returns the trimmed path itself, so the name is never empty for a non-empty path.
    /// </summary>
    private static string LeafName(string path)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    private static string Day(DateTimeOffset at, TimeZoneInfo zone)
    {
        // The time is converted into the zone before formatting with the invariant culture, so the
        // 'd MMM' pattern always uses English month abbreviations, whatever the UI culture.
        return TimeZoneInfo.ConvertTime(at, zone).ToString("d MMM", CultureInfo.InvariantCulture);
    }

    private static string Time(DateTimeOffset at, TimeZoneInfo zone)
    {
        // This uses the same zone conversion with a 24-hour 'HH:mm' pattern, which keeps leading
        // zeros.
        return TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Confirms deletion of a skill or legacy command, or removal of a link. A skill is moved to the platform's
    /// trash; what git knows about it is loaded while the dialog is open when a loader is given.
    /// </summary>
    public Task<bool> ConfirmDeleteSkillAsync(SkillDeletePrompt prompt, Func<CancellationToken, Task<SkillDeleteImpact>>? loadImpact) =>
        ShowAsync(BuildDeleteSkill(prompt, loadImpact, OperatingSystem.IsWindows()));

    /// <summary>
    /// Links, skills and legacy commands share one builder. A link is only removed: it has no trash
    /// heading, no items and no footer. A skill or command moves to the platform's trash, and its
    /// other entry paths become the item rows.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteSkill(SkillDeletePrompt prompt, Func<CancellationToken, Task<SkillDeleteImpact>>? loadImpact, bool isWindows)
    {
        var trashName = FileManagerLabels.TrashNameFor(isWindows);
        var dialog = new ConfirmDialogViewModel
        {
            WindowTitle = prompt.IsLink ? "Remove link" : prompt.IsLegacyCommand ? "Delete command" : "Delete skill",
            Heading = prompt.IsLink ? "Remove the link " + prompt.Name + "?" : $"Move {prompt.Name} to the {trashName}?",
            IdentityText = prompt.Name,
            IdentityMono = prompt.EntryPath,
            IdentityIcon = prompt.HarnessIcon,
            Message = prompt.IsLink
                ? "Zensavex removes only the link. Nothing it points to is deleted."
                : "Zensavex moves it to the " + trashName + ".",
            // One row per other location of this entry.
            Items = prompt.IsLink ? Array.Empty<string>() : prompt.OtherEntryPaths,
            FooterNote = prompt.IsLink ? null : "You can put it back from the " + trashName + ".",
            ConfirmLabel = prompt.IsLink ? "Remove link" : "Move to " + trashName,
            IsDestructive = true,
            LoadingText = loadImpact is null ? null : "Checking git…",
            // A failed impact check is shown as such rather than as an empty result.
            Loader = loadImpact is null ? null : async (dialog, cancellationToken) =>
            {
                // This stays Failed only if loadImpact throws while the token is still live.
                var impact = SkillDeleteImpact.Failed;
                try
                {
                    impact = await loadImpact(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }

                // Cancellation takes precedence over both a loaded result and a swallowed error.
                cancellationToken.ThrowIfCancellationRequested();
                dialog.ReplaceFacts(SkillDeleteFacts.Compose(prompt, impact));
            },
        };
        // Without a loader there is no loading text and no asynchronous step, so the facts are
        // composed immediately from NotChecked.
        if (loadImpact is null)
        {
            dialog.ReplaceFacts(SkillDeleteFacts.Compose(prompt, SkillDeleteImpact.NotChecked));
        }

        return dialog;
    }

    /// <summary>
    /// Deletes a standalone session. A session with its own folder deletes that folder and lists what is in
    /// it; a session linked to a folder only drops the link.
    /// </summary>
    public Task<bool> ConfirmDeleteStandaloneSessionAsync(
        StandaloneSessionDeletePrompt prompt, Func<CancellationToken, Task<StandaloneSessionContents>> loadContents) =>
        ShowAsync(BuildDeleteStandaloneSession(prompt, loadContents));

    /// <summary>
    /// A null FolderName means the session owns its folder: the dialog deletes that folder and
    /// loads its contents to show as facts and items. A non-null name means a linked folder, which
    /// is handled by BuildDeleteFolderLinkSession with no loading.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteStandaloneSession(
        StandaloneSessionDeletePrompt prompt, Func<CancellationToken, Task<StandaloneSessionContents>> loadContents)
    {
        var folderName = prompt.FolderName;
        if (folderName is null)
        {
            return new ConfirmDialogViewModel
            {
                WindowTitle = "Delete session",
                Heading = "Delete this session?",
                IdentityText = prompt.DisplayName,
                IdentityIcon = prompt.HarnessIcon,
                IdentityGlyph = prompt.HarnessGlyph,
                Message = "Zensavex deletes the session and its folder, with every file in it.",
                Detail = prompt.FolderPath,
                DetailCaption = "Folder",
                LoadingText = "Checking its folder…",
                FooterNote = "This can't be undone.",
                ConfirmLabel = "Delete session",
                IsDestructive = true,
                Loader = async (dialog, cancellationToken) =>
                {
                    // FailedContents is what Compose sees if reading the folder throws before
                    // cancellation.
                    var contents = StandaloneSessionDeleteFacts.FailedContents;
                    try
                    {
                        contents = await loadContents(cancellationToken);
                    }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Compose returns facts and item rows together. Both are set after the
                    // cancellation check, so a cancelled load changes neither.
                    var (facts, items) = StandaloneSessionDeleteFacts.Compose(prompt, contents);
                    dialog.ReplaceFacts(facts);
                    dialog.Items = items;
                },
            };
        }

        return BuildDeleteFolderLinkSession(prompt, folderName);
    }

    /// <summary>
    /// This is the linked-folder variant: only the session and its link go, the facts are composed
    /// immediately from the prompt, and no loader runs.
    /// </summary>
    private static ConfirmDialogViewModel BuildDeleteFolderLinkSession(
        StandaloneSessionDeletePrompt prompt, string folderName)
    {
        var dialog = new ConfirmDialogViewModel
        {
            WindowTitle = "Delete session",
            Heading = "Delete this session?",
            IdentityText = prompt.DisplayName,
            IdentityIcon = prompt.HarnessIcon,
            IdentityGlyph = prompt.HarnessGlyph,
            Message = "Zensavex deletes the session and its link to the folder.",
            Detail = prompt.FolderPath,
            DetailCaption = "Folder",
            FooterNote = "This can't be undone.",
            ConfirmLabel = "Delete session",
            IsDestructive = true,
        };
        dialog.ReplaceFacts(StandaloneSessionDeleteFacts.ComposeForFolder(prompt));
        return dialog;
    }

    /// <summary>
    /// One dialog for every catalog action; the prompt supplies all of its text. The answer carries the
    /// checkbox along with the confirmation.
    /// </summary>
    public async Task<CatalogConfirmChoice> ConfirmCatalogActionAsync(CatalogConfirmPrompt prompt)
    {
        // The view model is kept so the checkbox can be read after the dialog closes.
        var vm = BuildCatalogAction(prompt);
        // Cancel always reports (false, false), whatever the checkbox showed.
        return await ShowAsync(vm) ? new CatalogConfirmChoice(true, vm.IsChecked) : new CatalogConfirmChoice(false, false);
    }

    /// <summary>
    /// This copies the prompt's text one-to-one and adds no wording of its own. The command, when
    /// present, is the detail under a fixed caption. With no command, the caption is null as well.
    /// </summary>
    internal static ConfirmDialogViewModel BuildCatalogAction(CatalogConfirmPrompt prompt)
    {
        var dialog = new ConfirmDialogViewModel
        {
            WindowTitle = prompt.WindowTitle,
            Heading = prompt.Heading,
            IdentityText = prompt.Identity,
            Message = prompt.Message,
            Detail = prompt.Command,
            DetailCaption = prompt.Command is null ? null : "Zensavex runs",
            CheckboxLabel = prompt.CheckboxLabel,
            FooterNote = prompt.FooterNote,
            ConfirmLabel = prompt.ConfirmLabel,
            IsDestructive = prompt.Destructive,
            // A stray Enter must not confirm.
            ConfirmOnEnter = false,
        };
        // The facts come only from the prompt. The starting tick also comes from the prompt, so
        // each catalog action chooses its own default.
        dialog.ReplaceFacts(prompt.Facts);
        dialog.IsChecked = prompt.CheckboxDefault;
        return dialog;
    }

    /// <summary>
    /// Confirms replacing the guided setup in progress with <paramref name="starting"/>. Zensavex keeps one setup
    /// at a time, so the one in progress ends and its draft is dropped.
    /// </summary>
    public Task<bool> ConfirmReplaceSetupAsync(SetupReplacement starting, SetupDraftLoss draft) =>
        ShowAsync(BuildReplaceSetup(starting, draft));

    internal static ConfirmDialogViewModel BuildReplaceSetup(SetupReplacement starting, SetupDraftLoss draft)
    {
        // A null starting throws before any text is built.
        ArgumentNullException.ThrowIfNull(starting);
        // A named template is trimmed and wrapped in curly quotes, so a name of ' Nightly '
        // becomes “Nightly”. A blank name gives 'This template'. Any kind other than the three
        // listed throws.
        var leads = starting.Kind switch
        {
            SetupReplacementKind.Template => string.IsNullOrWhiteSpace(starting.TemplateName)
                ? "This template"
                : "“" + starting.TemplateName.Trim() + "”",
            SetupReplacementKind.History => "A suggestion from your history",
            SetupReplacementKind.Description => "Describing the routine yourself",
            _ => throw new ArgumentOutOfRangeException(nameof(starting), starting.Kind, "Nothing else starts a guided setup."),
        };
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Replace setup",
            Heading = "Replace the setup in progress?",
            Message = leads + " starts a new guided setup. Zensavex keeps one setup at a time, "
                + "so the one you haven't finished ends.",
            ConfirmLabel = "Replace draft",
            IsDestructive = true,
        };
        // This passes the Blank/Import sentence, so the blue fact reads SavedWorkflowsStayText
        // followed by BlankAndImportKeepDraftText.
        vm.ReplaceFacts(SetupDropFacts(draft, BlankAndImportKeepDraftText));
        return vm;
    }

    /// <summary>
    /// Same ask as <see cref="ConfirmReplaceSetupAsync"/> for Start over, which ends the same single guided
    /// setup.
    /// </summary>
    public Task<bool> ConfirmStartOverSetupAsync(SetupDraftLoss draft) =>
        ShowAsync(BuildStartOverSetup(draft));

    /// <summary>
    /// This has the same red and blue facts as replace-setup, but without the extra sentence, so
    /// the blue fact is SavedWorkflowsStayText alone.
    /// </summary>
    internal static ConfirmDialogViewModel BuildStartOverSetup(SetupDraftLoss draft)
    {
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Start over",
            Heading = "Start over?",
            Message = "Zensavex forgets this conversation and shows the start card again. Nothing is read or sent until you start.",
            ConfirmLabel = "Start over",
            IsDestructive = true,
        };
        vm.ReplaceFacts(SetupDropFacts(draft));
        return vm;
    }

    /// <summary>The disclosure both setup dialogs show: the loss, then what is not part of it.</summary>
    internal static IReadOnlyList<ConfirmFact> SetupDropFacts(SetupDraftLoss draft, string? alsoStays = null) =>
        new[]
        {
            new ConfirmFact(NavTone.Red, LucideIconKind.X, SetupDroppedText(draft)),
            new ConfirmFact(
                NavTone.Blue,
                LucideIconKind.Check,
                alsoStays is null ? SavedWorkflowsStayText : SavedWorkflowsStayText + " " + alsoStays),
        };

    /// <summary>
    /// What the setup dialogs say is dropped: the draft, then the answers and the open question, if any.
    /// </summary>
    internal static string SetupDroppedText(SetupDraftLoss draft)
    {
        // A null draft throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(draft);
        // The list holds at most three parts, in order: the draft phrase, the answers and the open
        // question. A titled draft is trimmed and quoted, and a blank title gives 'The draft'.
        var parts = new List<string>(3)
        {
            string.IsNullOrWhiteSpace(draft.DraftTitle)
                ? "The draft"
                : "The draft “" + draft.DraftTitle.Trim() + "”",
        };
        // Zero answers add nothing. 1 adds 'your answer', and 4 add 'your 4 answers'.
        if (draft.Answers > 0)
        {
            parts.Add(draft.Answers == 1 ? "your answer" : $"your {draft.Answers} answers");
        }

        if (draft.HasOpenQuestion)
        {
            // 'its open question' is used only when the question directly follows the draft
            // phrase. After answers it becomes 'the open question'.
            parts.Add(parts.Count == 1 ? "its open question" : "the open question");
        }

        // The part count picks the join. A titled draft with 2 answers and a question reads 'The
        // draft “Title”, your 2 answers and the open question are dropped.', and a draft with only
        // a question reads 'The draft and its open question are dropped.'.
        var kept = parts.Count switch
        {
            1 => parts[0] + " is dropped.",
            2 => parts[0] + " and " + parts[1] + " are dropped.",
            _ => $"{parts[0]}, {parts[1]} and {parts[2]} are dropped.",
        };

        return kept;
    }

    /// <summary>
    /// Asks before forgetting the Zensavex sign-in on this computer, naming the server and what stops working.
    /// </summary>
    public Task<bool> ConfirmZensavexSignOutAsync(ZensavexSignOutPrompt prompt) =>
        ShowAsync(BuildZensavexSignOut(prompt));

    internal static ConfirmDialogViewModel BuildZensavexSignOut(ZensavexSignOutPrompt prompt)
    {
        // A null prompt throws before anything is built.
        ArgumentNullException.ThrowIfNull(prompt);
        // IsMac only changes how the machine is named. The same phrase is used in the message and
        // in the webhook fact.
        var thisMachine = prompt.IsMac
            ? "this Mac"
            : "this computer";
        // A blank server label falls back to "Zensavex", so the heading is never "Sign out of ?".
        var server = string.IsNullOrWhiteSpace(prompt.ServerLabel)
            ? "Zensavex"
            : prompt.ServerLabel.Trim();
        var vm = new ConfirmDialogViewModel
        {
            WindowTitle = "Zensavex account",
            Heading = "Sign out of " + server + "?",
            Message = "Zensavex forgets this sign-in on " + thisMachine + ". Your account and your other devices stay signed in.",
            ConfirmLabel = "Sign out",
            IsDestructive = true,
        };
        // The two webhook facts are independent, so none, either or both can appear. Amber covers
        // webhooks set up here, and red covers runs in progress.
        if (prompt.HasWebhooksHere)
        {
            vm.Facts.Add(new ConfirmFact(
                NavTone.Amber,
                LucideIconKind.Webhook,
                "Webhooks set up on " + thisMachine + " won't reach it, and signing in again doesn't reconnect them yet."));
        }

        if (prompt.HasActiveWebhookRuns)
        {
            vm.Facts.Add(new ConfirmFact(
                NavTone.Red,
                LucideIconKind.CircleStop,
                "Webhook runs in progress stop."));
        }

        return vm;
    }

    /// <summary>
    /// Asks before removing this computer's Telegram connection. The bot's token is deleted; the topics of past
    /// runs stay in their groups.
    /// </summary>
    public Task<bool> ConfirmDisconnectTelegramAsync(string botUsername, string? groupTitle) =>
        ShowAsync(BuildDisconnectTelegram(botUsername, groupTitle));

    internal static ConfirmDialogViewModel BuildDisconnectTelegram(string botUsername, string? groupTitle)
    {
        // The name is trimmed and every leading '@' is stripped before one '@' is put back, so
        // '@@bot ' and 'bot' both show as '@bot'. A null or blank name becomes 'the bot'.
        var bot = botUsername?.Trim().TrimStart('@');
        var named = string.IsNullOrEmpty(bot) ? "the bot" : "@" + bot;
        // A blank title counts as no group. That changes the message to the /start wording and the
        // blue fact to the generic 'their groups'.
        var group = string.IsNullOrWhiteSpace(groupTitle) ? null : groupTitle.Trim();
        var message = group is null
            ? "Zensavex forgets " + named + " and stops listening for /start."
            : "Zensavex forgets " + named + ", its group and who can control runs.";
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Disconnect Telegram",
            Heading = "Disconnect Telegram?",
            Message = message,
            ConfirmLabel = "Disconnect Telegram",
            IsDestructive = true,
            Facts =
            {
                new ConfirmFact(NavTone.Red, LucideIconKind.Key, "The bot's token is deleted. Connecting again needs it from @BotFather."),
                new ConfirmFact(NavTone.Blue, LucideIconKind.MessagesSquare, group is null ? "The topics of past runs stay in their groups." : "The topics of past runs stay in “" + group + "”."),
            },
        };
    }

    /// <summary>
    /// The check of the first agent's workspace or session failed. Besides trying again, the user can start over
    /// or open the project.
    /// </summary>
    /// <returns>
    /// <c>null</c> for Close; otherwise one of <see cref="FirstLaunchCheckChoice"/>'s values.
    /// </returns>
    public async Task<FirstLaunchCheckChoice?> ConfirmFirstLaunchCheckFailedAsync(FirstLaunchCheckPrompt prompt)
    {
        // The view model is kept so ChosenId can be read once the dialog returns.
        var vm = BuildFirstLaunchCheckFailed(prompt);
        // False means Close: null is returned and ChosenId is not read.
        if (!await ShowAsync(vm))
        {
            return null;
        }

        // A true answer whose ChosenId matches neither extra choice, such as the main Try again
        // button, falls to the default arm and returns TryAgain.
        return vm.ChosenId switch
        {
            FirstLaunchStartOverChoice => FirstLaunchCheckChoice.StartOver,
            FirstLaunchOpenProjectChoice => FirstLaunchCheckChoice.OpenProject,
            _ => FirstLaunchCheckChoice.TryAgain,
        };
    }

    internal static ConfirmDialogViewModel BuildFirstLaunchCheckFailed(FirstLaunchCheckPrompt prompt)
    {
        // Without a project there is only a session to talk about, and no project to open.
        if (prompt.NoProject)
        {
            return new ConfirmDialogViewModel
            {
                WindowTitle = "First session",
                Heading = "Couldn't check your first session",
                Message = "Zensavex couldn't check the session it made for your first agent.",
                Detail = string.IsNullOrWhiteSpace(prompt.Reason) ? null : prompt.Reason.Trim(),
                Choices =
                [
                    new ConfirmChoice(
                        FirstLaunchStartOverChoice,
                        "Start over…",
                        "Starts a new session and the agent there. Whatever is in the old session stays where it is; Zensavex deletes nothing."),
                ],
                ConfirmLabel = "Try again",
                CancelLabel = "Close",
                ConfirmOnEnter = false,
            };
        }

        // A blank project name becomes 'the project', so the second choice reads 'Open the
        // project' and the start-over text names 'the project'.
        var name = string.IsNullOrWhiteSpace(prompt.ProjectName) ? "the project" : prompt.ProjectName.Trim();
        // Both variants use Try again as the confirm button and Close as cancel. The trimmed
        // reason is the detail only when it is not blank.
        return new ConfirmDialogViewModel
        {
            WindowTitle = "First workspace",
            Heading = "Couldn't check your first workspace",
            Message = "Zensavex couldn't check the workspace it made for your first agent.",
            Detail = string.IsNullOrWhiteSpace(prompt.Reason) ? null : prompt.Reason.Trim(),
            Choices =
            [
                new ConfirmChoice(
                    FirstLaunchStartOverChoice,
                    "Start over…",
                    "Makes a new workspace for " + name + " and starts the agent there. Whatever is at the old workspace stays where it is; Zensavex deletes nothing."),
                new ConfirmChoice(
                    FirstLaunchOpenProjectChoice,
                    "Open " + name,
                    "See its workspaces, and keep or delete what is there."),
            ],
            ConfirmLabel = "Try again",
            CancelLabel = "Close",
            ConfirmOnEnter = false,
        };
    }

    /// <summary>
    /// The first agent did not start in its new workspace. Confirming restarts it in the same workspace.
    /// </summary>
    public Task<bool> ConfirmRestartFirstAgentAsync(FirstLaunchFailurePrompt prompt) =>
        ShowAsync(BuildRestartFirstAgent(prompt));

    /// <summary>
    /// A non-blank reason, trimmed, replaces the default message entirely. The blue fact, which
    /// says the task is not sent again, is always shown.
    /// </summary>
    internal static ConfirmDialogViewModel BuildRestartFirstAgent(FirstLaunchFailurePrompt prompt) =>
        new ConfirmDialogViewModel
        {
            WindowTitle = "First agent",
            Heading = "Your first agent didn't start",
            Message = string.IsNullOrWhiteSpace(prompt.Reason)
                ? "Zensavex couldn't start the agent in " + prompt.ProjectName + "'s new workspace."
                : prompt.Reason.Trim(),
            ConfirmLabel = "Restart agent terminal",
            CancelLabel = "Close",
            ConfirmOnEnter = false,
            Facts =
            {
                new ConfirmFact(
                    NavTone.Blue,
                    LucideIconKind.SquareTerminal,
                    "Starts the same agent again in the same workspace, without the task. Copy the task to send it."),
            },
        };

    /// <summary>
    /// Every n except 1 is pluralised by appending 's', so 0 gives '0 files' and -1 gives '-1
    /// files'. Nouns are passed in the singular, including multi-word ones, so 'workspace folder'
    /// becomes '2 workspace folders'.
    /// </summary>
    private static string Count(int n, string noun)
    {
        return n == 1 ? "1 " + noun : n + " " + noun + "s";
    }
}
