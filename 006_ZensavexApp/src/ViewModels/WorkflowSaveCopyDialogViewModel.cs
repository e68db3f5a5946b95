using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The smallest dialog in the app: a name and a button. It says what happens
/// to the file on disk, because the conflict dialog above it has just been
/// asking that question and a copy is the answer that leaves the disk alone,
/// so the writer must not have to work out which half of the choice they
/// took or wonder whether Overwrite rode along. The file preview is the
/// same name slug the library will really mint, so the name the writer
/// types is exactly the file that appears.
/// </summary>
public sealed partial class WorkflowSaveCopyDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Mints the file preview from the name. Null leaves the preview empty,
    /// for a caller that has no library to ask.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;

    /// <summary>
    /// Writes the copy, supplied by whoever raised the dialog. Takes the name
    /// the writer typed; returns the new id, or the reason nothing was created.
    /// </summary>
    private readonly Func<string, Task<WorkflowCreationResult>> _save;

    /// <summary>
    /// The writer's name for the copy; prefilled with the original's name so
    /// the common case is one keystroke or none.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private string name;

    /// <summary>
    /// The file the name will write, so the writer sees exactly what lands
    /// on disk before they press the button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilePreview))]
    private string fileName;

    /// <summary>
    /// Why the copy was refused, shown in place of the file preview. Null
    /// until a save has been refused.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRefusal))]
    private string? refusal;

    /// <summary>
    /// True while the copy is being written.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool isSaving;

    /// <summary>
    /// The file line under the name. Shows a dash while there is no file
    /// name to preview.
    /// </summary>
    public string FilePreview =>
        FileName.Length != 0 ? "File: " + FileName : "File: —";

    /// <summary>
    /// True when a save was refused, so the dialog can show the reason.
    /// </summary>
    public bool HasRefusal => !string.IsNullOrEmpty(Refusal);

    /// <summary>
    /// Hands control back to the window, which owns the ShowDialogAsync
    /// result. True means a copy was written.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// The id the copy was written under, read by whoever raised the dialog
    /// when it needs to open or select it. Null when nothing was written.
    /// </summary>
    public string? CreatedId { get; private set; }

    public bool CanSave => !IsSaving && !string.IsNullOrWhiteSpace(Name);

    public WorkflowSaveCopyDialogViewModel(
        IServiceScopeFactory? scopeFactory,
        string? suggestedName,
        string? note,
        Func<string, Task<WorkflowCreationResult>> save)
    {
        _scopeFactory = scopeFactory;
        _save = save;
        // A null note falls back to the Save as copy wording.
        Note = note ?? "Your version becomes a new workflow. The file on disk is left as it is.";
        // suggestedName may be null here; CanSave treats a null name as blank, so Save stays
        // disabled until something is typed.
        name = suggestedName!;
        fileName = Preview(suggestedName);
    }

    /// <summary>
    /// The line that says what happens to the file on disk. Defaults to the
    /// Save as copy answer; a caller may supply its own.
    /// </summary>
    public string Note { get; }

    partial void OnNameChanged(string value)
    {
        FileName = Preview(value);
        // Editing the name clears an earlier refusal, since the reason applied to the old name.
        Refusal = null;
    }

    private string Preview(string? value)
    {
        // A blank name or no scope factory gives an empty preview, which FilePreview shows as a
        // dash.
        if (string.IsNullOrWhiteSpace(value) || _scopeFactory is null)
            return string.Empty;

        try
        {
            // A fresh scope per keystroke, disposed at once, so the library resolved for a preview
            // is never held by the dialog.
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetService<IWorkflowLibrary>();
            // Trimmed here as SaveAsync trims, so the preview matches the id the save will mint; a
            // missing library gives an empty preview.
            return library is null ? string.Empty : library.SuggestId(value.Trim()) + ".workflow.yaml";
        }
        catch (System.Exception)
        {
            // A preview is only a hint, so any failure while asking the library blanks it rather
            // than breaking typing.
            return string.Empty;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Rechecked because the method can be reached while a save is already running or the name
        // is blank.
        if (!CanSave)
            return;

        // Setting IsSaving disables Save through CanSave, so a second press cannot start a second
        // write.
        IsSaving = true;
        Refusal = null;
        try
        {
            WorkflowCreationResult result;
            try
            {
                result = await _save(Name.Trim());
            }
            catch (System.Exception)
            {
                // A throw must land somewhere the writer can read instead of
                // silently locking the button in "Saving".
                result = WorkflowCreationResult.Refused("Zensavex could not write the copy. Nothing was created.");
            }

            // The callback reports a refusal instead of throwing; the dialog
            // stays open and says why.
            if (result.Id is { } id)
            {
                // CreatedId is set before the close callback so the caller can read it on close.
                CreatedId = id;
                RequestClose?.Invoke(true);
            }
            else
            {
                // A result with neither an id nor a reason still shows a message, so HasRefusal
                // turns true.
                Refusal = result.Refusal ?? "Nothing was created.";
            }
        }
        finally
        {
            // Reset in finally so the button never stays stuck in Saving, whatever the outcome.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
