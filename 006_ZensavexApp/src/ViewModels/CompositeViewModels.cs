using System.Runtime.CompilerServices;
using Zensavex.App.FolderSessions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Computers;
using Zensavex.App.Git;
using Zensavex.App.Services;
using Zensavex.App.Terminal;
using Zensavex.App.Terminal.Shell;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Dto.Inbox;
using Zensavex.Application.Dto.Providers;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Serilog;

namespace Zensavex.App.ViewModels;
/// <summary>How a merge-conflict hunk is resolved.</summary>
public enum ConflictChoice { Unresolved, Ours, Theirs, Both }
/// <summary>
/// Result of trying to launch a folder session. Cancelled is kept apart from Failed, so a user
/// cancel is not reported as an error.
/// </summary>
public enum FolderSessionLaunchOutcomeKind
{
    Created,
    Cancelled,
    Failed
}

/// <summary>
/// Top-level activity areas of the main window.
/// </summary>
public enum ActivityTab
{
    Inbox, Repositories, RepositoryPage, Workspace, Reviews, Git, Skills, FolderPage, Automation
}

/// <summary>
/// The states a row for an agent can take.
/// </summary>
internal enum AgentRowState { Waiting, Done, Failed }

/// <summary>
/// Reasons a workspace or agent needs the user's attention.
/// </summary>
public enum AttentionKind
{
    AgentWaiting, AgentDone, Conflict, Diverged, Unpushed, PathMissing, AgentFailed
}

public enum BranchPickerTab { Branches, PullRequests }

/// <summary>
/// Each value is one chip in the agent launch bar. Codex and OpenCode have their own model and
/// effort axes because their options differ from the others.
/// </summary>
public enum ChipAxis
{
    Model, Effort, PermissionMode, ClaudeProfile, Branch,
    CodexModel, CodexEffort, CodexSandbox, CodexApproval, CodexPermissions,
    WorkIn, OpenCodeModel, OpenCodeAgent
}

public enum DiffExpandDirection { Up, Down, All }

public enum DiffLineKind { Context, Added, Removed, Hunk, Meta, Expander }

/// <summary>
/// Configuration and Credentials are aliases with the same values as Behavior and Authentication.
/// Both names select the same tab, and a switch cannot list an alias next to the member it equals.
/// </summary>
public enum GitSettingsTab
{
    Identity,
    Behavior,
    Authentication,
    Configuration = Behavior,
    Credentials = Authentication
}

/// <summary>
/// Phases of the health-reminder cycle. Off means no cycle is running.
/// </summary>
public enum HealthPhase { Off, Working, Resting }

/// <summary>
/// A view model raises RequestClose to ask its host window to close. The host sets the delegate, so
/// it is null until one is attached.
/// </summary>
public interface IClosableViewModel
{
    Action? RequestClose { get; set; }
}

public enum InboxCategory { Ai, Pr, Task }

public enum InboxPane { Inbox, Snoozed, Archive }

/// <summary>
/// The one-click action shown on an inbox row.
/// </summary>
public enum InboxPrimaryAction
{
    OpenWorkspace, StartWorkspace, MergePr, ReopenPr, OpenUrl, OpenChecks
}

/// <summary>
/// Kinds of inbox rows. PR events, task events and agent events share this single list.
/// </summary>
public enum InboxRowKind
{
    ReviewRequested, ChangesRequested, Approved, NewComments, Mention,
    CheckFailed, PostMergeCheckFailed, CheckRecovered, Merged, Closed,
    AgentWaiting, AgentFinished, Assigned, TaskPlaceholder, TaskClosed, AgentFailed
}

public enum InboxTab { All, Ai, Pr, Tasks }

/// <summary>
/// Named colour tones for navigation badges and indicators.
/// </summary>
public enum NavTone
{
    Accent, Amber, Red, Green, Blue, Muted, Violet, Orange, Slate, Warm, Grey
}

public enum PrChecksAggregate { None, Pending, Success, Failure }

public enum WordChange { Unchanged, Added, Removed }

public enum WorkflowConflictChoice { KeepEditing, Overwrite, Reload, SaveAsCopy }

/// <summary>
/// Banner states for a workflow file that changed, vanished or cannot be loaded while open in the
/// editor. None hides the banner.
/// </summary>
public enum WorkflowEditorBannerKind
{
    None, ChangedOnDisk, ChangedOnDiskInvalid, Missing, NewerSchema, Link, TooLarge, NotUtf8
}

/// <summary>
/// Visual shape used to draw a workflow node.
/// </summary>
public enum WorkflowNodeShape { Standard, Trigger, Compact, End }

public enum WorkflowStartKind { Blank, Template, Import }

public enum WorkspaceTab { Ai, Git, Skills }
