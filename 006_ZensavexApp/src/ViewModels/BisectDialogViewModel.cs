/*
 * Drives a dialog for stepping through a bisect on one worktree. Every command goes through
 * RunBisectAsync, which resolves an IBisectService from a new scope, stores the BisectStatus it
 * returns in Status, and records any failure in ErrorMessage. The derived display and
 * CanStart/CanMark properties all read from Status, so replacing it refreshes the whole dialog and
 * re-checks which commands are enabled.
 */
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the Git Bisect dialog — binary-searches for the commit that
/// introduced a regression.
/// </summary>
public partial class BisectDialogViewModel : ViewModelBase, IClosableViewModel
{
    private readonly Guid _worktreeId;
    private readonly IServiceScopeFactory _scopeFactory;

    public Action? RequestClose { get; set; }

    /// <summary>
    /// Notifying the generated commands lets their CanStart and CanMark checks re-evaluate while
    /// an operation runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(CanMark))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(MarkGoodCommand), nameof(MarkBadCommand), nameof(SkipCommand))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(InProgress),
        nameof(CurrentSha), nameof(CurrentSubject), nameof(RevisionsLeftText),
        nameof(FirstBadSha), nameof(HasFirstBad), nameof(HasCurrent),
        nameof(CanStart), nameof(CanMark))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(MarkGoodCommand), nameof(MarkBadCommand), nameof(SkipCommand))]
    private BisectStatus status = new(false, null, null, null, null);

    public bool InProgress => Status.InProgress;
    public bool HasCurrent => !string.IsNullOrEmpty(Status.CurrentSha);
    public string? CurrentSha => Status.CurrentSha;
    public string? CurrentSubject => Status.CurrentSubject;
    public string? FirstBadSha => Status.FirstBadSha;
    public bool HasFirstBad => !string.IsNullOrEmpty(Status.FirstBadSha);
    /// <summary>
    /// For example, 1 gives "1 revision left to test" and 3 gives "3 revisions left to test". A
    /// null count gives an empty string.
    /// </summary>
    public string RevisionsLeftText => Status.RevisionsLeft is { } n
        ? $"{n} revision{(n == 1 ? "" : "s")} left to test"
        : string.Empty;

    /// <summary>
    /// Each check requires not busy, and they split on InProgress, so Start and the mark commands
    /// are never enabled together.
    /// </summary>
    public bool CanStart => !IsBusy && !InProgress;
    public bool CanMark => !IsBusy && InProgress;

    public BisectDialogViewModel(Guid worktreeId, IServiceScopeFactory scopeFactory)
    {
        _worktreeId = worktreeId;
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task LoadAsync() => RunBisectAsync(svc => svc.GetStatusAsync(_worktreeId));

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task StartAsync() => RunBisectAsync(svc => svc.StartAsync(_worktreeId));

    [RelayCommand(CanExecute = nameof(CanMark))]
    private Task MarkGoodAsync() => RunBisectAsync(svc => svc.GoodAsync(_worktreeId));

    [RelayCommand(CanExecute = nameof(CanMark))]
    private Task MarkBadAsync() => RunBisectAsync(svc => svc.BadAsync(_worktreeId));

    [RelayCommand(CanExecute = nameof(CanMark))]
    private Task SkipAsync() => RunBisectAsync(svc => svc.SkipAsync(_worktreeId));

    [RelayCommand]
    private Task ResetAsync()
        => RunBisectAsync(async svc => { await svc.ResetAsync(_worktreeId); return await svc.GetStatusAsync(_worktreeId); });

    /// <summary>
    /// Each call uses its own scope, which is disposed when the action finishes. If the action
    /// throws, Status keeps its previous value and only the error message is shown.
    /// </summary>
    private async Task RunBisectAsync(Func<IBisectService, Task<BisectStatus>> action)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IBisectService>();
            Status = await action(svc);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
