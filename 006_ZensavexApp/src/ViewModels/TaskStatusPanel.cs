namespace Zensavex.App.ViewModels;

/// <summary>The Automations list on the Task settings page.</summary>
/// <param name="Rows">One row per automation.</param>
public sealed record TaskStatusPanel(IReadOnlyList<TaskAutomationSettingsRow> Rows);
