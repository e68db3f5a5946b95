/*
 * Reacts to changes in the selected activity tab and in two session-visibility flags by updating
 * dependent view models. On a tab change it marks a screen as chosen, syncs the AI panel and
 * sidebar, and starts the matching tab's activation without awaiting it. Automation is told it is
 * hidden for every tab except its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Domain;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    partial void OnSelectedActivityTabChanged(ActivityTab value)
    {
        _screenChosenSinceLaunch = true;
        if (AiPanel != null)
        {
            AiPanel.IsWorkspaceScreenShown = value == ActivityTab.Workspace;
        }

        UpdateSidebarHighlights();
        UpdateInboxOnScreen();
        if (value != ActivityTab.Workspace)
        {
            Onboarding.CloseTypeAndEnter();
        }

        if (value == ActivityTab.Repositories)
        {
            // Activation is started and the task discarded, so switching tabs does not wait for
            // it.
            _ = Dashboard.ActivateAsync();
        }

        if (value == ActivityTab.Skills)
        {
            _ = Skills.ActivateAsync();
        }

        if (value == ActivityTab.Automation)
        {
            _automationProbedAt = DateTime.UtcNow;
            _ = Automation.ActivateAsync();
            // Returning here skips NotifyHidden below, which runs for every other tab.
            return;
        }

        Automation.NotifyHidden();
    }


    partial void OnIsolatedFolderSessionsChanged(bool value) => ApplyIsolatedFolderSessionsVisibility();


    partial void OnShowAllStandaloneSessionsChanged(bool value) => SyncStandaloneSessionRows();


}
