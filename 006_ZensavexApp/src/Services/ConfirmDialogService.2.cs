/*
 * Builds the view models for the app's confirmation prompts and shows them through the injected
 * dialog service, turning the boolean answer into the result each caller expects. Each public
 * Confirm method pairs with an internal static Build method that only assembles a
 * ConfirmDialogViewModel from its arguments, so the wording can be produced without opening a
 * window; the public method hands the result to ShowAsync. Host-dependent inputs such as
 * OperatingSystem.IsWindows() and the local time zone are read in the public method and passed
 * into the builder. Prompts whose consequences need a slower check install a Loader that awaits a
 * supplied impact callback and then swaps in new facts. Shared helpers (Count, RunningBreakdown,
 * LeafName, Day, Time) keep plurals and date formats the same across prompts, and the class keeps
 * no state besides the dialog service.
 */
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;
using Lucide.Avalonia;

namespace Zensavex.App.Services;

/// <summary>
/// Shows <see cref="ConfirmDialogView"/> and returns the answer.
/// </summary>
/// <param name="dialogs">Opens the dialog window for the current Zensavex window.</param>
public sealed class ConfirmDialogService(IDialogService dialogs) : IConfirmDialogService
{
    /// <summary>
    /// The consequence when an open workflow has edits that were never saved to its file.
    /// </summary>
    internal const string UnsavedWorkflowEditsLostText = "Unsaved edits will be lost";

    /// <summary>
    /// The consequence when closing will leave automation hidden again, because that was why it was hidden.
    /// </summary>
    internal const string AutomationHiddenText = "Automation is hidden — turn it on in Settings to keep editing";

    /// <summary>
    /// The one place a built view model reaches the screen: every public Confirm method ends here,
    /// and the bool is the dialog's answer as returned by the dialog service.
    /// </summary>
    private async Task<bool> ShowAsync(ConfirmDialogViewModel viewModel) =>
        await dialogs.ShowDialogAsync<bool>(viewModel);

    /// <inheritdoc />
    public Task<bool> ConfirmDiscardAsync(string title, System.Collections.Generic.IReadOnlyList<string> paths, bool hasUntracked) =>
        ShowAsync(BuildDiscard(title, paths, hasUntracked));

    /// <summary>
    /// Heading counts the paths, so two paths read "Discard changes to 2 files?" and one reads "1
    /// file"; the paths themselves go into Items unchanged.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDiscard(string title, System.Collections.Generic.IReadOnlyList<string> paths, bool hasUntracked)
    {
        // Marked destructive unconditionally, since discarding edits is always a loss whether or
        // not untracked files are involved.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = title,
            Heading = $"Discard changes to {Count(paths.Count, "file")}?",
            Message = "Your edits to these files will be lost. This can't be undone.",
            Items = paths,
            ConfirmLabel = "Discard",
            IsDestructive = true
        };
        // The extra warning is shown only when the caller says the list includes untracked files,
        // because only those are removed from disk rather than reverted.
        if (hasUntracked)
        {
            viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.FileMinus,
                "New files in this list will be deleted from disk."));
        }

        // The caller owns the returned view model; ConfirmDiscardAsync passes it straight to
        // ShowAsync without changing it further.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmCommitAllBeforePrAsync(System.Collections.Generic.IReadOnlyList<string> paths, int untrackedCount) =>
        ShowAsync(BuildCommitAll(paths, untrackedCount));

    /// <summary>
    /// Used before creating a pull request when the working tree is not clean; the path count goes
    /// into the message, and untrackedCount decides the amber warning.
    /// </summary>
    internal static ConfirmDialogViewModel BuildCommitAll(System.Collections.Generic.IReadOnlyList<string> paths, int untrackedCount)
    {
        // Not flagged destructive: committing and pushing adds history rather than throwing work
        // away.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Create pull request",
            Heading = "Commit all changes first?",
            Message = $"Zensavex commits {Count(paths.Count, "file")}, pushes the branch and creates the pull request.",
            Items = paths,
            ConfirmLabel = "Commit and create"
        };
        // Zero or negative untrackedCount adds no fact; with 3 it reads "3 new files will be
        // committed for the first time."
        if (untrackedCount > 0)
        {
            // Amber rather than red because nothing is lost; the risk is committing a file that
            // was meant to stay out of git.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.FileMinus,
                $"{Count(untrackedCount, "new file")} will be committed for the first time. Check that none should stay out of git (for example .env)."));
        }

        // Returns the view model with at most one fact.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmDeleteBranchAsync(string branchName, bool isUnmerged, bool hasUncommittedChanges = false) =>
        ShowAsync(BuildDeleteBranch(branchName, isUnmerged, hasUncommittedChanges));

    /// <summary>
    /// The two flags are independent, so the dialog can show zero, one or both red facts, in the
    /// order unmerged first, uncommitted second.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteBranch(string branchName, bool isUnmerged, bool hasUncommittedChanges)
    {
        // FooterNote carries the irreversibility line here instead of the message, which keeps the
        // message about what is deleted and what stays.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Delete branch",
            Heading = $"Delete branch {branchName}?",
            Message = "Zensavex deletes the local branch and the workspace folder that has it checked out. The remote branch stays.",
            FooterNote = "This can't be undone.",
            ConfirmLabel = "Delete branch",
            IsDestructive = true
        };
        // Unmerged means the branch's commits would disappear with it, so the warning names the
        // commits rather than the files.
        if (isUnmerged)
        {
            // The GitMerge icon ties this fact to the merge state, separate from the workspace
            // fact below.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.GitMerge,
                "Its commits aren't in the default branch and will be lost."));
        }

        // Defaults to false in ConfirmDeleteBranchAsync, so callers that do not check the
        // workspace get no uncommitted-changes warning.
        if (hasUncommittedChanges)
        {
            // Added after the unmerged fact, so when both apply they appear in the Facts list in
            // that order.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.GitBranch,
                "Its workspace has uncommitted changes. They will be lost."));
        }

        // Returns the view model with zero to two facts.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmDeleteWorkspaceAsync(
        WorkspaceDeletePrompt prompt,
        Func<CancellationToken, Task<WorkspaceDeleteImpact>> loadImpact) =>
        ShowAsync(BuildDeleteWorkspace(prompt, loadImpact));

    /// <summary>
    /// The dialog opens with no facts and LoadingText set; the Loader fills them in later, so the
    /// prompt can appear before the slow check for unsaved work finishes.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteWorkspace(
        WorkspaceDeletePrompt prompt,
        Func<CancellationToken, Task<WorkspaceDeleteImpact>> loadImpact) =>
        new()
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
                // Declared before the try so both the success path and the failure fallback assign
                // it before it is used.
                WorkspaceDeleteImpact impact;
                // Any exception from the check that is not a cancellation becomes the Failed
                // impact instead of closing or breaking the dialog.
                try
                {
                    // The dialog's token is passed through so a dismissed dialog can stop the
                    // check.
                    impact = await loadImpact(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // On a failure we still cannot say the folder is clean, so the facts fall back to the possible loss.
                    impact = WorkspaceDeleteImpact.Failed;
                }
                // Even when the check succeeded, a cancel that arrived meanwhile stops here, so
                // facts are never replaced on a dialog that was already dismissed; a cancel during
                // the check itself escapes the catch filter and ends up the same way.
                cancellationToken.ThrowIfCancellationRequested();
                // The look was already read by key, so swapping the facts is enough, the loader is not run a second time.
                dialog.ReplaceFacts(WorkspaceDeleteFacts.Compose(prompt, impact));
            }
        };

    /// <inheritdoc />
    public async Task<RepositoryRemoveChoice?> ConfirmDeleteRepositoryAsync(
        string displayName, string canonicalPath, int workspaceCount, int runningAgents)
    {
        // The host check happens here rather than in the builder, so the builder's text depends
        // only on its arguments.
        var viewModel = BuildRemoveRepository(displayName, canonicalPath, workspaceCount, runningAgents, OperatingSystem.IsWindows());
        // A confirm returns the checkbox state as the choice, so "also delete from disk" travels
        // back with it; cancel returns null, whatever the checkbox showed.
        return await ShowAsync(viewModel) ? new RepositoryRemoveChoice(viewModel.IsChecked) : null;
    }

    /// <summary>
    /// One dialog covers two outcomes: unchecked it only removes the repository from the sidebar,
    /// checked it also deletes files, with its own confirm label and destructive flag.
    /// </summary>
    internal static ConfirmDialogViewModel BuildRemoveRepository(
        string displayName, string canonicalPath, int workspaceCount, int runningAgents, bool isWindows)
    {
        // With workspaceCount 2 this reads "Permanently deletes this folder and its 2 workspace
        // folders."; with 0 the workspace clause is left out entirely.
        var effect = workspaceCount > 0
            ? $"Permanently deletes this folder and its {Count(workspaceCount, "workspace folder")}."
            : "Permanently deletes this folder.";
        // On Windows a file another program holds open cannot be deleted, so the delete can stop partway there.
        if (isWindows)
        {
            // Appended after the count sentence, so the Windows note is always the last sentence
            // of the checkbox help.
            effect += " Files open in other programs can block this.";
        }

        // The message mirrors the unchecked case: with 2 workspaces it reads "It leaves the
        // sidebar together with its 2 workspaces. Nothing on disk changes…".
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Remove repository",
            Heading = $"Remove {displayName} from Zensavex?",
            Message = $"It leaves the sidebar{(workspaceCount > 0 ? $" together with its {Count(workspaceCount, "workspace")}" : "")}. Nothing on disk changes, and you can add it again anytime.",
            Detail = canonicalPath,
            CheckboxLabel = "Also delete from disk",
            CheckboxHelp = effect,
            ConfirmLabel = "Remove",
            CheckedConfirmLabel = "Delete from disk",
            IsDestructive = runningAgents > 0,
            CheckedIsDestructive = true
        };
        // Running agents make even the plain remove destructive, since IsDestructive above follows
        // the same runningAgents > 0 test.
        if (runningAgents > 0)
        {
            // With 1 agent the text is "1 running agent in its workspaces will be stopped."; Count
            // handles the plural.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.CircleStop,
                $"{Count(runningAgents, "running agent")} in its workspaces will be stopped."));
        }

        // Returns the view model with at most one fact.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmUndoLastCommitAsync(string commitSubject, string shortSha, bool isPushed) =>
        ShowAsync(BuildUndoCommit(commitSubject, shortSha, isPushed));

    /// <summary>
    /// Not destructive: the changes stay staged, so the only risk worth a warning is rewriting
    /// history that was already pushed.
    /// </summary>
    internal static ConfirmDialogViewModel BuildUndoCommit(string commitSubject, string shortSha, bool isPushed)
    {
        // A blank or whitespace subject shows "(no message)" so the identity line is never empty;
        // the short SHA sits beside it in the mono field.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Undo commit",
            Heading = "Undo the last commit?",
            IdentityText = string.IsNullOrWhiteSpace(commitSubject) ? "(no message)" : commitSubject,
            IdentityMono = shortSha,
            IdentityGlyph = LucideIconKind.Undo2,
            Message = "The commit is removed and its changes stay staged, so you can edit them and commit again.",
            ConfirmLabel = "Undo commit"
        };
        // Only a pushed commit adds the force-push warning, since undoing a local-only commit
        // leaves the remote untouched.
        if (isPushed)
        {
            // Amber because the consequence comes later, at the next push, not when this dialog is
            // confirmed.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.ArrowUpCircle,
                "This commit is already pushed. After undoing it, your next push has to be a force push."));
        }

        // Returns the view model with at most one fact.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmDropStashAsync(string stashRef, string stashMessage) =>
        ShowAsync(BuildDropStash(stashRef, stashMessage));

    /// <summary>
    /// A blank stash message becomes null rather than a placeholder, unlike BuildUndoCommit, so
    /// only the stash ref is shown as the identity.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDropStash(string stashRef, string stashMessage) => new()
    {
        WindowTitle = "Drop stash",
        Heading = "Drop this stash?",
        IdentityText = string.IsNullOrWhiteSpace(stashMessage) ? null : stashMessage,
        IdentityMono = stashRef,
        IdentityGlyph = LucideIconKind.Archive,
        Message = "Its saved changes will be permanently deleted.",
        ConfirmLabel = "Drop stash",
        IsDestructive = true
    };

    /// <inheritdoc />
    public Task<bool> ConfirmDeleteTagAsync(string tagName) =>
        ShowAsync(BuildDeleteTag(tagName));

    /// <summary>
    /// Takes only the name; the message states that remote copies of a pushed tag are not touched.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteTag(string tagName) => new()
    {
        WindowTitle = "Delete tag",
        Heading = $"Delete tag {tagName}?",
        Message = "The tag is removed from this repository. Tags already pushed stay on the remote.",
        ConfirmLabel = "Delete tag",
        IsDestructive = true
    };

    /// <inheritdoc />
    public Task<bool> ConfirmAbortOperationAsync(InProgressOperation operation) =>
        ShowAsync(BuildAbortOperation(operation));

    /// <summary>
    /// Maps the operation to the word used in all three labels, so title, heading and button always
    /// name the same thing.
    /// </summary>
    internal static ConfirmDialogViewModel BuildAbortOperation(InProgressOperation operation)
    {
        // Rebase and RebaseMerge share "rebase"; any value not listed, including ones added later,
        // falls back to "operation".
        var name = operation switch
        {
            InProgressOperation.Merge => "merge",
            InProgressOperation.Rebase or InProgressOperation.RebaseMerge => "rebase",
            InProgressOperation.CherryPick => "cherry-pick",
            InProgressOperation.Revert => "revert",
            _ => "operation"
        };
        // The title and confirm label both read "Abort merge" for a merge, the heading "Abort the
        // merge?".
        return new ConfirmDialogViewModel
        {
            WindowTitle = $"Abort {name}",
            Heading = $"Abort the {name}?",
            Message = "Your conflict resolutions so far are discarded and the branch goes back to how it was before.",
            ConfirmLabel = $"Abort {name}",
            IsDestructive = true
        };
    }

    /// <inheritdoc />
    public Task<bool> ConfirmForcePushWithLeaseAsync(string branchName, int ahead, int behind) =>
        ShowAsync(BuildForcePush(branchName, ahead, behind));

    /// <summary>
    /// ahead and behind shape only the message; the safe-mode fact is added unconditionally.
    /// </summary>
    internal static ConfirmDialogViewModel BuildForcePush(string branchName, int ahead, int behind)
    {
        // With ahead 3 this is "your branch (3 commits)", reused in both message forms below.
        var ourWork = $"your branch ({Count(ahead, "commit")})";
        // With behind 1 and ahead 3: "The remote branch has 1 commit that yours doesn't.
        // Force-pushing replaces it with your branch (3 commits), and that remote commit is
        // removed from it."; behind 0 or less takes the short sentence.
        var message = behind > 0
            ? $"The remote branch has {Count(behind, "commit")} that yours doesn't. Force-pushing replaces it with {ourWork}, and {(behind == 1 ? "that remote commit is" : "those remote commits are")} removed from it."
            : $"Force-pushing replaces the remote branch with {ourWork}.";
        // The single fact is set through a collection initializer on Facts, which adds to the list
        // the view model already holds.
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Force push",
            Heading = $"Force-push {branchName}?",
            Message = message,
            ConfirmLabel = "Force push",
            IsDestructive = true,
            Facts = { new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck,
                "Safe mode: the push is refused if the remote changed since your last fetch.") }
        };
    }

    /// <inheritdoc />
    public Task<bool> ConfirmStashAndSwitchAsync(string targetBranch, System.Collections.Generic.IReadOnlyList<string> paths) =>
        ShowAsync(BuildStashAndSwitch(targetBranch, paths));

    /// <summary>
    /// The path count appears in the message and the full list in Items; not destructive because
    /// the changes are kept in a stash rather than dropped.
    /// </summary>
    internal static ConfirmDialogViewModel BuildStashAndSwitch(string targetBranch, System.Collections.Generic.IReadOnlyList<string> paths) =>
        new()
        {
            WindowTitle = "Switch branch",
            Heading = $"Stash your changes and switch to {targetBranch}?",
            Message = $"Switching would overwrite your uncommitted changes to {Count(paths.Count, "file")}. Zensavex puts them in a stash first; bring them back from the Stash tab.",
            Items = paths,
            ConfirmLabel = "Stash and switch"
        };

    /// <inheritdoc />
    public Task<bool> ConfirmCloseWithActiveAgentsAsync(int working, int waiting) =>
        ShowAsync(BuildQuit(working, waiting));

    /// <summary>
    /// Shares RunningBreakdown with BuildQuitWithUnsavedWorkflows, and AppLabels supplies the quit
    /// verb used in title, message and button.
    /// </summary>
    internal static ConfirmDialogViewModel BuildQuit(int working, int waiting) => new()
    {
        WindowTitle = AppLabels.QuitVerb + " Zensavex",
        Heading = "Agents are still running",
        Message = $"{RunningBreakdown(working, waiting)}. {AppLabels.QuittingVerb} stops them mid-task, so their current turn may be lost. Workspaces and files are kept.",
        ConfirmLabel = AppLabels.QuitVerb + " anyway",
        IsDestructive = true
    };

    /// <summary>
    /// The running-agent clause both quit prompts share, so the counts cannot read differently between them.
    /// </summary>
    internal static string RunningBreakdown(int working, int waiting) =>
        working > 0 && waiting > 0
            ? $"{Count(working, "agent")} {(working == 1 ? "is" : "are")} working and {waiting} {(waiting == 1 ? "is" : "are")} waiting for your input"
            : waiting > 0
                ? $"{Count(waiting, "agent")} {(waiting == 1 ? "is" : "are")} waiting for your input"
                : $"{Count(working, "agent")} {(working == 1 ? "is" : "are")} working";

    /// <inheritdoc />
    public Task<bool> ConfirmCloseWithUnsavedWorkflowsAsync(System.Collections.Generic.IReadOnlyList<string> workflowNames, int working, int waiting, bool automationHidden) =>
        ShowAsync(BuildQuitWithUnsavedWorkflows(workflowNames, working, waiting, automationHidden));

    /// <summary>
    /// Replaces the plain quit prompt when workflows have unsaved edits; the agent counts only
    /// change the heading and message, while the workflow names fill Items.
    /// </summary>
    internal static ConfirmDialogViewModel BuildQuitWithUnsavedWorkflows(System.Collections.Generic.IReadOnlyList<string> workflowNames, int working, int waiting, bool automationHidden)
    {
        // Zero names still builds a prompt, reading "0 workflows have unsaved changes" when no
        // agents run.
        var count = workflowNames.Count;
        // Counts waiting agents as running too, matching the clauses RunningBreakdown produces.
        var agentsRunning = working + waiting > 0;
        // Singular only for exactly one name; zero and many both take "workflows have".
        var have = count == 1 ? "a workflow has" : "workflows have";
        // With agents running the heading leaves out the workflow count; without them, 2 names
        // read "2 workflows have unsaved changes".
        var heading = agentsRunning
            ? $"Agents are still running and {have} unsaved changes"
            : count == 1 ? "A workflow has unsaved changes" : $"{count} workflows have unsaved changes";
        // The agent form repeats the quit-prompt warning and then adds the lost workflow edits, so
        // both losses sit in one message.
        var message = agentsRunning
            ? $"{RunningBreakdown(working, waiting)}. {AppLabels.QuittingVerb} stops them mid-task, so their current " +
              $"turn may be lost, and loses the workflow edits you have not saved."
            : $"{AppLabels.QuittingVerb} now loses the edits you have not saved. Workflow files on disk are kept as they are.";
        // Destructive in every case, since unsaved workflow edits are lost whether or not agents
        // run.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = AppLabels.QuitVerb + " Zensavex",
            Heading = heading,
            Message = message,
            Items = workflowNames,
            ConfirmLabel = AppLabels.QuitVerb + " anyway",
            IsDestructive = true
        };
        // Added unconditionally and first, so the lost-edits fact always comes before the
        // automation note.
        viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.CircleAlert, UnsavedWorkflowEditsLostText));
        // Only said when closing really leaves automation hidden again.
        if (automationHidden)
        {
            // Blue because it only tells what happens to automation after closing.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Info, AutomationHiddenText));
        }

        // Returns the view model with one or two facts.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmMergePrAsync(string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch) =>
        ShowAsync(BuildMergePr(prExternalId, strategy, deleteSourceBranch));

    /// <summary>
    /// The strategy only picks the first message sentence; deleting the source branch appends a
    /// second.
    /// </summary>
    internal static ConfirmDialogViewModel BuildMergePr(string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch)
    {
        // Squash and Rebase have their own text; every other strategy value is described as a
        // merge commit.
        var how = strategy switch
        {
            PrMergeStrategy.Squash => "Its commits are squashed into one commit on the target branch.",
            PrMergeStrategy.Rebase => "Its commits are rebased onto the target branch.",
            _ => "Its commits are added to the target branch with a merge commit."
        };
        // ConfirmOnEnter is off so merging needs an explicit click; the prompt is not flagged
        // destructive.
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Merge pull request",
            Heading = $"Merge pull request #{prExternalId}?",
            Message = deleteSourceBranch ? how + " The source branch is then deleted." : how,
            ConfirmLabel = "Merge",
            ConfirmOnEnter = false
        };
    }

    /// <inheritdoc />
    public Task<bool> ConfirmClosePrAsync(string prExternalId) =>
        ShowAsync(BuildClosePr(prExternalId));

    /// <summary>
    /// The PR id is shown with a leading "#", the same way BuildMergePr shows it.
    /// </summary>
    internal static ConfirmDialogViewModel BuildClosePr(string prExternalId) => new()
    {
        WindowTitle = "Close pull request",
        Heading = $"Close pull request #{prExternalId}?",
        Message = "It's closed without merging. You can reopen it later.",
        ConfirmLabel = "Close pull request",
        IsDestructive = true
    };

    /// <inheritdoc />
    public async Task<GenerateTitleChoice?> ConfirmGenerateTitleWithAgentAsync(string agentName)
    {
        // The builder is kept in a local so its IsChecked can be read after the dialog closes.
        var viewModel = BuildGenerateTitle(agentName);
        // Confirm returns the "Don't ask again" state; cancel returns null, so a cancelled prompt
        // never records that choice.
        return await ShowAsync(viewModel) ? new GenerateTitleChoice(viewModel.IsChecked) : null;
    }

    /// <summary>
    /// The agent name appears in heading, message and the usage fact, so all three name the same
    /// tool; the checkbox starts at the view model's default.
    /// </summary>
    internal static ConfirmDialogViewModel BuildGenerateTitle(string agentName) => new()
    {
        WindowTitle = "Generate title",
        Heading = $"Generate the title with {agentName}?",
        Message = $"Zensavex runs {agentName} in the background on this workspace's changes and fills in the Title field.",
        CheckboxLabel = "Don't ask again",
        ConfirmLabel = "Generate",
        Facts =
        {
            new ConfirmFact(
                NavTone.Blue,
                LucideIconKind.Info,
                $"This is a real {agentName} request: it counts against your plan's usage limits, or your API credits if the CLI signs in with a key.")
        }
    };

    /// <inheritdoc />
    public async Task<ArchiveTreeChoice> ConfirmArchiveTaskTreeAsync(string taskTitle, int subtaskCount)
    {
        // Kept in a local so the subtask checkbox can be read after the dialog closes.
        var viewModel = BuildArchiveTaskTree(taskTitle, subtaskCount);
        // Unlike the nullable choices, cancel here returns (false, false), so the caller always
        // receives a value and tests its first flag.
        return await ShowAsync(viewModel) ? new ArchiveTreeChoice(true, viewModel.IsChecked) : new ArchiveTreeChoice(false, false);
    }

    /// <summary>
    /// With 2 subtasks the checkbox reads "Also archive 2 subtasks" and the checked button "Archive
    /// 3 tasks", counting the parent too; the box starts ticked.
    /// </summary>
    internal static ConfirmDialogViewModel BuildArchiveTaskTree(string taskTitle, int subtaskCount) => new()
    {
        WindowTitle = "Archive task",
        Heading = $"Archive “{taskTitle}”?",
        Message = $"It has {Count(subtaskCount, "subtask")} in your Inbox. New activity in the tracker brings a task back on its own.",
        CheckboxLabel = $"Also archive {Count(subtaskCount, "subtask")}",
        CheckboxHelp = "Restoring the task from the Archive brings them back with it.",
        ConfirmLabel = "Archive task",
        CheckedConfirmLabel = $"Archive {Count(subtaskCount + 1, "task")}",
        IsChecked = true
    };

    /// <inheritdoc />
    public Task<bool> ConfirmReviewCrashReportAsync(AbandonedSessionSummary summary) =>
        ShowAsync(BuildCrashOffer(summary, TimeZoneInfo.Local));

    /// <summary>
    /// Builds the one-time crash-report prompt. The zone is a parameter rather than <see cref="TimeZoneInfo.Local"/> read here,
    /// so the composition can be tested against a fixed one.
    /// </summary>
    internal static ConfirmDialogViewModel BuildCrashOffer(AbandonedSessionSummary summary, TimeZoneInfo zone)
    {
        // Three openings, one per way the session can have ended. Only the abnormal-exit one names a time, and only when
        // one was recorded.
        string opening;
        // A session that did not close unexpectedly gets the general opening; the recorded crash
        // time is not consulted on this path.
        if (!summary.ClosedUnexpectedly)
        {
            // Lists the non-crash causes that also leave a session unfinished, then the same
            // promise about reviewing the report.
            opening = "This can also happen after a force quit, a restart or a power cut. You'll see everything the report contains before anything is sent.";
        }
        else if (summary.LastCrashUtc is { } crashed)
        {
            // Day and Time both convert the UTC instant into the given zone first, so the day and
            // the clock time always agree with each other.
            opening = $"It happened on {Day(crashed, zone)} at {Time(crashed, zone)}. " +
                      "You'll see everything the report contains before anything is sent.";
        }
        else
        {
            // Unexpected close without a recorded time: only the review promise remains.
            opening = "You'll see everything the report contains before anything is sent.";
        }

        // CancelLabel "Not now" replaces the default so declining reads as postponing; the heading
        // follows the same ClosedUnexpectedly flag as the opening.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Report a problem",
            Heading = summary.ClosedUnexpectedly
                ? "Zensavex closed unexpectedly — send a report?"
                : "Zensavex didn't quit normally last time — send a report?",
            Message = opening,
            CancelLabel = "Not now",
            ConfirmLabel = "Review report…",
            // Keeps Enter from starting the report by reflex.
            ConfirmOnEnter = false
        };
        // A single occurrence gets no repeat fact; the count appears only when there is more than
        // one.
        if (summary.Count > 1)
        {
            // The wording matches the heading's case, so a repeat fact never calls a normal-quit
            // problem a crash.
            var what = summary.ClosedUnexpectedly ? "Closed unexpectedly" : "Didn't quit normally";
            // With Count 3 this reads "Closed unexpectedly 3 times since" followed by the short
            // day of FirstUtc in the zone.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.RotateCcw,
                $"{what} {summary.Count} times since {Day(summary.FirstUtc, zone)}"));
        }

        // Added last and in every case, so the no-send promise always ends the fact list.
        viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck,
            "Nothing is sent unless you click Send report"));
        // Returns the view model with one or two facts.
        return viewModel;
    }

    /// <inheritdoc />
    public async Task<InsideRepositoryChoice?> ConfirmAddInsideRepositoryAsync(string folderPath, string repositoryPath)
    {
        // Kept in a local so the plain-folder checkbox can be read after the dialog closes.
        var viewModel = BuildAddInsideRepository(folderPath, repositoryPath);
        // Confirm returns the checkbox, meaning "add as a plain folder"; cancel returns null, so
        // neither folder nor repository is added.
        return await ShowAsync(viewModel) ? new InsideRepositoryChoice(viewModel.IsChecked) : null;
    }

    /// <summary>
    /// Confirm adds the enclosing repository by default; ticking the box switches the button to
    /// "Add folder" through CheckedConfirmLabel.
    /// </summary>
    internal static ConfirmDialogViewModel BuildAddInsideRepository(string folderPath, string repositoryPath)
    {
        // Only the last path segment is shown in text, while the full repository path goes into
        // Detail.
        var folderName = LeafName(folderPath);
        // Computed the same way, so "/src/app/" and "/src/app" both read "app".
        var repositoryName = LeafName(repositoryPath);
        // Not destructive: either choice only adds something, and the message explains how the two
        // differ.
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Add a folder or repository",
            Heading = $"Add the enclosing repository {repositoryName}?",
            Message = $"{folderName} is inside the repository {repositoryName}. Agents work on a repository in workspaces of their own, and their changes come back through git.",
            Detail = repositoryPath,
            CheckboxLabel = $"Use {folderName} as a plain folder instead",
            CheckboxHelp = "Agents then work on an isolated copy of it, and its changed files are brought back to the original folder as files, not through git.",
            ConfirmLabel = "Add repository",
            CheckedConfirmLabel = "Add folder"
        };
    }

    /// <inheritdoc />
    public Task<bool> ConfirmDeleteWorkflowAsync(string name, string id, bool hasUnsavedChanges) =>
        ShowAsync(BuildDeleteWorkflow(name, id, OperatingSystem.IsWindows(), hasUnsavedChanges));

    /// <inheritdoc />
    public Task<bool> ConfirmCloseMissingWorkflowAsync(string name, string id) =>
        ShowAsync(BuildCloseMissingWorkflow(name, id));

    // Its own builder and its own copy, not a view of ConfirmDeleteWorkflow with the parameters switched. Reusing that one read
    // as deleting a workflow that was never saved, which names a thing the user did not do and offers the file move that cannot
    // apply. This one says what is true: nothing on disk is removed, because Close never touched the file.
    internal static ConfirmDialogViewModel BuildCloseMissingWorkflow(string name, string id) => new()
    {
        WindowTitle = "Close workflow",
        Heading = $"Close {name} without saving?",
        IdentityText = name,
        IdentityMono = $"{id}.workflow.yaml",
        IdentityGlyph = LucideIconKind.FileWarning,
        ConfirmLabel = "Close workflow",
        IsDestructive = true,
        Facts =
        {
            new ConfirmFact(NavTone.Red, LucideIconKind.CircleAlert, UnsavedWorkflowEditsLostText),
            new ConfirmFact(NavTone.Blue, LucideIconKind.Info,
                "Its file is no longer in the library folder. Save again writes it anew.")
        }
    };

    /// <inheritdoc />
    public Task<bool> ConfirmConvertSwitchToConditionAsync(string nodeName, string nodeId, int removedBranches) =>
        ShowAsync(BuildConvertSwitchToCondition(nodeName, nodeId, removedBranches));

    // The consequence is stated, not the mechanism: the removed branches and their transitions are what is lost.
    internal static ConfirmDialogViewModel BuildConvertSwitchToCondition(string nodeName, string nodeId, int removedBranches) => new()
    {
        WindowTitle = "Convert to condition",
        Heading = $"Make {nodeName} a condition?",
        Message = "A condition has two exits: the first case becomes Then, and the default becomes Else.",
        IdentityText = nodeName,
        IdentityMono = nodeId,
        IdentityGlyph = LucideIconKind.Diamond,
        ConfirmLabel = "Convert to condition",
        IsDestructive = true,
        Facts =
        {
            new ConfirmFact(NavTone.Red, LucideIconKind.GitMerge,
                removedBranches == 1 ? "1 branch will be removed" : $"{removedBranches} branches will be removed"),
            new ConfirmFact(NavTone.Blue, LucideIconKind.CornerUpLeft, "Undo brings them back with their transitions.")
        }
    };

    /// <summary>
    /// isWindows only chooses the trash name; hasUnsavedChanges adds a fact at the top of the list.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteWorkflow(string name, string id, bool isWindows, bool hasUnsavedChanges = false)
    {
        // Each host names its own trash (FileManagerLabels), so this says what Zensavex actually does rather than a guessed
        // cross-platform word.
        var trash = FileManagerLabels.TrashNameFor(isWindows);
        // The file name shown is the id plus ".workflow.yaml", the same form
        // BuildCloseMissingWorkflow uses.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Delete workflow",
            Heading = $"Delete {name}?",
            IdentityText = name,
            IdentityMono = $"{id}.workflow.yaml",
            IdentityGlyph = LucideIconKind.FileWarning,
            ConfirmLabel = "Delete workflow",
            IsDestructive = true
        };
        // Only an open workflow with edits gets the loss fact, which then comes before the trash
        // fact.
        if (hasUnsavedChanges)
        {
            // Uses the shared constant, so this text matches the quit and close prompts word for
            // word.
            viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.CircleAlert, UnsavedWorkflowEditsLostText));
        }

        // The trash name from FileManagerLabels fills both the move and the restore clauses.
        viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Trash2,
            $"The file moves to the {trash}. You can put it back from there."));
        // Added in every case: the settings reset happens whether or not the file is restored
        // later.
        viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.RotateCcw,
            "Its start policy and Background setting go back to the defaults."));
        // Returns the view model with two or three facts.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmRemoveFolderAsync(string displayName, string canonicalPath) =>
        ShowAsync(BuildRemoveFolder(displayName, canonicalPath));

    /// <summary>
    /// Not destructive and with no facts; the message states that repositories found in the folder
    /// stay in Zensavex.
    /// </summary>
    internal static ConfirmDialogViewModel BuildRemoveFolder(string displayName, string canonicalPath) => new()
    {
        WindowTitle = "Remove folder",
        Heading = $"Remove {displayName} from Zensavex?",
        Message = "It leaves the sidebar. Nothing on disk changes, repositories found in it stay in Zensavex, and you can add it again anytime.",
        Detail = canonicalPath,
        ConfirmLabel = "Remove"
    };

    /// <inheritdoc />
    public async Task<FolderSessionDiscardChoice?> ConfirmDiscardFolderSessionAsync(
        FolderSessionDiscardPrompt prompt, System.Func<CancellationToken, Task<FolderSessionDiscardImpact>> loadImpact)
    {
        // Kept in a local so the keep-branches checkbox can be read after the dialog closes.
        var viewModel = BuildDiscardFolderSession(prompt, loadImpact);
        // Confirm returns the keep-branches choice; cancel returns null, so nothing is discarded.
        return await ShowAsync(viewModel) ? new FolderSessionDiscardChoice(viewModel.IsChecked) : null;
    }

    /// <summary>
    /// Like BuildDeleteWorkspace, it opens with LoadingText and no facts, and the Loader fills them
    /// once the unapplied-changes check returns.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDiscardFolderSession(
        FolderSessionDiscardPrompt prompt, System.Func<CancellationToken, Task<FolderSessionDiscardImpact>> loadImpact) =>
        new()
        {
            WindowTitle = "Discard session",
            Heading = "Discard this folder session?",
            IdentityText = prompt.DisplayName,
            IdentityMono = prompt.FolderName,
            IdentityIcon = prompt.HarnessIcon,
            IdentityGlyph = prompt.HarnessGlyph,
            Message = $"Zensavex deletes the session's copy of {prompt.FolderName}, its repository workspaces and their branches.",
            LoadingText = "Checking for unapplied changes…",
            CheckboxLabel = "Keep branches with unmerged commits",
            CheckboxHelp = "Each stays in its repository, so its commits can still be merged or pushed later.",
            FooterNote = "This can't be undone.",
            ConfirmLabel = "Discard session",
            IsDestructive = true,
            // Loses work, so Enter must not take it.
            ConfirmOnEnter = false,
            Loader = async (dialog, cancellationToken) =>
            {
                // Assigned on both the success and the fallback path before it is composed into
                // facts.
                FolderSessionDiscardImpact impact;
                // Only failures that are not cancellations are caught; a cancelled check
                // propagates out of the Loader.
                try
                {
                    // The dialog's token reaches the check so dismissing the dialog can stop it.
                    impact = await loadImpact(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed look keeps every possible loss, so a dirty folder is never reported as clean.
                    impact = FolderSessionDiscardFacts.FailedImpact;
                }
                // A cancel that came in after a successful check still stops here, so a dismissed
                // dialog never has its facts replaced.
                cancellationToken.ThrowIfCancellationRequested();
                // The look was already read by key, so swapping the facts is enough, the loader is not run a second time.
                dialog.ReplaceFacts(FolderSessionDiscardFacts.Compose(prompt, impact));
            }
        };

    /// <inheritdoc />
    public Task<bool> ConfirmMergeFolderRepositoryAsync(FolderRepositoryMergePrompt prompt) =>
        ShowAsync(BuildMergeFolderRepository(prompt));

    /// <summary>
    /// The checkbox appears only when the session's history was rewritten, and then it must be
    /// ticked before merging, through CheckboxRequired.
    /// </summary>
    internal static ConfirmDialogViewModel BuildMergeFolderRepository(FolderRepositoryMergePrompt prompt)
    {
        // Without rewritten history the checkbox fields are null and CheckboxRequired false, so
        // the dialog has no checkbox.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Merge repository",
            Heading = $"Merge {prompt.RelativePath} into {prompt.SourceBranch}?",
            IdentityText = prompt.RelativePath,
            IdentityMono = prompt.SessionBranch,
            IdentityGlyph = LucideIconKind.GitPullRequestArrow,
            Message = $"Zensavex merges the session's work into {prompt.SourceBranch} in your original checkout of {prompt.RelativePath}.",
            Detail = prompt.SourceCheckoutPath,
            CheckboxLabel = prompt.HistoryRewritten ? "Merge anyway" : null,
            CheckboxHelp = prompt.HistoryRewritten ? "Zensavex makes a merge commit; nothing already on the branch is lost." : null,
            CheckboxRequired = prompt.HistoryRewritten,
            // The label names the branch the merge goes into, read from the prompt's own SourceBranch.
            ConfirmLabel = $"Merge into {prompt.SourceBranch}",
            ConfirmOnEnter = false
        };
        // Facts come from FolderRepositoryMergeFacts instead of being added here, and are set
        // before the view model is returned.
        viewModel.ReplaceFacts(FolderRepositoryMergeFacts.Compose(prompt));
        // Returns a view model whose facts are already complete; there is no Loader to run.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmApplyLooseFilesAsync(LooseFilesApplyPrompt prompt) =>
        ShowAsync(BuildApplyLooseFiles(prompt));

    /// <summary>
    /// The file count is formatted once and used in heading and button, so both always agree.
    /// </summary>
    internal static ConfirmDialogViewModel BuildApplyLooseFiles(LooseFilesApplyPrompt prompt)
    {
        // With FileCount 1 this is "1 file", otherwise "N files", including "0 files".
        var files = Count(prompt.FileCount, "file");
        // Each prompt item is turned into a line by LooseApplyFacts.ItemLine and copied into a new
        // list for Items.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = "Apply files",
            Heading = $"Apply {files} to {prompt.FolderName}?",
            Message = "Files are copied over the originals — nothing is merged.",
            Items = prompt.Items.Select(LooseApplyFacts.ItemLine).ToList(),
            Detail = prompt.FolderPath,
            ConfirmLabel = $"Apply {files}",
            // They land in a folder Zensavex does not own, outside any isolation.
            IsDestructive = true,
            ConfirmOnEnter = false
        };
        // Facts come from LooseApplyFacts.Compose and are set before returning, with no loader.
        viewModel.ReplaceFacts(LooseApplyFacts.Compose(prompt));
        // Returns the view model ready to show.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmForceOverwriteGroupAsync(string folderName, IReadOnlyList<string> paths) =>
        ShowAsync(BuildForceOverwriteGroup(folderName, paths));

    /// <summary>
    /// One path reads "This file changed… Applying it replaces that change"; more paths switch
    /// every pronoun to the plural form.
    /// </summary>
    internal static ConfirmDialogViewModel BuildForceOverwriteGroup(string folderName, IReadOnlyList<string> paths) => new()
    {
        WindowTitle = "Force overwrite",
        Heading = $"Overwrite {Count(paths.Count, "file")} that changed in {folderName}?",
        Message = $"{(paths.Count == 1 ? "This file" : "These files")} changed in {folderName} after the session started. " +
                  $"Applying {(paths.Count == 1 ? "it replaces that change" : "them replaces those changes")} with the session's; " +
                  "Zensavex keeps a backup until you discard the session.",
        Items = paths,
        FooterNote = "Nothing is written until you apply the files.",
        ConfirmLabel = "Force overwrite",
        IsDestructive = true,
        ConfirmOnEnter = false
    };

    /// <inheritdoc />
    public Task<bool> ConfirmFolderRecoveryActionAsync(FolderRecoveryActionPrompt prompt) =>
        ShowAsync(BuildFolderRecoveryAction(prompt));

    /// <summary>
    /// Builds a different prompt for each recovery action, and any action without a case throws, so
    /// a new action value fails loudly instead of showing an empty prompt.
    /// </summary>
    internal static ConfirmDialogViewModel BuildFolderRecoveryAction(FolderRecoveryActionPrompt prompt)
    {
        // Read once because the folder name appears in most headings and facts below.
        var folder = prompt.FolderName;
        // A null ChangedPaths is treated as empty, so Items and the changed-files count never see
        // null.
        var changed = prompt.ChangedPaths ?? Array.Empty<string>();
        // Clamped at zero: with Total 5 and Done 2 pending is 3, and if Done exceeds Total pending
        // is 0 rather than negative.
        var pending = Math.Max(0, prompt.Total - prompt.Done);
        // Assigned in every case of the switch; the default throws, so it is always set when the
        // switch ends.
        ConfirmDialogViewModel viewModel;
        // Each case builds its own view model and appends its facts, then breaks to the shared
        // return.
        switch (prompt.Action)
        {
            // Rolling back restores files from the backups; destructive because files written
            // after the stop are put back as well.
            case FolderSessionRecoveryAction.RollBack:
                // Items lists the files changed after the stop, the same list the first fact
                // counts.
                viewModel = new ConfirmDialogViewModel
                {
                    WindowTitle = "Roll back",
                    Heading = $"Roll back the files applied to {folder}?",
                    Message = $"Zensavex puts every file the unfinished apply changed in {folder} back as it was, from the backups it kept.",
                    Items = changed,
                    ConfirmLabel = "Roll back",
                    IsDestructive = true,
                    ConfirmOnEnter = false
                };
                // No changed files means no warning; with 2 the text reads "2 files changed in …
                // after Zensavex stopped are put back too".
                if (changed.Count > 0)
                {
                    // Amber because those later changes may not have come from the session.
                    viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert,
                        $"{Count(changed.Count, "file")} changed in {folder} after Zensavex stopped " +
                        $"{(changed.Count == 1 ? "is" : "are")} put back too"));
                }

                // Nothing was written yet when Done is 0, so there is nothing to undo and no fact.
                if (prompt.Done > 0)
                {
                    // With Done 2 and Total 5: "2 of 5 changes already written are undone".
                    viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.RotateCcw,
                        $"{prompt.Done} of {Count(prompt.Total, "change")} already written {(prompt.Done == 1 ? "is" : "are")} undone"));
                }

                // Added in every rollback, after any warnings, to say the session's changes remain
                // available.
                viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck,
                    "The session keeps its changes: you can apply them again"));
                // Leaves the switch with the rollback view model.
                break;
            // Finishing writes the remaining changes; destructive for the same reason as a normal
            // apply.
            case FolderSessionRecoveryAction.FinishApplying:
                // No Items here: only counts appear, through the facts.
                viewModel = new ConfirmDialogViewModel
                {
                    WindowTitle = "Finish applying",
                    Heading = $"Finish applying files to {folder}?",
                    Message = "Files are copied over the originals — nothing is merged.",
                    ConfirmLabel = "Finish applying",
                    // They land in a folder Zensavex does not own, outside any isolation.
                    IsDestructive = true,
                    ConfirmOnEnter = false
                };
                // A Total of 0 leaves out the progress line instead of reading "0 of 0 changes".
                if (prompt.Total > 0)
                {
                    // With Done 2 and Total 5: "2 of 5 changes were written before Zensavex
                    // stopped".
                    viewModel.Facts.Add(new ConfirmFact(NavTone.Green, LucideIconKind.CircleCheck,
                        $"{prompt.Done} of {Count(prompt.Total, "change")} {(prompt.Done == 1 ? "was" : "were")} written before Zensavex stopped"));
                }

                // Uses the clamped pending count, so a Done above Total adds no fact.
                if (pending > 0)
                {
                    // With pending 3 the text reads "The other 3 changes are written over the
                    // files in …", red because it overwrites files.
                    viewModel.Facts.Add(new ConfirmFact(NavTone.Red, LucideIconKind.PenLine,
                        $"The other {Count(pending, "change")} {(pending == 1 ? "is" : "are")} written over the files in {folder} now"));
                }

                // Same backup note as the mark-as-fixed case, added last.
                viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck,
                    "Backups of what the apply replaced stay until you discard the session"));
                // Leaves the switch with the finish view model.
                break;
            // Not destructive: nothing is written or restored, recovery just stops.
            case FolderSessionRecoveryAction.MarkAsFixed:
                // No Items and no counts; the folder name alone says which folder may be left
                // half-updated.
                viewModel = new ConfirmDialogViewModel
                {
                    WindowTitle = "Mark as fixed",
                    Heading = $"Leave {folder} as it is now?",
                    Message = "Zensavex stops recovering the unfinished apply and goes back to the session's review. Nothing is finished or put back.",
                    ConfirmLabel = "Mark as fixed",
                    ConfirmOnEnter = false
                };
                // Amber, because the folder may hold a mix of old and new files.
                viewModel.Facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert,
                    $"{folder} may still be partly updated"));
                // Same backup note as the finish case.
                viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck,
                    "Backups of what the apply replaced stay until you discard the session"));
                // Leaves the switch with the mark-as-fixed view model.
                break;
            // For unreadable records: the heading uses SessionName and Detail shows prompt.Detail.
            case FolderSessionRecoveryAction.Forget:
                // Not destructive; the message says nothing on disk is deleted.
                viewModel = new ConfirmDialogViewModel
                {
                    WindowTitle = "Forget session",
                    Heading = $"Forget {prompt.SessionName}?",
                    Message = "Zensavex can't read this session's records, so all it can do is stop listing it. Nothing is deleted: its files and its repository workspaces stay on disk.",
                    Detail = prompt.Detail,
                    ConfirmLabel = "Forget session",
                    ConfirmOnEnter = false
                };
                // The single fact repeats that the target folder is untouched.
                viewModel.Facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, $"{folder} itself is not changed"));
                // Leaves the switch with the forget view model.
                break;
            // Any other action value, including one added later, reaches this throw.
            default:
                // The action is passed as the actual value so the exception shows which action had
                // no prompt.
                throw new ArgumentOutOfRangeException(nameof(prompt), prompt.Action, "This recovery action asks nothing.");
        }

        // Reached only from the four cases above, each of which has set viewModel.
        return viewModel;
    }

    /// <inheritdoc />
    public Task<bool> ConfirmOpenFolderRecoveryAsync(FolderRecoveryOffer offer) =>
        ShowAsync(BuildOpenFolderRecovery(offer));

    /// <summary>
    /// One session gets a specific heading and message; several get a summary with their names in
    /// Items.
    /// </summary>
    internal static ConfirmDialogViewModel BuildOpenFolderRecovery(FolderRecoveryOffer offer)
    {
        // Read once for heading, messages and button.
        var folder = offer.FolderName;
        // Zero names also count as single, so an empty list still builds the single-session form.
        var single = offer.SessionNames.Count <= 1;
        // With no names the message falls back to "a session" instead of an empty name.
        var name = offer.SessionNames.FirstOrDefault() ?? "a session";
        // The Kind switch applies only to the single form; a kind other than Apply or Preparation
        // gets the unreadable-records text.
        return new ConfirmDialogViewModel
        {
            WindowTitle = "Folder session",
            Heading = single ? $"Finish what Zensavex was doing in {folder}?" : $"{offer.SessionNames.Count} folder sessions need your attention",
            Message = single
                ? offer.Kind switch
                {
                    FolderSessionRecoveryKind.Apply => $"Zensavex stopped while applying files from {name} to {folder}. Open the folder to finish applying or roll back; backups are kept.",
                    FolderSessionRecoveryKind.Preparation => $"Zensavex stopped while preparing {name} and couldn't undo everything it had made. Nothing in {folder} changed.",
                    _ => $"Zensavex can't read the records of {name}. Nothing is deleted automatically."
                }
                : "Zensavex stopped in the middle of something in each of them. Nothing is deleted automatically.",
            Items = single ? Array.Empty<string>() : offer.SessionNames,
            CancelLabel = "Later",
            ConfirmLabel = $"Open {folder}",
            ConfirmOnEnter = false,
            Facts =
            {
                new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck, "Nothing changes until you choose what to do")
            }
        };
    }

    /// <summary>
    /// Gets the last segment of a path, ignoring a trailing separator.
    /// </summary>
    private static string LeafName(string path)
    {
        // Without this trim, "/src/app/" would have an empty file name.
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        // For "/src/app" this returns "app".
        var name = Path.GetFileName(trimmed);
        // A root such as "/" or "C:\" has no file name after trimming, so the trimmed path itself
        // is shown.
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    /// <summary>
    /// A short day in the given zone.
    /// </summary>
    private static string Day(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The time only, without the day the caller has already said.
    /// </summary>
    private static string Time(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public Task<bool> ConfirmDeleteSkillAsync(SkillDeletePrompt prompt, Func<CancellationToken, Task<SkillDeleteImpact>>? loadImpact) =>
        ShowAsync(BuildDeleteSkill(prompt, loadImpact, OperatingSystem.IsWindows()));

    /// <summary>
    /// loadImpact is optional: when null no git check runs and the facts are composed at once as
    /// NotChecked.
    /// </summary>
    internal static ConfirmDialogViewModel BuildDeleteSkill(
        SkillDeletePrompt prompt, Func<CancellationToken, Task<SkillDeleteImpact>>? loadImpact, bool isWindows)
    {
        // Each host names its own trash, this is what the action does rather than a cross-platform guess.
        var trash = FileManagerLabels.TrashNameFor(isWindows);
        // A link removes only the link: no Items, no footer, and its own title, heading and
        // button; otherwise the other entry paths are listed and the trash is named.
        var viewModel = new ConfirmDialogViewModel
        {
            WindowTitle = prompt.IsLink ? "Remove link" : prompt.IsLegacyCommand ? "Delete command" : "Delete skill",
            Heading = prompt.IsLink ? $"Remove the link {prompt.Name}?" : $"Move {prompt.Name} to the {trash}?",
            IdentityText = prompt.Name,
            IdentityMono = prompt.EntryPath,
            IdentityIcon = prompt.HarnessIcon,
            Message = prompt.IsLink ? "Zensavex removes only the link. Nothing it points to is deleted." : $"Zensavex moves it to the {trash}.",
            Items = prompt.IsLink ? Array.Empty<string>() : prompt.OtherEntryPaths,
            FooterNote = prompt.IsLink ? null : $"You can put it back from the {trash}.",
            ConfirmLabel = prompt.IsLink ? "Remove link" : $"Move to {trash}",
            IsDestructive = true,
            LoadingText = loadImpact == null ? null : "Checking git…"
        };
        // Git is asked only when there is a candidate workspace to check.
        if (loadImpact != null)
        {
            // Installed only when there is a check to run, so a prompt without one never has a
            // Loader.
            viewModel.Loader = async (dialog, cancellationToken) =>
            {
                // Assigned on both the success and the failure path before composing facts.
                SkillDeleteImpact impact;
                // Only non-cancellation exceptions fall back to Failed; a cancelled check
                // propagates out of the Loader.
                try
                {
                    // The dialog's token reaches the git check, so closing the dialog can stop it.
                    impact = await loadImpact(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Failed keeps the possible loss, so a broken git process is never reported as clean.
                    impact = SkillDeleteImpact.Failed;
                }
                // A cancel after a successful check still stops before the facts are replaced on a
                // dismissed dialog.
                cancellationToken.ThrowIfCancellationRequested();
                // The look was already read by key, so swapping the facts is enough, the loader is not run a second time.
                dialog.ReplaceFacts(SkillDeleteFacts.Compose(prompt, impact));
            };
        }
        else
        {
            // NotChecked is a separate result from Failed: the facts say no check ran, not that
            // one failed.
            viewModel.ReplaceFacts(SkillDeleteFacts.Compose(prompt, SkillDeleteImpact.NotChecked));
        }

        // Returns the view model with either a Loader or facts already set, never both.
        return viewModel;
    }

    /// <inheritdoc />
    public async Task<CatalogConfirmChoice?> ConfirmCatalogActionAsync(CatalogConfirmPrompt prompt)
    {
        // Like the archive prompt, cancel returns (false, false) instead of null, so the caller
        // always gets a value.
        var viewModel = BuildCatalogAction(prompt);
        return await ShowAsync(viewModel) ? new CatalogConfirmChoice(true, viewModel.IsChecked) : new CatalogConfirmChoice(false, false);
    }

    // Every string on CatalogConfirmPrompt comes from the service, so this assigns the whole prompt rather than
    // rebuilding it from a narrower type: adding a member there cannot silently fall out of the dialog.
    internal static ConfirmDialogViewModel BuildCatalogAction(CatalogConfirmPrompt prompt)
    {
        // DetailCaption is set only when there is a command, so a null command leaves both detail
        // fields empty.
        var viewModel = new ConfirmDialogViewModel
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
            // Enter must not take it by reflex.
            ConfirmOnEnter = false
        };
        // Facts are taken from the prompt as given, with nothing added here.
        viewModel.ReplaceFacts(prompt.Facts);
        // Set after construction, so the checkbox starts in the state the prompt asks for.
        viewModel.IsChecked = prompt.CheckboxDefault;
        // Returns the view model with text, facts and checkbox state all from the prompt.
        return viewModel;
    }

    /// <summary>
    /// Adds a plain "s" for every count except 1: Count(0, "file") is "0 files" and Count(2,
    /// "workspace folder") is "2 workspace folders".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}
