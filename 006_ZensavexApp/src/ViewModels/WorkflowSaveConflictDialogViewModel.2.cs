using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the person decides when a file arrived changed while they were editing it. Overwrite
/// replaces what is on disk. Reload discards the edit and opens the disk version. Save as copy
/// leaves both: the disk file stays and the edit becomes a new workflow.
/// </summary>
public sealed partial class WorkflowSaveConflictDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The three facts are fixed text; only the name and file name vary per workflow.
    /// </summary>
    public WorkflowSaveConflictDialogViewModel(string name, string id)
    {
        Name = name;
        // The id arrives without extension; "build-site" shows as "build-site.workflow.yaml".
        FileName = id + ".workflow.yaml";
        Facts =
        [
            new ConfirmFact(NavTone.Amber, Lucide.Avalonia.LucideIconKind.TriangleAlert,
                "The file on disk changed since you opened it. Overwrite replaces that version with yours."),
            new ConfirmFact(NavTone.Blue, Lucide.Avalonia.LucideIconKind.RotateCcw,
                "Reload opens the version on disk; your edits stay one undo step back."),
            new ConfirmFact(NavTone.Blue, Lucide.Avalonia.LucideIconKind.CopyPlus,
                "Save as copy keeps both: your version becomes a new workflow."),
        ];
    }

    public string Name { get; }

    public string FileName { get; }

    public string Heading => "Save over the version on disk?";

    public IReadOnlyList<ConfirmFact> Facts { get; }

    public WorkflowConflictChoice Choice { get; private set; }

    /// <summary>Set by the dialog host. <c>true</c> when a choice closed it, <c>false</c> on cancel.</summary>
    public Action<bool>? RequestClose { get; set; }

    [RelayCommand]
    private void Overwrite() => Choose(WorkflowConflictChoice.Overwrite);

    [RelayCommand]
    private void Reload() => Choose(WorkflowConflictChoice.Reload);

    [RelayCommand]
    private void SaveAsCopy() => Choose(WorkflowConflictChoice.SaveAsCopy);

    [RelayCommand]
    private void KeepEditing() => Choose(WorkflowConflictChoice.KeepEditing);

    /// <summary>
    /// Every command funnels here so Choice is set before the host reads it on close.
    /// </summary>
    private void Choose(WorkflowConflictChoice choice)
    {
        Choice = choice;
        // Keep editing reports false, the same as cancel, so the host treats it as nothing chosen.
        RequestClose?.Invoke(choice != WorkflowConflictChoice.KeepEditing);
    }
}
