using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Names the copy the Setup agent's proposal becomes, warns when that name already exists, and saves
/// through the same path the healthy build uses. The file on disk is never touched.
/// </summary>
public sealed partial class WorkflowSaveCopyDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly Func<string, Task<WorkflowCreationResult>> _save;

    /// <param name="save">
    /// How to keep the copy. Parsing and file work run off the UI thread; the scope passed here is
    /// already disposed once the dialog closes, so the library is resolved per call, never captured.
    /// </param>
    public WorkflowSaveCopyDialogViewModel(IServiceScopeFactory? scopeFactory, string suggestedName, string? note,
        Func<string, Task<WorkflowCreationResult>> save)
    {
        _scopeFactory = scopeFactory;
        _save = save;
        Note = note ?? "Your version becomes a new workflow. The file on disk is left as it is.";
        // Assigns the backing fields directly so OnNameChanged does not run, and Preview is called
        // once, before the dialog is shown.
        name = suggestedName;
        fileName = Preview(suggestedName);
    }

    public string Note { get; }

    /// <summary>Set by the dialog host. <c>true</c> when a copy was made, <c>false</c> on cancel.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>The id of the workflow that was created, once <see cref="SaveCommand"/> succeeds.</summary>
    public string? CreatedId { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private string name;

    /// <summary>
    /// Each keystroke recomputes the file preview and clears a stale refusal, since it was about an
    /// earlier name.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        FileName = Preview(value);
        Refusal = null;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilePreview))]
    private string fileName;

    public string FilePreview => FileName.Length > 0 ? "File: " + FileName : "File: —";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRefusal))]
    public partial string? Refusal { get; set; }

    public bool HasRefusal => !string.IsNullOrEmpty(Refusal);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    public partial bool IsSaving { get; set; }

    public bool CanSave => !IsSaving && !string.IsNullOrWhiteSpace(Name);

    /// <summary>Reading the library touches disk, so only the name the person is typing does it.</summary>
    private string Preview(string value)
    {
        // A blank name or no scope factory yields an empty preview, which FilePreview shows as a
        // dash.
        if (string.IsNullOrWhiteSpace(value) || _scopeFactory is null)
        {
            return string.Empty;
        }
        try
        {
            // A fresh scope per call, disposed at once, so no service outlives this preview.
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetService<IWorkflowLibrary>();
            return library is null ? string.Empty : library.SuggestId(value.Trim()) + ".workflow.yaml";
        }
        catch (Exception)
        {
            // A failed suggestion is cosmetic; the name still saves and the backend decides.
            return string.Empty;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Guards direct calls to the method as well; the command binding already checks CanSave.
        if (!CanSave)
        {
            return;
        }
        // Setting IsSaving disables Save until the finally block, so a second click cannot start a
        // second save.
        IsSaving = true;
        Refusal = null;
        try
        {
            WorkflowCreationResult result;
            try
            {
                result = await _save(Name.Trim());
            }
            catch (Exception)
            {
                // Saving is file work; anything the filesystem throws is still a refusal, not a crash.
                result = WorkflowCreationResult.Refused("Zensavex could not write the copy. Nothing was created.");
            }
            // A null id is the only failure signal; a missing refusal message falls back to a
            // generic one.
            if (result.Id is null)
            {
                Refusal = result.Refusal ?? "Nothing was created.";
                return;
            }
            CreatedId = result.Id;
            RequestClose?.Invoke(true);
        }
        finally
        {
            // Runs on success too, after RequestClose, so the flag never stays set.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
