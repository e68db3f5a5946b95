using System.Collections.ObjectModel;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>What the interactive rebase dialog hands back: the base to rebase onto and the todo list, oldest first.</summary>
public sealed record InteractiveRebasePlan(string BaseRef, IReadOnlyList<RebaseTodoEntry> Todo);

/// <summary>
/// The interactive rebase dialog (<c>Views/InteractiveRebaseDialog.axaml</c>), opened by
/// <c>MainWindowViewModel</c> for a workspace (the menu command, and a history row's reword): loads the
/// last <see cref="VisibleCount"/> commits through <see cref="IInteractiveRebaseService"/>, lets the
/// user reorder them and pick an action per commit, and returns the plan as <see cref="Result"/>, which
/// the caller applies. Written from the dialog's bindings and its callers.
/// </summary>
public partial class InteractiveRebaseDialogViewModel : ViewModelBase
{
    private readonly Guid _worktreeId;
    private readonly string _branchName;
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _loading;

    public InteractiveRebaseDialogViewModel(Guid worktreeId, string branchName, IServiceScopeFactory scopeFactory)
    {
        _worktreeId = worktreeId;
        _branchName = branchName;
        _scopeFactory = scopeFactory;
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) OnPropertyChanged(nameof(CanApply));
        };
    }

    /// <summary>How many of the newest commits the list holds; changing it reloads the list.</summary>
    [ObservableProperty]
    private int visibleCount = 5;

    /// <summary>The commit the rebase starts from (the parent of the oldest listed commit).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    private string? baseSha;

    [ObservableProperty]
    private string? error;

    public ObservableCollection<RebaseTodoItemViewModel> Commits { get; } = new();

    /// <summary>Closes the dialog; true when the user applied.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>The plan once the user applied; null otherwise.</summary>
    public InteractiveRebasePlan? Result { get; private set; }

    public string BaseLabel => _branchName;

    public bool CanApply => !IsBusy && Commits.Count > 0 && BaseSha is not null;

    partial void OnVisibleCountChanged(int value)
    {
        if (!_loading)
        {
            _ = LoadAsync();
        }
    }

    /// <summary>Loads the newest <see cref="VisibleCount"/> commits, oldest first.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        _loading = true;
        IsBusy = true;
        Error = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var rebase = scope.ServiceProvider.GetRequiredService<IInteractiveRebaseService>();
            var count = Math.Max(1, VisibleCount);
            // The commits since HEAD~N, newest first.
            var newestFirst = await rebase.ListCommitsAsync(_worktreeId, $"HEAD~{count}", count, cancellationToken);
            Commits.Clear();
            for (var i = newestFirst.Count - 1; i >= 0; i--)
            {
                Commits.Add(new RebaseTodoItemViewModel(newestFirst[i]));
            }

            // The oldest listed commit's parent is the base (its "~1" when the listing gave no parents);
            // a root commit has none, so it cannot be rebased here.
            var oldest = newestFirst.Count > 0 ? newestFirst[^1] : null;
            BaseSha = oldest is null ? null
                : oldest.Parents is null ? oldest.Sha.Value + "~1"
                : oldest.Parents.Count > 0 ? oldest.Parents[0] : null;
            if (oldest is not null && BaseSha is null)
            {
                Error = "The oldest commit listed is the repository's first commit; load fewer commits.";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            _loading = false;
            OnPropertyChanged(nameof(CanApply));
        }
    }

    /// <summary>Loads the commits down to <paramref name="sha"/> (<paramref name="commitCount"/> from HEAD) and marks it for reword.</summary>
    public async Task LoadForRewordAsync(string sha, int commitCount, CancellationToken cancellationToken = default)
    {
        _loading = true;
        VisibleCount = Math.Max(1, commitCount);
        await LoadAsync(cancellationToken);
        var target = Commits.FirstOrDefault(c => c.Sha.StartsWith(sha, StringComparison.OrdinalIgnoreCase)
                                              || sha.StartsWith(c.Sha, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            target.SelectedAction = RebaseAction.Reword;
            target.EditMessage = target.Subject;
        }
    }

    /// <summary>Moves the row at <paramref name="from"/> to <paramref name="to"/> (drag and drop).</summary>
    public void MoveItem(int from, int to)
    {
        if (from < 0 || to < 0 || from >= Commits.Count || to >= Commits.Count || from == to)
        {
            return;
        }
        Commits.Move(from, to);
    }

    [RelayCommand]
    private void MoveUp(RebaseTodoItemViewModel? item)
    {
        var index = item is null ? -1 : Commits.IndexOf(item);
        MoveItem(index, index - 1);
    }

    [RelayCommand]
    private void MoveDown(RebaseTodoItemViewModel? item)
    {
        var index = item is null ? -1 : Commits.IndexOf(item);
        MoveItem(index, index + 1);
    }

    /// <summary>Squashes every selected row but the first (oldest) into the one before it.</summary>
    [RelayCommand]
    private void SquashSelected()
    {
        var selected = Commits.Where(c => c.IsSelected).ToList();
        foreach (var item in selected.Skip(1))
        {
            item.SelectedAction = RebaseAction.Squash;
        }
    }

    [RelayCommand]
    private void Apply()
    {
        if (!CanApply)
        {
            return;
        }
        if (Commits.Count > 0 && Commits[0].SelectedAction is RebaseAction.Squash or RebaseAction.Fixup)
        {
            Error = "The first commit has nothing before it to squash into.";
            return;
        }

        var todo = Commits
            .Select(c => new RebaseTodoEntry(
                c.Sha,
                c.SelectedAction,
                c.Subject,
                c.IsRewordSelected && !string.IsNullOrWhiteSpace(c.EditMessage) ? c.EditMessage : null))
            .ToList();
        Result = new InteractiveRebasePlan(BaseSha!, todo);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        RequestClose?.Invoke(false);
    }
}

/// <summary>One commit row of the interactive rebase dialog.</summary>
public partial class RebaseTodoItemViewModel : ObservableObject
{
    public RebaseTodoItemViewModel(ReflogEntry commit)
    {
        Sha = commit.Sha.Value;
        ShortSha = commit.ShortSha;
        Subject = commit.Subject;
    }

    public string Sha { get; }

    public string ShortSha { get; }

    public string Subject { get; }

    /// <summary>The actions a row can take, as the combo box lists them.</summary>
    public IReadOnlyList<RebaseAction> RebaseActions { get; } = Enum.GetValues<RebaseAction>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRewordSelected))]
    private RebaseAction selectedAction = RebaseAction.Pick;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string? editMessage;

    /// <summary>True when the row's message is rewritten (reword or squash), so the message box shows.</summary>
    public bool IsRewordSelected => SelectedAction is RebaseAction.Reword or RebaseAction.Squash;
}
