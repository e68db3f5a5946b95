/*
 * Collects the inputs for creating a worktree and packages them as a CreateWorktreeRequest: a
 * target folder, either a new branch name or an existing branch, and an optional TicketRef.
 * LoadBranchesAsync fills AvailableBranches through IWorktreeService, and BrowseTargetPath fills
 * TargetPath from a folder picker. Every input property raises a change notification for
 * CanCreate, which gates Create. Create stores the request in Result before calling RequestClose
 * with true, while Cancel calls RequestClose with false, so Result stays null unless Create got
 * past its guard.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class CreateWorktreeDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Each input lists CanCreate as a dependent so that anything bound to CanCreate is
    /// re-evaluated whenever the user edits a field.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string targetPath = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool createNewBranch = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string newBranchName = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string? selectedExistingBranch;

    /// <summary>
    /// TicketRef feeds four derived properties, so all four are re-raised on every edit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(IsTicketRefValid))]
    [NotifyPropertyChangedFor(nameof(TicketRefValidationError))]
    [NotifyPropertyChangedFor(nameof(BranchPreview))]
    private string ticketRef = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool isLoading;

    [ObservableProperty]
    private string? errorMessage;

    public ObservableCollection<string> AvailableBranches { get; } = new();

    /// <summary>
    /// An empty TicketRef counts as valid because the field is optional; only non-empty text goes
    /// through the validator.
    /// </summary>
    public bool IsTicketRefValid => string.IsNullOrEmpty(TicketRef) || TicketRefValidator.IsValid(TicketRef);

    public string? TicketRefValidationError =>
        !string.IsNullOrEmpty(TicketRef) && !TicketRefValidator.IsValid(TicketRef)
            ? "Enter a ticket ID such as AB-1234 or #42."
            : null;

    public string? BranchPreview =>
        !string.IsNullOrEmpty(TicketRef) && TicketRefValidator.IsValid(TicketRef)
            ? $"Branch: {TicketRefValidator.NormalizeBranchName(TicketRef)}"
            : null;

    /// <summary>
    /// In new-branch mode, either a valid typed name or a valid TicketRef is enough. For example,
    /// an empty NewBranchName with a valid TicketRef gives true, and Create then derives the branch
    /// from the TicketRef. While IsLoading is true, this is always false.
    /// </summary>
    public bool CanCreate =>
        !IsLoading &&
        !string.IsNullOrWhiteSpace(TargetPath) &&
        IsTicketRefValid &&
        (CreateNewBranch
            ? (!string.IsNullOrWhiteSpace(NewBranchName) && IsValidBranchName(NewBranchName)) ||
              (!string.IsNullOrEmpty(TicketRef) && TicketRefValidator.IsValid(TicketRef))
            : SelectedExistingBranch is not null);

    public CreateWorktreeRequest? Result { get; private set; }

    public Action<bool>? RequestClose { get; set; }

    public CreateWorktreeDialogViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Setting IsLoading first keeps CanCreate false while the branch list is being fetched, and
    /// the finally block resets it even after a failure.
    /// </summary>
    public async Task LoadBranchesAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            // Each call gets its own DI scope, so the worktree service lives only for this call.
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var branches = await worktreeService.ListBranchesAsync(_repositoryId, cancellationToken);
            // The list is cleared before it is refilled, so repeated loads do not duplicate
            // entries.
            AvailableBranches.Clear();
            foreach (var branch in branches)
            {
                AvailableBranches.Add(branch);
            }
            // Preselecting the first branch makes existing-branch mode creatable at once; an empty
            // result leaves the previous selection unchanged.
            if (AvailableBranches.Count > 0)
            {
                SelectedExistingBranch = AvailableBranches[0];
            }
        }
        catch (Exception ex)
        {
            // A failed load leaves the dialog open with the exception text shown.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task BrowseTargetPathAsync()
    {
        // An exception from the picker is swallowed, so TargetPath keeps its previous value and no
        // message appears.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            var path = await picker.PickFolderAsync("Select destination folder for workspace");
            // A cancelled or blank pick keeps the path already entered.
            if (!string.IsNullOrWhiteSpace(path))
            {
                TargetPath = path;
            }
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void Create()
    {
        // The guard is re-checked here because the command can be invoked without regard to
        // CanCreate.
        if (!CanCreate)
        {
            return;
        }
        ErrorMessage = null;

        string? branchName;
        if (CreateNewBranch)
        {
            // A typed name takes precedence over one derived from TicketRef; CanCreate guarantees
            // that at least one of them is present.
            branchName = !string.IsNullOrWhiteSpace(NewBranchName)
                ? NewBranchName.Trim()
                : !string.IsNullOrEmpty(TicketRef)
                    ? TicketRefValidator.NormalizeBranchName(TicketRef)
                    : null;
        }
        else
        {
            // In existing-branch mode, CanCreate has already required a non-null selection.
            branchName = SelectedExistingBranch!;
        }

        // The path is trimmed and a blank TicketRef is sent as null; BaseBranch is always left
        // null by this dialog.
        Result = new CreateWorktreeRequest(
            _repositoryId,
            TargetPath.Trim(),
            branchName!,
            CreateNewBranch,
            BaseBranch: null,
            TicketRef: string.IsNullOrWhiteSpace(TicketRef) ? null : TicketRef.Trim());
        // Result is assigned before the close callback, so a handler reading Result on true sees
        // the request.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    private static bool IsValidBranchName(string name) => BranchName.IsValid(name);
}
