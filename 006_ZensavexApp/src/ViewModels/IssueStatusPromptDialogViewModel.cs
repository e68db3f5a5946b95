using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>One status the prompt can move the task to, as its picker lists it.</summary>
public sealed record IssueStatusOptionRow(IssueStatusOption Option)
{
    public string Name => Option.DisplayName;

    public override string ToString() => Name;
}

/// <summary>
/// The "Update task status?" prompt offered after a workspace is started or a pull request is opened
/// for an issue-backed task. Written from its dialog (<c>IssueStatusPromptDialog.axaml</c>) and its
/// callers (the main window's status offer): it applies the chosen status through
/// <see cref="IIssueStatusService"/> in a scope of its own (the caller's scope ends when the dialog
/// returns), can remember the choice for the account, or stop the offer for good. The dialog closes
/// with <c>true</c> only when the status was changed.
/// </summary>
public sealed partial class IssueStatusPromptDialogViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IssueStatusTarget _target;
    private readonly IssueStatusSurface _surface;

    public IssueStatusPromptDialogViewModel(
        IServiceScopeFactory scopeFactory,
        IssueStatusTarget target,
        IssueStatusSurface surface,
        IssueStatusSnapshot options,
        string? rememberedStatus)
    {
        _scopeFactory = scopeFactory;
        _target = target;
        _surface = surface;
        CurrentStatusName = options.CurrentStatus;
        Options = new ObservableCollection<IssueStatusOptionRow>(options.Options.Select(o => new IssueStatusOptionRow(o)));
        // The remembered status is preselected when the tracker still offers it; otherwise the first option.
        selectedOption = Options.FirstOrDefault(o =>
                             rememberedStatus is not null
                             && (string.Equals(o.Name, rememberedStatus, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(o.Option.Id, rememberedStatus, StringComparison.Ordinal)))
                         ?? Options.FirstOrDefault();
    }

    /// <summary>Set by the dialog: closes it with whether the status was changed.</summary>
    public Action<bool>? RequestClose { get; set; }

    public string Message => _surface == IssueStatusSurface.PullRequestCreation
        ? $"You opened a pull request for {_target.Label}. Move it to a new status?"
        : $"You started work on {_target.Label}. Move it to a new status?";

    public string? CurrentStatusName { get; }

    public bool HasCurrentStatus => !string.IsNullOrEmpty(CurrentStatusName);

    public ObservableCollection<IssueStatusOptionRow> Options { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeStatus))]
    [NotifyCanExecuteChangedFor(nameof(ChangeStatusCommand))]
    private IssueStatusOptionRow? selectedOption;

    [ObservableProperty]
    private bool remember;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeStatus))]
    [NotifyCanExecuteChangedFor(nameof(ChangeStatusCommand))]
    private bool isBusy;

    public bool CanChangeStatus => SelectedOption is not null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanChangeStatus))]
    private async Task ChangeStatusAsync()
    {
        if (SelectedOption is not { } choice) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
            await service.ApplyAsync(_target.IssueId, choice.Option);
            // "Remember" makes the next offer for this account and step move the task without asking.
            if (Remember)
            {
                await service.SetDecisionAsync(_surface, _target.IntegrationAccountId,
                    new IssueStatusPromptDecision(IssueStatusPromptMode.Always, choice.Name));
            }
        }
        catch (Exception ex)
        {
            // The dialog stays open with the reason, so the user can pick another status or skip.
            ErrorMessage = $"Couldn't change the status of {_target.Label}: {ex.Message}";
            return;
        }
        finally
        {
            IsBusy = false;
        }
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Skip() => RequestClose?.Invoke(false);

    [RelayCommand]
    private async Task DontOfferAgainAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IIssueStatusService>().SetDecisionAsync(
                _surface, _target.IntegrationAccountId, new IssueStatusPromptDecision(IssueStatusPromptMode.Never, null));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Couldn't save the choice: {ex.Message}";
            return;
        }
        RequestClose?.Invoke(false);
    }
}
