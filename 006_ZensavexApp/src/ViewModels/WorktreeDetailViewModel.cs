using System;
using System.Collections.Immutable;
using System.Linq;
using Avalonia.Threading;
using Zensavex.Application;
using Zensavex.Application.Dto;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>Request for the entry-detail popover to reword one log commit.</summary>
public sealed record RewordRequest(string Sha, int CommitCount);

/// <summary>Request for the entry-detail popover to cherry-pick one log commit.</summary>
public sealed record CherryPickRequest(string Sha, bool ChooseTarget);

/// <summary>Payload for <see cref="IBranchesFacade.CreatePullRequestRequested"/> — everything the
/// status-strip picker resolves (account, draft title/body, target branch) together with the
/// transition's own context (which worktree the branch lives in, and the note to show when its
/// upstream already exists).</summary>
public sealed record CreatePrRequestedEventArgs(
    IntegrationAccountListItem Account,
    string HeadBranch,
    string DefaultBaseBranch,
    string Title,
    string Body,
    string HarnessKind,
    string WorktreePath,
    Guid WorktreeId,
    string BaseBranchNote = null);

/// <summary>The create-PR draft's preferred target plus the current upstream state note.
/// The popover resolves and validates the remote base from this before opening the create sheet.</summary>
public sealed record PullRequestBaseChoice(string Branch, string Note = null);
