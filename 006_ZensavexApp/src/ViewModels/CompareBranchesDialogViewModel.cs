using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Two-ref comparison: pick base/head branches, view commits unique to head,
/// the files changed, and a per-file diff. Flat VM — it reuses the shared
/// <see cref="CommitListItemViewModel"/> list shape and the <see cref="DiffDocument"/> blocks.
/// </summary>
public partial class CompareBranchesDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly Guid _worktreeId;
    private readonly IServiceScopeFactory _scopeFactory;

    public CompareBranchesDialogViewModel(Guid repositoryId, Guid worktreeId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _worktreeId = worktreeId;
        _scopeFactory = scopeFactory;

        // The scope only lives long enough to resolve the optional highlighter; GetService returns
        // null when none is registered.
        using (var scope = scopeFactory.CreateScope())
        {
            DiffHighlighter = scope.ServiceProvider.GetService<DiffSyntaxHighlighter>();
        }

        // Keep the empty-state flags in step with the collections.
        Commits.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoCommits));
        ChangedFiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoChangedFiles));
    }

    /// <summary>Closes the dialog.</summary>
    public System.Action<bool>? RequestClose { get; set; }

    /// <summary>The diff the view binds.</summary>
    public DiffDocument? EffectiveDiffDocument => FileDiffDocument;

    // The highlighted file's repo-relative path — feeds the diff panel's path pill.
    public string? SelectedFilePath => SelectedFile?.FilePath;

    /// <summary>Local branches available as a base or head ref.</summary>
    public ObservableCollection<string> Branches { get; } = new();

    /// <summary>Highlighter for the embedded diff panel, if one is registered.</summary>
    public DiffSyntaxHighlighter? DiffHighlighter { get; }

    /// <summary>Commits reachable from head but not base, newest first.</summary>
    public ObservableCollection<CommitListItemViewModel> Commits { get; } = new();

    /// <summary>Files changed between base and head.</summary>
    public ObservableCollection<PrChangedFileViewModel> ChangedFiles { get; } = new();

    /// <summary>True while branches are being loaded.</summary>
    [ObservableProperty]
    private bool isLoading;

    /// <summary>True while a compare is in flight.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCompare))]
    [NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private bool isComparing;

    /// <summary>The base — the "before" ref.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCompare))]
    [NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private string? baseRef;

    /// <summary>The head — the "after" ref.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCompare))]
    [NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private string? headRef;

    /// <summary>The merge base, shown only in the compare results header.</summary>
    [ObservableProperty]
    private string? mergeBaseSha;

    /// <summary>True once a compare has produced results.</summary>
    [ObservableProperty]
    private bool hasCompared;

    /// <summary>The message of the last failed load or compare, if any.</summary>
    [ObservableProperty]
    private string? errorMessage;

    // True when the view should show the empty-state pill.
    public bool HasNoCommits => HasCompared && Commits.Count == 0;
    public bool HasNoChangedFiles => HasCompared && ChangedFiles.Count == 0;

    /// <summary>
    /// A base equal to head, compared ordinally, would have nothing to compare, so the command
    /// stays disabled.
    /// </summary>
    public bool CanCompare => !IsComparing
        && !string.IsNullOrWhiteSpace(BaseRef)
        && !string.IsNullOrWhiteSpace(HeadRef)
        && !string.Equals(BaseRef, HeadRef, StringComparison.Ordinal);

    /// <summary>The changed file whose diff is shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private PrChangedFileViewModel? selectedFile;

    /// <summary>True while a file diff is loading.</summary>
    [ObservableProperty]
    private bool isLoadingDiff;

    /// <summary>The diff document for the selected file, or null while a load runs
    /// or on a failed fetch.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private DiffDocument? fileDiffDocument;

    /// <summary>True to render the diff side-by-side; false for unified.</summary>
    [ObservableProperty]
    private bool isSideBySide;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var branches = await worktreeService.ListBranchesAsync(_repositoryId, cancellationToken);
            Branches.Clear();
            foreach (var branch in branches)
            {
                Branches.Add(branch);
            }
            if (Branches.Count > 0)
            {
                // ??= keeps a ref the user already picked when branches are reloaded; the defaults
                // are the first two listed branches.
                BaseRef ??= Branches[0];
            }
            if (Branches.Count > 1)
            {
                // Head is only defaulted when a second branch exists, so base and head never start
                // out as the same branch.
                HeadRef ??= Branches[1];
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The command's can-execute state follows CanCompare, which BaseRef, HeadRef and IsComparing
    /// notify.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompare))]
    private async Task CompareAsync(CancellationToken cancellationToken)
    {
        // Re-check at invocation; the command's gate may be stale.
        if (!CanCompare)
        {
            return;
        }

        IsComparing = true;
        ErrorMessage = null;
        // Selection and diff are cleared first so nothing from the previous ref pair stays visible
        // against the new results.
        SelectedFile = null;
        FileDiffDocument = null;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var comparison = await worktreeService.CompareBranchesAsync(
                _worktreeId, BaseRef!, HeadRef!, cancellationToken);

            MergeBaseSha = comparison.MergeBaseSha;
            Commits.Clear();
            foreach (var commit in comparison.Commits)
            {
                Commits.Add(new CommitListItemViewModel(commit.Sha, commit.ShortSha, commit.Subject, commit.At, commit.Author));
            }
            ChangedFiles.Clear();
            foreach (var file in comparison.ChangedFiles)
            {
                // name-status line is "M\tpath".
                var tab = file.IndexOf('\t');
                // Lines without a tab cannot be split into status and path and are skipped.
                if (tab < 0)
                {
                    continue;
                }
                // Leading whitespace on the status is dropped so its first character is the status
                // letter.
                var status = file[..tab].TrimStart();
                var path = file[(tab + 1)..].Trim();
                if (path.Length == 0)
                {
                    continue;
                }
                // Only the first status letter is kept; an empty status falls back to "M". For
                // example, "M\tsrc/a.cs" yields status "M" and path "src/a.cs".
                ChangedFiles.Add(new PrChangedFileViewModel(new PrChangedFile(path, status.Length > 0 ? status[0].ToString() : "M")));
            }
            // The results pane renders once a compare has produced data — even if empty.
            HasCompared = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsComparing = false;
            // HasCompared has no NotifyPropertyChangedFor for these flags, and a failed compare
            // leaves the collections as they were, so both are raised here explicitly.
            OnPropertyChanged(nameof(HasNoCommits));
            OnPropertyChanged(nameof(HasNoChangedFiles));
        }
    }

    partial void OnSelectedFileChanged(PrChangedFileViewModel? value)
    {
        // The old diff is dropped at once so the panel never shows one file's diff under another
        // file's path.
        FileDiffDocument = null;
        OnPropertyChanged(nameof(SelectedFilePath));
        if (value != null)
        {
            // Fire-and-forget; LoadFileDiffAsync handles its own errors and checks for staleness
            // itself.
            _ = LoadFileDiffAsync(value);
        }
    }

    private async Task LoadFileDiffAsync(PrChangedFileViewModel file)
    {
        IsLoadingDiff = true;
        try
        {
            string headRef;
            string raw;
            using (var scope = _scopeFactory.CreateScope())
            {
                var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                // The head ref is captured before the await so the expansion source below names
                // the same revision the diff was fetched from, even if HeadRef changes while the
                // fetch runs.
                headRef = HeadRef!;
                raw = await worktreeService.GetFileDiffBetweenRefsAsync(_worktreeId, BaseRef!, headRef, file.FilePath);
            }
            // A rapid re-selection superseded this one; never replace a newer result.
            if (!ReferenceEquals(SelectedFile, file))
            {
                return;
            }
            // Wrap the document so its gaps can be expanded from the head revision.
            var doc = DiffParser.Parse(file.FilePath, raw);
            var exp = DiffExpansionContext.TryCreate(
                doc, new DiffContentSource(headRef, file.FilePath, WhitespaceMode.None));
            // When no expansion context can be built, the plain parsed document is shown without
            // expandable gaps.
            FileDiffDocument = exp == null ? doc : exp.BuildDocument();
        }
        catch
        {
            // A failure for a superseded selection must not clear the diff of the newer one.
            if (!ReferenceEquals(SelectedFile, file))
            {
                return;
            }
            FileDiffDocument = null;
        }
        finally
        {
            IsLoadingDiff = false;
        }
    }

    /// <summary>Expands a collapsed gap in the shown diff, fetching the file's
    /// content on first use, and re-publishes the document.</summary>
    [RelayCommand]
    private async Task ExpandDiffGapAsync(DiffExpandRequest? request)
    {
        var doc = FileDiffDocument;
        var expansion = doc?.Expansion;
        // IsBusy keeps a second expand from running while the first is still fetching or
        // rebuilding, so the two never interleave on one expansion context.
        if (request == null || doc == null || expansion == null || expansion.IsBusy)
        {
            return;
        }
        expansion.IsBusy = true;
        try
        {
            if (expansion.NeedsContent)
            {
                byte[]? bytes = null;
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                    bytes = await svc.GetFileBlobAsync(
                        _worktreeId, expansion.Source!.Rev, expansion.Source.RelativePath);
                }
                catch
                {
                    // The revision could not be read.
                }
                // SetContent runs even when the read failed and bytes is null, so the context
                // receives a result either way.
                expansion.SetContent(bytes);
            }
            expansion.Expand(request.GapIndex, request.Direction);
            // The fetch may have let another file's diff be published in the meantime; only
            // re-publish if the document being expanded is still the one shown.
            if (ReferenceEquals(FileDiffDocument, doc))
            {
                FileDiffDocument = expansion.BuildDocument();
            }
        }
        finally
        {
            // The busy flag is reset in finally so a failed expand never leaves the gap locked.
            expansion.IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);
}
