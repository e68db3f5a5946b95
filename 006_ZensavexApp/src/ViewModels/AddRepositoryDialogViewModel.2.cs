namespace Zensavex.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// A one-roof "add" dialog: Local folder or Clone repository (single form for URL, parent, and name).
/// </summary>
public partial class AddRepositoryDialogViewModel : ViewModelBase
{
    internal static readonly TimeSpan DefaultClassifyDebounce = TimeSpan.FromMilliseconds(300);

    private readonly IServiceScopeFactory? _scopeFactory;
    private long _classifyTicket;
    private CancellationTokenSource? _classifyCts;
    private bool _classifyImmediately;

    /// <summary>
    /// Without a scope factory, classification and folder picking do nothing.
    /// </summary>
    public AddRepositoryDialogViewModel()
    {
    }

    public AddRepositoryDialogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public AddRepositoryDialogResult? Result { get; private set; }

    /// <summary>
    /// Closes the host dialog; <c>true</c> when the user confirmed with a non-empty choice.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Debounce for classification after the user edits the path; overridable so tests
    /// can run without a real delay.
    /// </summary>
    internal Func<CancellationToken, Task> ClassifyDebounce { get; set; } =
        ct => Task.Delay(DefaultClassifyDebounce, ct);

    /// <summary>
    /// The in-flight classification; the host observes it to settle the Add button's
    /// spinner when the result lands.
    /// </summary>
    internal Task LocalClassificationTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCloneTab))]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial bool IsLocalTab { get; set; } = true;

    public bool IsCloneTab
    {
        get => !IsLocalTab;
        set
        {
            // Setting false is ignored; only choosing Clone switches tabs, and Local is chosen
            // through IsLocalTab.
            if (value)
            {
                IsLocalTab = false;
            }
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial string LocalPath { get; set; } = string.Empty;

    /// <summary>
    /// The Local tab's live classification of <see cref="LocalPath"/>. Drives the
    /// kind chip, the actionable note, and the submit button's label and gating.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocalKind))]
    [NotifyPropertyChangedFor(nameof(LocalKindText))]
    [NotifyPropertyChangedFor(nameof(HasLocalKind))]
    [NotifyPropertyChangedFor(nameof(LocalKindIsProblem))]
    [NotifyPropertyChangedFor(nameof(SubmitLabel))]
    public partial FolderRootClassification? LocalClassification { get; set; }

    public FolderRootKind? LocalKind => LocalClassification?.Kind;

    public bool HasLocalKind => LocalKindText is not null;

    public bool LocalKindIsProblem =>
        LocalKind is FolderRootKind.LinkedWorktree or FolderRootKind.Rejected;

    /// <summary>
    /// The dialog's one actionable line, under the path field: what the folder is
    /// and what happens on submit. Repeats Git's classification — the dialog must
    /// never promise an action the backend won't take.
    /// </summary>
    public string? LocalKindText => LocalClassification switch
    {
        null => null,

        { Kind: FolderRootKind.GitRepository } => "Git repository",

        { Kind: FolderRootKind.PlainFolder } =>
            "Folder · agents work on an isolated copy of it",

        { Kind: FolderRootKind.GitSubdirectory, RepositoryPath: var repo } =>
            $"Inside the repository {LeafName(repo)}",

        { Kind: FolderRootKind.LinkedWorktree } =>
            "A linked worktree · add its main repository instead",

        { Kind: FolderRootKind.AlreadyPresent } => "Already in Zensavex",

        { Kind: FolderRootKind.Rejected } rejected =>
            rejected.Message ?? FolderRejectedException.MessageFor(rejected.Rejection ?? FolderRejection.Unknown),

        _ => null,
    };

    /// <summary>
    /// The primary button's label: what submitting this Local folder will actually
    /// do. Clone (IsCloneTab) always reads “Add”.
    /// </summary>
    public string SubmitLabel => !IsLocalTab ? "Add" : LocalKind switch
    {
        FolderRootKind.GitRepository => "Add repository",
        FolderRootKind.PlainFolder => "Add folder",
        FolderRootKind.AlreadyPresent => "Open",
        _ => "Add",
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial string Url { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial string ParentDirectory { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial string Name { get; set; } = string.Empty;

    private string _lastAutoName = string.Empty;

    /// <summary>
    /// Clone needs URL, parent and name all non-blank; Local needs only a non-blank path, whatever
    /// its classification.
    /// </summary>
    public bool CanSubmit => !IsLocalTab
        ? !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(ParentDirectory) && !string.IsNullOrWhiteSpace(Name)
        : !string.IsNullOrWhiteSpace(LocalPath);

    /// <summary>
    /// SubmitLabel depends on the tab as well as the kind, so it must be refreshed when the tab
    /// changes.
    /// </summary>
    partial void OnIsLocalTabChanged(bool value) => OnPropertyChanged(nameof(SubmitLabel));

    partial void OnLocalPathChanged(string value)
    {
        _classifyCts?.Cancel();
        _classifyCts = null;
        // Each edit takes a new ticket, so a classification that started for an earlier path sees
        // a mismatch and discards its result.
        var ticket = ++_classifyTicket;
        // The old chip is cleared at once, so a stale kind never shows against a new path while
        // the next classification runs.
        LocalClassification = null;

        // Without services or with a blank path there is nothing to classify, and a completed task
        // lets the host settle its spinner at once.
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(value))
        {
            LocalClassificationTask = Task.CompletedTask;
            return;
        }

        var cts = new CancellationTokenSource();
        _classifyCts = cts;
        LocalClassificationTask = ClassifyLocalPathAsync(
            value.Trim(), ticket, debounce: !_classifyImmediately, cts.Token);
    }

    private async Task ClassifyLocalPathAsync(string path, long ticket, bool debounce, CancellationToken ct)
    {
        try
        {
            if (debounce)
            {
                // ConfigureAwait(true) keeps the continuation on the captured context, so the
                // LocalClassification assignment raises its change notifications there.
                await ClassifyDebounce(ct).ConfigureAwait(true);
            }

            // Re-checked after the debounce, since the user may have typed again while it waited.
            if (ct.IsCancellationRequested || ticket != _classifyTicket)
            {
                return;
            }

            FolderRootClassification? classification = null;
            using (var scope = _scopeFactory!.CreateScope())
            {
                // A missing IFolderService leaves the classification null, which shows no chip,
                // instead of throwing.
                if (scope.ServiceProvider.GetService<IFolderService>() is { } folders)
                {
                    classification = await folders.ClassifyAsync(path, ct).ConfigureAwait(true);
                }
            }

            // Checked again after the service call, because a newer edit or a submit can land
            // while ClassifyAsync is awaited.
            if (ct.IsCancellationRequested || ticket != _classifyTicket)
            {
                return;
            }

            LocalClassification = classification;
        }
        catch
        {
            // Classification is advice; a failure just means no chip.
        }
    }

    private static string LeafName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var leaf = Path.GetFileName(trimmed);
        // A root such as "C:\" has no file name after trimming, so the trimmed path itself is
        // returned.
        return string.IsNullOrEmpty(leaf) ? trimmed : leaf;
    }

    [RelayCommand]
    private async Task BrowseLocalAsync()
    {
        var folder = await PickFolderAsync("Select a repository or folder");
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // An explicit pick classifies immediately instead of paying the debounce
        // the user didn't ask for.
        _classifyImmediately = true;
        // The flag is read by OnLocalPathChanged during this assignment; finally resets it so
        // later typed edits are debounced again even if the setter throws.
        try
        {
            LocalPath = folder;
        }
        finally
        {
            _classifyImmediately = false;
        }
    }

    [RelayCommand]
    private async Task BrowseParentAsync()
    {
        var folder = await PickFolderAsync("Select destination folder");
        if (!string.IsNullOrWhiteSpace(folder))
        {
            ParentDirectory = folder;
        }
    }

    private async Task<string?> PickFolderAsync(string title)
    {
        if (_scopeFactory is null)
        {
            return null;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            return await picker.PickFolderAsync(title).ConfigureAwait(true);
        }
        catch
        {
            // Any picker failure is treated like a cancelled pick, leaving the field unchanged.
            return null;
        }
    }

    partial void OnUrlChanged(string value)
    {
        // Auto-fill the name from the URL as long as the user has not typed their own.
        if (string.IsNullOrEmpty(Name) || string.Equals(Name, _lastAutoName, StringComparison.Ordinal))
        {
            var derived = CloneDialogViewModel.DeriveName(value);
            _lastAutoName = derived;
            Name = derived;
        }
    }

    [RelayCommand]
    private void Submit()
    {
        if (!CanSubmit)
        {
            return;
        }

        // Cancels any pending classification so a late result cannot change state after the choice
        // is made.
        _classifyCts?.Cancel();
        // Values are trimmed here, so surrounding whitespace never reaches the result.
        Result = IsLocalTab
            ? new AddRepositoryDialogResult(LocalPath.Trim(), null)
            : new AddRepositoryDialogResult(
                null,
                new CloneRepositoryRequest(Url.Trim(), ParentDirectory.Trim(), Name.Trim(), null));

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        _classifyCts?.Cancel();
        RequestClose?.Invoke(false);
    }
}
