/*
 * Declares two private records nested in the main window view model: one pairs a folder recovery
 * prompt with its folder and session ids, and the other carries a workspace row with its id, path,
 * optional harness kind and a string callback.
 */
using System.IO;
using System.Threading.Channels;

using Avalonia.Threading;

using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Domain.Dto;

using CommunityToolkit.Mvvm.Input;

using Microsoft.Data.Sqlite;

using Avalonia.Platform;
using Avalonia.Platform.Storage;


using Zensavex.App.Services;

using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    /// <summary>
    /// Keeps the folder and session ids next to the prompt, so both stay available alongside it.
    /// </summary>
    private sealed record FolderRecoveryStartupOffer(
        FolderRecoveryOffer Prompt,
        Guid FolderId,
        Guid SessionId);

    private sealed record TitleBackfillCandidate(
        WorkspaceRowViewModel Row,
        Guid Id,
        string Path,
        string? HarnessKind,
        Action<string> Record)
    {
        /// <summary>
        /// Only worktree and standalone session rows expose AgentTitle; any other row type gives
        /// null.
        /// </summary>
        public string? CurrentTitle => Row switch
        {
            WorktreeNodeViewModel worktree => worktree.AgentTitle,
            StandaloneSessionNodeViewModel session => session.AgentTitle,
            _ => null
        };
    }


    }
