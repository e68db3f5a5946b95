using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>The commits chosen for a revert and whether to leave the result uncommitted.</summary>
public sealed record RevertDialogResult(IReadOnlyList<string> Shas, bool NoCommit);

/// <summary>One commit row of the revert dialog.</summary>
public sealed partial class RevertCommitItem : ObservableObject
{
    public RevertCommitItem(string sha, string shortSha, string subject)
    {
        Sha = sha; ShortSha = shortSha; Subject = subject;
    }
    public string Sha { get; }
    public string ShortSha { get; }
    public string Subject { get; }
    [ObservableProperty] private bool isSelected;
}

/// <summary>
/// Dialog view model for "Revert commits on this branch": lists the worktree's recent commits and
/// returns the checked ones (written from its caller in MainWindowViewModel.RevertCommitsAsync).
/// </summary>
public sealed partial class RevertDialogViewModel : ViewModelBase
{
    private readonly Guid _worktreeId;
    private readonly IServiceScopeFactory _scopeFactory;

    public RevertDialogViewModel(Guid worktreeId, string? branchName, IServiceScopeFactory scopeFactory)
    {
        _worktreeId = worktreeId;
        BranchName = branchName;
        _scopeFactory = scopeFactory;
    }

    public string? BranchName { get; }
    public ObservableCollection<RevertCommitItem> Commits { get; } = new();
    [ObservableProperty] private bool noCommit;
    public RevertDialogResult? Result { get; private set; }
    public Action<bool>? RequestClose { get; set; }

    public async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<IWorktreeService>().GetGraphAsync(_worktreeId, 100);
        Commits.Clear();
        foreach (var row in rows)
            Commits.Add(new RevertCommitItem(row.Commit.Sha.Value, row.Commit.ShortSha, row.Commit.Subject));
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Confirm()
    {
        var shas = Commits.Where(c => c.IsSelected).Select(c => c.Sha).ToList();
        if (shas.Count == 0) return;
        Result = new RevertDialogResult(shas, NoCommit);
        RequestClose?.Invoke(true);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
