using System.Collections.Generic;
using System.Linq;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The settings navigation's rows, in the order they stand, so they can never be ranked
/// differently in two places.
/// </summary>
public sealed class SettingsNavRows
{
    /// <summary>The Account section's row, where the account's own standing is shown in full.</summary>
    public SettingsNavRow Account { get; } = new(SettingsPane.Account, "Zensavex account");

    public SettingsNavRow Agents { get; } = new(SettingsPane.Agents, "Agents");

    /// <summary>
    /// The Accounts row opens the Integrations pane; its label and pane name differ.
    /// </summary>
    public SettingsNavRow Accounts { get; } = new(SettingsPane.Integrations, "Accounts");

    public SettingsNavRow Git { get; } = new(SettingsPane.Git, "Git");

    public SettingsNavRow Workspaces { get; } = new(SettingsPane.Workspaces, "Workspaces");

    public SettingsNavRow Notifications { get; } = new(SettingsPane.Notifications, "Notifications");

    public SettingsNavRow General { get; } = new(SettingsPane.General, "General");

    public SettingsNavRow Automation { get; } = new(SettingsPane.Automation, "Automation");

    /// <summary>The About row, in the last position the order gives it.</summary>
    public SettingsNavRow About { get; }

    /// <summary>Every row, in navigation order.</summary>
    public IReadOnlyList<SettingsNavRow> All { get; }

    /// <summary>Creates the rows, with About's label built by the caller.</summary>
    public SettingsNavRows(string aboutLabel)
    {
        About = new SettingsNavRow(SettingsPane.About, aboutLabel);

        // This order is the navigation order; About stays last and the indexer returns the first
        // row whose pane matches.
        All = [Account, Agents, Accounts, Git, Workspaces, Notifications, General, Automation, About];
    }

    /// <summary>Looks a row up by the section it opens.</summary>
    public SettingsNavRow this[SettingsPane pane] => All.First(row => row.Pane == pane);
}
