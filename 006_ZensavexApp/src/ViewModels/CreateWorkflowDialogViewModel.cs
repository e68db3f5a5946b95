using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View-model for the New workflow dialog. It shows the start cards —
/// the blank card, every installed template card, the import card — and
/// creates the chosen workflow through the backend.
///
/// All runtime rules — what names become, when a file is used as it is,
/// where files go — live in the backend; this dialog only chooses a
/// start point and a name.
/// </summary>
public sealed partial class CreateWorkflowDialogViewModel : ViewModelBase
{
    /// <summary>The file patterns the import picker offers.</summary>
    public static readonly IReadOnlyList<string> ImportPatterns =
        ["*.workflow.yaml", "*.yaml", "*.yml"];

    /// <summary>The name a blank workflow starts with.</summary>
    public const string DefaultName = "Untitled workflow";

    /// <summary>The name box's placeholder while it keeps the file's name.</summary>
    public const string KeepFileNamePlaceholder = "Keep the file's name";

    /// <summary>What the preview says while an empty box keeps a file's name.</summary>
    public const string FromFileNamePreview = "File: its id comes from the file's name";

    /// <summary>The group header of a single-template section.</summary>
    public const string OneSourceLabel = "From a template · installs an editable copy";

    /// <summary>The placeholder folder name in the clone path.</summary>
    public const string CloneFolderPlaceholder = "<name>";

    /// <summary>The label of the last-resort copy button.</summary>
    public const string CopyPathText = "Copy path";

    /// <summary>The label once the path has been copied.</summary>
    public const string CopiedPathText = "Copied";

    /// <summary>Shown when the file picker cannot open.</summary>
    public const string PickerFailedReason = "Zensavex could not open the file picker.";

    /// <summary>Shown when the template folder cannot be read.</summary>
    public const string TemplatesFailedReason =
        "Couldn't list the templates: Zensavex could not read the template folder.";

    /// <summary>The picker's title.</summary>
    public const string ImportPickerTitle = "Import workflow file";

    /// <summary>The file type name the picker shows for workflow files.</summary>
    public const string ImportFileTypeName = "Workflow files";

    private readonly IServiceScopeFactory _scopeFactory;
    private bool _applyingName;
    private bool _templatesRequested;

    /// <param name="scopeFactory">
    /// Resolves the backend services — the workflow library and the file
    /// picker — inside a fresh scope per call.
    /// </param>
    public CreateWorkflowDialogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        BlankCard = WorkflowStartCardViewModel.Blank();
        ImportCard = WorkflowStartCardViewModel.Import();
        BlankCard.IsSelected = true;
        Selected = BlankCard;
        // Set the guard around this initial assignment so OnNameChanged does not read the default
        // as a typed name; HasOwnName stays false and later card choices may still replace the
        // name.
        _applyingName = true;
        Name = DefaultName;
        _applyingName = false;
        // Set directly because OnNameChanged skips nothing else here, but the preview must exist
        // before the dialog first shows.
        FileName = Preview(DefaultName);
    }

    /// <summary>
    /// Closes the dialog. The argument is true for a created workflow, false for
    /// a cancellation.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>Writes text to the system clipboard; the view sets it.</summary>
    public Func<string, Task>? CopyText { get; set; }

    /// <summary>The id of the created workflow; non-null once accepted.</summary>
    public string? CreatedId { get; private set; }

    /// <summary>The blank card.</summary>
    public WorkflowStartCardViewModel BlankCard { get; }

    /// <summary>The import card.</summary>
    public WorkflowStartCardViewModel ImportCard { get; }

    /// <summary>
    /// The cards exactly as the dialog's grid lays them out: blank, every
    /// template, then import.
    /// </summary>
    public IReadOnlyList<WorkflowStartCardViewModel> Cards =>
        [BlankCard, .. TemplateGroups.SelectMany(g => g.Templates), ImportCard];

    /// <summary>The card whose highlight is shown.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)),
     NotifyPropertyChangedFor(nameof(CanCreate), nameof(NamePlaceholder), nameof(KeepsFileName))]
    public partial WorkflowStartCardViewModel Selected { get; set; }

    /// <summary>The name box. One stored name; only the place it goes differs.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)),
     NotifyPropertyChangedFor(nameof(CanCreate))]
    public partial string Name { get; set; }

    /// <summary>True once the text was typed, never programmatically.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)),
     NotifyPropertyChangedFor(nameof(CanCreate), nameof(NamePlaceholder), nameof(KeepsFileName))]
    public partial bool HasOwnName { get; set; }

    /// <summary>The file name the chosen workflow would be saved as.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilePreview))]
    public partial string FileName { get; set; }

    /// <summary>The file name an import keeps, from the backend.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilePreview))]
    public partial string? ImportFileName { get; set; }

    /// <summary>The file an import card uses, or null until one is chosen.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)),
     NotifyPropertyChangedFor(nameof(CanCreate))]
    public partial string? ImportPath { get; set; }

    /// <summary>The backend's refusal reason.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRefusal))]
    public partial string? Refusal { get; set; }

    /// <summary>True while creation is in flight.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)),
     NotifyPropertyChangedFor(nameof(CanCreate))]
    public partial bool IsCreating { get; set; }

    /// <summary>True while the system file picker is open.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)),
     NotifyPropertyChangedFor(nameof(CanCreate))]
    public partial bool IsPicking { get; set; }

    /// <summary>True while the template cards are being loaded.</summary>
    [ObservableProperty]
    public partial bool IsLoadingTemplates { get; set; }

    /// <summary>True once the template cards have been read once.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoTemplates))]
    public partial bool HasLoadedTemplates { get; set; }

    /// <summary>The template folder the backend reported, for open and copy.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClonePath))]
    public partial string TemplateSourcesFolder { get; set; } = string.Empty;

    /// <summary>Why the template cards could not be listed; shows the state.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTemplatesLoadError))]
    public partial string? TemplatesLoadError { get; set; }

    /// <summary>The install's template sections, one per source name.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTemplates), nameof(ShowNoTemplates))]
    public partial IReadOnlyList<WorkflowTemplateGroupViewModel> TemplateGroups { get; set; } = [];

    /// <summary>The path under the open folder that a new source would use.</summary>
    public string ClonePath => TemplateSourcesFolder.Length == 0
        ? CloneFolderPlaceholder
        : Path.Combine(TemplateSourcesFolder, CloneFolderPlaceholder);

    /// <summary>The label of the copy-path control.</summary>
    [ObservableProperty]
    public partial string CopyPathLabel { get; set; } = CopyPathText;

    /// <summary>True once the refusal reason should be shown.</summary>
    public bool HasRefusal => !string.IsNullOrEmpty(Refusal);

    /// <summary>
    /// True while the name box keeps a chosen file's name — then the box is optional.
    /// </summary>
    public bool KeepsFileName => Selected.IsImport && !HasOwnName;

    /// <summary>What the empty name box keeps, while it keeps the file's name.</summary>
    public string? NamePlaceholder => KeepsFileName ? KeepFileNamePlaceholder : null;

    /// <summary>True when the selected card has its input and nothing is in flight.</summary>
    public bool CanCreate
    {
        get
        {
            if (IsCreating || IsPicking) return false;
            return Selected.Kind == WorkflowStartKind.Import
                ? ImportPath is not null
                : !string.IsNullOrWhiteSpace(Name);
        }
    }

    /// <summary>True when the last <see cref="LoadTemplatesAsync"/> could not read the folder.</summary>
    public bool HasTemplatesLoadError => TemplatesLoadError is not null;

    /// <summary>True when at least one template is installed.</summary>
    public bool HasTemplates => TemplateGroups.Count > 0;

    /// <summary>True once loading has run and left the list empty.</summary>
    public bool ShowNoTemplates => HasLoadedTemplates && TemplateGroups.Count == 0;

    /// <summary>
    /// Loads the install's templates once; the second call that finds a load in
    /// flight or already done returns immediately.
    /// </summary>
    public async Task LoadTemplatesAsync()
    {
        // Set before the first await, so a second call made while the first is still loading
        // returns here instead of starting a second read; a failed load is never retried.
        if (_templatesRequested) return;
        _templatesRequested = true;
        IsLoadingTemplates = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            TemplateSourcesFolder = library.TemplateSourcesFolder;
            // The folder is read before the list, so the copy-path control can still offer it when
            // listing throws.
            var groups = Group(await library.ListTemplatesAsync());
            TemplateGroups = groups;
            TemplatesLoadError = null;
        }
        catch (Exception)
        {
            // On failure the list is emptied so the dialog shows the error state rather than stale
            // cards.
            TemplateGroups = [];
            TemplatesLoadError = TemplatesFailedReason;
        }
        finally
        {
            IsLoadingTemplates = false;
            HasLoadedTemplates = true;
            // Cards is computed and has no notifier of its own; the grid only learns of the new
            // templates through this raise.
            OnPropertyChanged(nameof(Cards));
        }
    }

    /// <summary>
    /// One section per source, in the order each source first appears; each
    /// group keeps the backend's order of its templates.
    /// </summary>
    private static IReadOnlyList<WorkflowTemplateGroupViewModel> Group(
        IReadOnlyList<WorkflowTemplateEntry> templates)
    {
        // Distinct keeps first-seen order, so sections follow the order in which each source first
        // appears in the backend's list.
        var sources = templates.Select(t => t.Source).Distinct(StringComparer.Ordinal).ToList();
        return sources.Select(source =>
        {
            // With a single source the header omits the source name; with two or more, each header
            // names its source.
            var header = sources.Count == 1 ? OneSourceLabel : $"From {source} · installs an editable copy";
            var cards = templates
                .Where(t => string.Equals(t.Source, source, StringComparison.Ordinal))
                .Select(WorkflowStartCardViewModel.FromTemplate)
                .ToList();
            return new WorkflowTemplateGroupViewModel(source, header, cards);
        }).ToList();
    }

    partial void OnSelectedChanged(WorkflowStartCardViewModel value) => OnPropertyChanged(nameof(FilePreview));

    partial void OnNameChanged(string value)
    {
        // Only a name that is not blank counts as typed; clearing the box gives up the own name,
        // so the next card choice may fill in its default again.
        if (!_applyingName) HasOwnName = !string.IsNullOrWhiteSpace(value);
        UpdatePreview();
        // Any edit clears a shown refusal, since it may no longer apply to the new name.
        Refusal = null;
    }

    partial void OnHasOwnNameChanged(bool value) => OnPropertyChanged(nameof(FilePreview));

    /// <summary>The file name the chosen workflow would be saved as.</summary>
    public string FilePreview
    {
        get
        {
            if (KeepsFileName)
            {
                var file = ImportFileName;
                return string.IsNullOrEmpty(file) ? FromFileNamePreview : $"File: {file}";
            }
            // The dash stands in when the name is blank or the backend suggested no id.
            return FileName.Length == 0 ? "File: —" : $"File: {FileName}";
        }
    }

    private void UpdatePreview() => FileName = Preview(Name);

    private string Preview(string value)
    {
        // Blank input gives an empty preview without calling the backend.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService rather than GetRequiredService, so a missing library yields an empty
            // preview instead of throwing during typing.
            return scope.ServiceProvider.GetService<IWorkflowLibrary>()?.SuggestId(value.Trim()) is { } id
                ? $"{id}.workflow.yaml"
                : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Accepts a card: a template or the blank card goes selected with its
    /// default name; the import card asks for a file. While creation is in
    /// flight it does nothing.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SelectAsync(WorkflowStartCardViewModel? card)
    {
        // Picking stays allowed here, unlike in ActivateAsync; PickImportFileAsync refuses a
        // second open picker itself.
        if (card is null || IsCreating) return;
        if (card.IsImport) await PickImportFileAsync();
        else Choose(card);
    }

    /// <summary>The double-click path: a card goes selected, then creates.</summary>
    public async Task ActivateAsync(WorkflowStartCardViewModel? card)
    {
        if (card is null || IsCreating || IsPicking) return;
        // An import card with no file yet opens the picker and stops, so a double-click never
        // creates from a missing path.
        if (card.IsImport && ImportPath is null)
        {
            await PickImportFileAsync();
            return;
        }
        Choose(card);
        await CreateAsync();
    }

    private void Choose(WorkflowStartCardViewModel card)
    {
        if (!ReferenceEquals(Selected, card))
        {
            // The old card is deselected before Selected changes so only one card shows the
            // highlight.
            Selected.IsSelected = false;
            card.IsSelected = true;
            Selected = card;
        }
        Refusal = null;
        // A typed name survives switching cards; only a name the dialog filled in is replaced.
        if (HasOwnName) return;
        _applyingName = true;
        try
        {
            // Import clears the name so the box shows the keep-the-file's-name placeholder and the
            // file's own name is used.
            Name = card.Kind switch
            {
                WorkflowStartKind.Import => string.Empty,
                WorkflowStartKind.Template => card.Template!.Name,
                _ => DefaultName,
            };
        }
        finally { _applyingName = false; }
    }

    /// <summary>
    /// Lets the user choose a workflow file through the system picker. A
    /// cancelled picker changes nothing; a picker that could not open shows
    /// a refusal in the dialog.
    /// </summary>
    private async Task PickImportFileAsync()
    {
        if (IsPicking || IsCreating) return;
        IsPicking = true;
        try
        {
            string? path;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                path = await scope.ServiceProvider.GetRequiredService<IFilePicker>().PickFileAsync(
                    ImportPickerTitle,
                    ImportFileTypeName,
                    ImportPatterns,
                    ImportPath is null ? null : Path.GetDirectoryName(ImportPath));
            }
            catch (Exception)
            {
                // A picker that fails to open is reported; a cancelled one returns an empty path
                // below and changes nothing.
                Refusal = PickerFailedReason;
                return;
            }
            if (string.IsNullOrEmpty(path)) return;

            ImportPath = path;
            // Cleared before the card switch so the preview never shows the previous file's name
            // while the new one is resolved.
            ImportFileName = null;
            ImportCard.Title = $"Import {Path.GetFileName(path)}";
            Choose(ImportCard);
            // Resolved after selection; IsPicking stays true until this finishes, which keeps
            // Create disabled meanwhile.
            ImportFileName = await ImportFileNameOfAsync(path);
        }
        finally { IsPicking = false; }
    }

    private async Task<string?> ImportFileNameOfAsync(string path)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var name = await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>()
                .ImportNameAsync(path);
            if (name is null) return null;
            var value = Preview(name);
            // Returns null rather than an empty string so FilePreview falls back to its "from the
            // file's name" text.
            return value.Length == 0 ? null : value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Accepts the chosen start: creates the workflow and closes on success.</summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // Rechecked because ActivateAsync calls this directly, not through the command's
        // CanExecute.
        if (!CanCreate) return;
        // Card and name are captured before the first await so later edits cannot change what is
        // created.
        var card = Selected;
        var typed = Name.Trim();
        IsCreating = true;
        Refusal = null;
        try
        {
            WorkflowCreationResult result;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                result = card.Kind switch
                {
                    WorkflowStartKind.Template => await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>()
                        .CreateFromTemplateAsync(card.Template!.Source, card.Template.TemplateId, typed),
                    WorkflowStartKind.Import => await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>()
                        .ImportAsync(ImportPath!, HasOwnName ? typed : null),
                    _ => await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>()
                        .CreateBlankAsync(typed),
                };
            }
            catch (Exception)
            {
                // Any exception becomes a refusal, so the dialog stays open and shows a reason
                // instead of failing.
                result = WorkflowCreationResult.Refused("Zensavex could not create the workflow. Nothing was created.");
            }
            if (result.Id is not { } id)
            {
                // A result with no id and no reason still shows a message, so a refusal never goes
                // blank.
                Refusal = result.Refusal ?? "Nothing was created.";
                return;
            }
            // Set before closing so the caller can read the id once the dialog reports success.
            CreatedId = id;
            RequestClose?.Invoke(true);
        }
        finally { IsCreating = false; }
    }

    /// <summary>Copies the templates folder path through the view-set delegate.</summary>
    [RelayCommand]
    private async Task CopyPathAsync()
    {
        var copy = CopyText;
        // Does nothing until the view has supplied the clipboard delegate and the backend has
        // reported a folder.
        if (copy is null || TemplateSourcesFolder.Length == 0) return;
        // The label changes only after the copy succeeds; a failed copy leaves it as it was.
        try { await copy(TemplateSourcesFolder); CopyPathLabel = CopiedPathText; }
        catch (Exception) { }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
