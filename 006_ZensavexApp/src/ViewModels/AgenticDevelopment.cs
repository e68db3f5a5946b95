/*
 * Declares the enums the activity views use to pick tabs, panes and chip axes, to describe inbox
 * rows, their categories and primary actions, attention kinds and tones, and to classify diff
 * lines, word changes, merge-conflict choices and expand directions.
 */
using Zensavex.Domain;

namespace Zensavex.App.ViewModels;

public enum ActivityTab
{
    Inbox,
    Repositories,
    RepositoryPage,
    Workspace,
    Reviews,
    Git,
    Skills,
    FolderPage,
    Automation
}

public enum WorkspaceTab
{
    Ai,
    Git,
    Skills,
    Document
}

/// <summary>
/// Plain axes such as Model and Effort sit beside axes prefixed Codex, OpenCode and Antigravity, so
/// each prefix keeps its own settings apart from the unprefixed ones.
/// </summary>
public enum ChipAxis
{
    Model,
    Effort,
    PermissionMode,
    ClaudeProfile,
    Branch,
    CodexModel,
    CodexEffort,
    CodexSandbox,
    CodexApproval,
    CodexPermissions,
    WorkIn,
    OpenCodeModel,
    OpenCodeAgent,
    AntigravityModel,
    AntigravityEffort,
    AntigravityMode,
    Project
}

public enum AddRepositoryTab
{
    Provider,
    Local,
    CloneUrl
}

public enum AddRepositoryOpening
{
    Auto,
    CloneUrl
}

public enum InboxCategory
{
    Ai,
    Pr,
    Task,
    // A row with no category (read by InboxRowViewModel.IsTriageable).
    Unspecified
}

public enum InboxTab
{
    All,
    Ai,
    Pr,
    Tasks
}

public enum InboxPane
{
    Inbox,
    Snoozed,
    Archive
}

public enum InboxPrimaryAction
{
    OpenWorkspace,
    StartWorkspace,
    MergePr,
    ReopenPr,
    OpenUrl,
    OpenChecks,
    OpenRun
}

public enum InboxRowKind
{
    ReviewRequested,
    ChangesRequested,
    Approved,
    NewComments,
    Mention,
    CheckFailed,
    PostMergeCheckFailed,
    CheckRecovered,
    Merged,
    Closed,
    AgentWaiting,
    AgentFinished,
    Assigned,
    TaskPlaceholder,
    TaskClosed,
    AgentFailed,
    RunFinished,
    RunFailed,
    CallbackFailed
}

public enum AttentionKind
{
    AgentWaiting,
    AgentDone,
    Conflict,
    Diverged,
    Unpushed,
    PathMissing,
    AgentFailed
}

public enum ExplorerSection
{
    Skills,
    McpServers,
    Catalog
}

public enum BranchPickerTab
{
    Branches,
    PullRequests
}

public enum AccountPanel
{
    None,
    Filters,
    TaskStatus
}

/// <summary>
/// None is zero, so a default-initialised aggregate reads as no checks rather than as pending.
/// </summary>
public enum PrChecksAggregate
{
    None,
    Pending,
    Success,
    Failure
}

public enum NavTone
{
    Accent,
    Amber,
    Red,
    Green,
    Blue,
    Muted,
    Violet,
    Orange,
    Slate,
    Warm,
    Grey
}

public enum DiffLineKind
{
    Context,
    Added,
    Removed,
    Hunk,
    Meta,
    Expander
}

public enum WordChange
{
    Unchanged,
    Added,
    Removed
}

/// <summary>
/// Unresolved is the first member, so it is the value a default ConflictChoice takes.
/// </summary>
public enum ConflictChoice
{
    Unresolved,
    Ours,
    Theirs,
    Both
}

public enum DiffExpandDirection
{
    Up,
    Down,
    All
}
