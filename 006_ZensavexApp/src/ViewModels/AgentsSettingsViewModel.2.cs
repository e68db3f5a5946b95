/*
 * Groups the workspace settings and status integration settings under one agents settings page,
 * holding both given instances unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public sealed class AgentsSettingsViewModel : ViewModelBase
{
    public AgentsSettingsViewModel(WorkspacesSettingsViewModel workspaces, StatusIntegrationsSettingsViewModel status)
    {
        Workspaces = workspaces;
        Status = status;
    }

    public WorkspacesSettingsViewModel Workspaces { get; }
    public StatusIntegrationsSettingsViewModel Status { get; }
}
