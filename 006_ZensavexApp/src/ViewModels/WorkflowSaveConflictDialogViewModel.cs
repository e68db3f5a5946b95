using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The prompt raised when the writer asks to save a canvas whose file
/// changed on disk after it was opened. It is a choice, not an
/// explanation, so it names the decision and what each option costs.
/// </summary>
public sealed partial class WorkflowSaveConflictDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The workflow's name as it stands in the library.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The file that is in the way.
    /// </summary>
    public string FileName { get; }

    public string Heading => "Save over the version on disk?";

    /// <summary>
    /// The three possibilities and their costs, in reading order. Each line
    /// carries the colour that tells the reader how serious it is before
    /// they risk anything: amber is what they cannot see on the disk, blue
    /// is recoverable.
    /// </summary>
    public IReadOnlyList<ConfirmFact> Facts { get; }

    /// <summary>
    /// The writer's decision, read by whoever raised the dialog. Set before
    /// <see cref="RequestClose"/> fires.
    /// </summary>
    public WorkflowConflictChoice Choice { get; private set; }

    /// <summary>
    /// Hands control back to the window. True closes with a decision, false
    /// closes leaving everything as it was.
    /// </summary>
    public System.Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Takes the display name and the workflow id; the id is only used to name the file.
    /// </summary>
    public WorkflowSaveConflictDialogViewModel(string name, string id)
    {
        Name = name;
        // The file name is built from the id, not the display name: an id of "daily-report" shows
        // as "daily-report.workflow.yaml".
        FileName = id + ".workflow.yaml";

        // Order matters: the amber fact about what Overwrite loses comes first, then the two
        // recoverable options.
        Facts =
        [
            new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert,
                "The file on disk changed since you opened it. Overwrite replaces that version with yours."),
            new ConfirmFact(NavTone.Blue, LucideIconKind.RefreshCw,
                "Reload opens the version on disk; your edits stay one undo step back."),
            new ConfirmFact(NavTone.Blue, LucideIconKind.Copy,
                "Save as copy keeps both: your version becomes a new workflow.")
        ];
    }

    [RelayCommand]
    private void Overwrite() => Choose(WorkflowConflictChoice.Overwrite);

    [RelayCommand]
    private void Reload() => Choose(WorkflowConflictChoice.Reload);

    [RelayCommand]
    private void SaveAsCopy() => Choose(WorkflowConflictChoice.SaveAsCopy);

    [RelayCommand]
    private void KeepEditing() => Choose(WorkflowConflictChoice.KeepEditing);

    private void Choose(WorkflowConflictChoice choice)
    {
        // Choice is assigned before the close callback runs, so a caller reading it from inside
        // RequestClose already sees the decision.
        Choice = choice;
        // Keep editing is the one choice that closes with false, so the caller leaves the canvas
        // and the file as they were; every other choice closes with true and Choice tells the
        // caller which.
        RequestClose?.Invoke(choice != WorkflowConflictChoice.KeepEditing);
    }
}
