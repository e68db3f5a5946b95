namespace Zensavex.App.ViewModels;

/// <summary>
/// The Workspaces page: per workspace default preferences and the advanced
/// workspace creation behaviour.
/// </summary>
public sealed class WorkspacePreferencesSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Both settings models are passed in and shown as they are, with no extra state of this page's
    /// own.
    /// </summary>
    public WorkspacePreferencesSettingsViewModel(
        WorkspacesSettingsViewModel defaults,
        ExperimentalSettingsViewModel creation)
    {
        Defaults = defaults;
        Creation = creation;
    }

    public WorkspacesSettingsViewModel Defaults { get; }

    public ExperimentalSettingsViewModel Creation { get; }
}
