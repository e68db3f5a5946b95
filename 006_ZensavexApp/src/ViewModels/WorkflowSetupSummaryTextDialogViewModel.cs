using System;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The history summary exactly as it would be sent, before anything leaves the computer.
/// </summary>
public sealed partial class WorkflowSetupSummaryTextDialogViewModel : ViewModelBase
{
    public WorkflowSetupSummaryTextDialogViewModel(string agentName, string text)
    {
        // A blank or whitespace agent name falls back to "your agent", so the heading never has a
        // gap.
        Heading = "The summary " + (string.IsNullOrWhiteSpace(agentName) ? "your agent" : agentName) + " would get";
        // A null text shows as an empty body rather than failing the dialog.
        Text = text ?? "";
    }

    public string Heading { get; }

    public string Text { get; }

    public string Note => "Exactly this text is sent, along with setup context. Nothing has been sent yet.";

    public Action? RequestClose { get; set; }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}

/// <summary>
/// Complete text shown read-only and copyable: the workflow's YAML once the draft becomes
/// its file, and the history summary once it has left on Send.
/// </summary>
public sealed partial class WorkflowSetupTextDialogViewModel : ViewModelBase
{
    public WorkflowSetupTextDialogViewModel(string windowTitle, string heading, string note, string text)
    {
        // Every argument is normalised to an empty string, so the view never has to guard against
        // null.
        WindowTitle = windowTitle ?? "";
        Heading = heading ?? "";
        Note = note ?? "";
        Text = text ?? "";
    }

    public static WorkflowSetupTextDialogViewModel ForYaml(string? draftName, string yaml)
        => new("Workflow YAML",
            string.IsNullOrWhiteSpace(draftName) ? "The draft's YAML" : $"“{draftName.Trim()}” as YAML",
            "Read only — you can edit the workflow on the canvas after saving.",
            yaml);

    /// <summary>
    /// Unlike the summary text dialog, this takes the agent name as given, with no fallback for a
    /// blank one.
    /// </summary>
    public static WorkflowSetupTextDialogViewModel ForSentSummary(string agentName, string summary)
        => new("History summary for " + agentName,
            "The summary " + agentName + " got",
            "Exactly this text was sent, along with the setup's own instructions. Zensavex keeps it only until it quits.",
            summary);

    public string WindowTitle { get; }

    public string Heading { get; }

    public string Note { get; }

    public string Text { get; }

    public Action? RequestClose { get; set; }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
