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
        /// Rows that are neither worktrees nor standalone sessions have no agent title, so they
        /// report null.
        /// </summary>
        public string? CurrentTitle => Row switch
        {
            WorktreeNodeViewModel worktree => worktree.AgentTitle,
            StandaloneSessionNodeViewModel session => session.AgentTitle,
            _ => null
        };
    }

    private async Task ScheduleWorkspaceEnterAsync(WorkspacePropertiesViewModel.ScheduleEnterRequest request)
    {
        try
        {
            // The tab key is captured before the dialog opens, so it names the terminal that was
            // active when the user asked, not whatever is selected once the dialog closes.
            var tabKey = AiPanel?.ActiveTabKeyFor(request.Path);
            if (tabKey is null || _dialogService is null)
                return;

            var dialog = new ScheduleEnterDialogViewModel(request.FiveHourResetsAt);
            var save = await _dialogService.ShowDialogAsync<bool>(dialog);
            // The dialog leaves ResultDueUtc unset when no due time was chosen, so a true result
            // alone is not enough to schedule anything.
            if (!save || dialog.ResultDueUtc is not { } dueUtc)
                return;

            // The dialog is modal for seconds to minutes. Re-check the tab so
            // a selection move during the dialog cannot attach to the wrong PTY.
            if (AiPanel?.LiveTabs.Any(tab => tab.TabKey == tabKey) != true)
            {
                Toasts.Show(
                    "Enter was not scheduled. Start the terminal again and retry.");
                return;
            }

            ScheduledEnters.Schedule(
                request.Path, tabKey, dueUtc, DateTime.UtcNow);
            Toasts.Show(
                $"Enter scheduled for {DateTime.SpecifyKind(dueUtc, DateTimeKind.Utc).ToLocalTime():HH:mm}");
        }
        catch (Exception ex)
        {
            // Failures are logged rather than rethrown because this runs as a fire-and-forget
            // command, where an escaping exception would go unobserved.
            _logger?.LogWarning(ex, "Scheduling Enter failed for {Path}", request.Path);
        }
    }

    }
