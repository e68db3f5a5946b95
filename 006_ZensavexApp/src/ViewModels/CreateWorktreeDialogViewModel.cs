/*
 * Backs a dialog that gathers the inputs for a new worktree of one repository and, when confirmed,
 * packages them into a CreateWorktreeRequest exposed through Result. LoadBranchesAsync fills
 * AvailableBranches from IWorktreeService and preselects the first entry. The bound fields feed
 * the computed CanCreate, which gates Create. Create and Cancel report the outcome through the
 * RequestClose callback, and the result is true only after Result has been assigned. Each service
 * call resolves its service from a new scope that is disposed when the call ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class CreateWorktreeDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string targetPath = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool createNewBranch = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string newBranchName = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string selectedExistingBranch;
    /// <summary>
    /// Changing TicketRef refreshes validity, the error text, the branch preview and CanCreate in
    /// one step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(IsTicketRefValid))]
    [NotifyPropertyChangedFor(nameof(TicketRefValidationError))]
    [NotifyPropertyChangedFor(nameof(BranchPreview))]
    private string ticketRef = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool isLoading;
    [ObservableProperty] private string errorMessage;

    public CreateWorktreeRequest Result { get; private set; }
    public System.Action<bool> RequestClose { get; set; }
    public ObservableCollection<string> AvailableBranches { get; } = new();

    public CreateWorktreeDialogViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
    }

    public bool IsTicketRefValid =>
        string.IsNullOrEmpty(TicketRef) || TicketRefValidator.IsValid(TicketRef);

    public string? TicketRefValidationError =>
        !string.IsNullOrEmpty(TicketRef) && !TicketRefValidator.IsValid(TicketRef)
            ? "Enter a ticket ID such as AB-1234 or #42."
            : null;

    public string? BranchPreview =>
        !string.IsNullOrEmpty(TicketRef) && TicketRefValidator.IsValid(TicketRef)
            ? $"Branch: {TicketRefValidator.NormalizeBranchName(TicketRef)}"
            : null;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a new branch passes either with a non-blank, valid
    /// NewBranchName or with a valid TicketRef alone. For example, an empty NewBranchName plus a
    /// valid TicketRef gives true, and Create then derives the name from TicketRef.
    /// </summary>
    public bool CanCreate =>
        !IsLoading &&
        !string.IsNullOrWhiteSpace(TargetPath) &&
        IsTicketRefValid &&
        (CreateNewBranch
            ? (!string.IsNullOrWhiteSpace(NewBranchName) && IsValidBranchName(NewBranchName) ||
               (!string.IsNullOrEmpty(TicketRef) && TicketRefValidator.IsValid(TicketRef)))
            : SelectedExistingBranch != null);

    /// <summary>
    /// IsLoading blocks CanCreate while loading. On failure the exception message goes to
    /// ErrorMessage, and the finally block always clears the flag.
    /// </summary>
    public async Task LoadBranchesAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var branches = await service.ListBranchesAsync(_repositoryId, cancellationToken);
            // Clearing first keeps repeated loads from duplicating entries.
            AvailableBranches.Clear();
            foreach (var branch in branches)
                AvailableBranches.Add(branch);

            // Preselecting the first branch lets existing-branch mode satisfy CanCreate as soon as
            // any branches exist.
            if (AvailableBranches.Count > 0)
                SelectedExistingBranch = AvailableBranches[0];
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
    /// A blank or cancelled selection leaves TargetPath unchanged, and errors from the picker are
    /// swallowed.
    /// </summary>
    [RelayCommand]
    private async Task BrowseTargetPathAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var folderPicker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            var selected = await folderPicker.PickFolderAsync("Select destination folder for workspace");
            if (!string.IsNullOrWhiteSpace(selected))
                TargetPath = selected;
        }
        catch
        {
            // Silently ignore picker errors
        }
    }

    [RelayCommand]
    private void Create()
    {
        // The command can run without the view's enable state, so CanCreate is rechecked here.
        if (!CanCreate) return;

        ErrorMessage = null;

        string? branchName;
        if (CreateNewBranch)
        {
            // An explicit NewBranchName takes precedence over the name derived from TicketRef. It
            // is trimmed here, although CanCreate validated the untrimmed text.
            if (!string.IsNullOrWhiteSpace(NewBranchName))
                branchName = NewBranchName.Trim();
            else if (!string.IsNullOrEmpty(TicketRef))
                branchName = TicketRefValidator.NormalizeBranchName(TicketRef);
            else
                branchName = null;
        }
        else
        {
            branchName = SelectedExistingBranch;
        }

        // TargetPath is trimmed, and a blank TicketRef is sent as null.
        Result = new CreateWorktreeRequest(
            _repositoryId,
            TargetPath.Trim(),
            branchName,
            CreateNewBranch,
            null,
            string.IsNullOrWhiteSpace(TicketRef) ? null : TicketRef.Trim());

        // Closing with true signals that Result now holds the request.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel leaves Result as it was and closes with false.
        RequestClose?.Invoke(false);
    }

    /// <summary>
    /// Delegates to the domain BranchName rules so the dialog and the domain agree on what is
    /// valid.
    /// </summary>
    private static bool IsValidBranchName(string name) =>
        BranchName.IsValid(name);
}
