using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>One row in the picker's repository list.</summary>
public sealed record PickRepositoryItem(Guid Id, string DisplayName, string Path);

/// <summary>
/// ViewModel for the "Start workspace from a pasted link…" picker. Shown when a
/// link can't be matched against a known repository — the user picks one of their existing
/// repositories, which confirms the match for this and all future links. Mirrors
/// <see cref="CloneRepositoryDialogViewModel"/> in structure (loaded-gated IsEmpty, result
/// capture, caller-bound Close request).
/// </summary>
/// <remarks>
/// **Tests** — drive through the VM directly (construct over a real
/// <see cref="IServiceScopeFactory"/>; no view shell, no window). Required seams:
/// <list type="bullet">
///   <item><description><see cref="LoadAsync"/> — active repositories sorted by display name,
///   first one preselected, IsEmpty only after load.</description></item>
///   <item><description><see cref="ConfirmCommand"/> — sets <see cref="Result"/> (the chosen
///   RepositoryId) + closes; CanConfirm false until a selection exists.</description></item>
///   <item><description><see cref="CancelCommand"/> — closes without setting Result.</description></item>
/// </list>
/// </remarks>
public partial class PickRepositoryDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    public PickRepositoryDialogViewModel(
        IServiceScopeFactory scopeFactory,
        string? taskTitle = null,
        string? taskSource = null)
    {
        _scopeFactory = scopeFactory;
        // Null and whitespace-only values both end up as empty or blank text, so HasTaskContext is
        // false for either of them.
        TaskTitle = taskTitle?.Trim() ?? string.Empty;
        TaskSource = taskSource?.Trim() ?? string.Empty;
    }

    /// <summary>Optional task context: title of the task the workspace will be started for.</summary>
    public string TaskTitle { get; }

    /// <summary>Optional task context: source display (e.g. "GitHub #123"). Shown alongside the title.</summary>
    public string TaskSource { get; }

    /// <summary>True when the picker is being opened from a task (showing its context header).</summary>
    public bool HasTaskContext => !string.IsNullOrWhiteSpace(TaskTitle);

    /// <summary>Explanatory text under the dialog title; names the task when there is one.</summary>
    public string Description => HasTaskContext
        ? "Start a workspace for “" + TaskTitle + "”. Choose a local repository for this task."
        : "Choose a repository for the new workspace.";

    /// <summary>
    /// The repositories to choose from. The host binds an
    /// <c>ItemsControl.ItemsSource</c> to this.
    /// </summary>
    public ObservableCollection<PickRepositoryItem> Repositories { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private PickRepositoryItem? _selectedRepository;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _loaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading = true;

    /// <summary>True when there are no repositories available to pick (empty state).</summary>
    public bool IsEmpty => Loaded && !IsLoading && Repositories.Count == 0;

    /// <summary>True when Confirm is enabled (a repository is selected).</summary>
    public bool CanConfirm => SelectedRepository is not null;

    /// <summary>
    /// The chosen repository id after the user confirms, or null if they cancelled (or nothing).
    /// The host reads this after it observes the dialog close.
    /// </summary>
    public Guid? Result { get; private set; }

    /// <summary>
    /// Asks the hosting shell to close the modal dialog. Set by whoever shows the dialog
    /// immediately after construction (see <see cref="AddRepositoryDialogViewModel.RequestClose"/>
    /// for the rationale); the argument is the dialog result (true on confirm, false on cancel).
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>Loads active repositories. Call once the widget is visible so the empty/loading states show meanwhile.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Raised again even though the field starts true, so a repeated load puts the view back
        // into its loading state before the await.
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repoService = scope.ServiceProvider.GetRequiredService<IRepoService>();
            // Any exception or cancellation here propagates to the caller, but the finally block
            // still marks the load as finished.
            var repositories = await repoService.ListRepositoriesAsync(cancellationToken);

            // Cleared only after the service call returns, so the previous list stays visible
            // while the new one is fetched.
            Repositories.Clear();
            // CurrentCultureIgnoreCase folds case so a PascalCase repo name
            // does not sort below every lower-cased one.
            foreach (var repo in repositories
                         .Where(r => r.Status == Domain.Enums.RepositoryStatus.Active)
                         .OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                Repositories.Add(new PickRepositoryItem(repo.Id, repo.DisplayName, repo.CanonicalPath));
            }

            // Default to the first repository so Confirm is immediately usable.
            SelectedRepository = Repositories.FirstOrDefault();
        }
        finally
        {
            // Loaded is set before IsLoading drops, so IsEmpty can never read true from a list
            // that has not been fetched yet, and it stays false until both flags settle.
            Loaded = true;
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        // Guards direct invocation; the generated command has no CanExecute tied to CanConfirm, so
        // the button alone does not block an empty selection.
        if (!CanConfirm)
        {
            return;
        }

        // CanConfirm was checked just above, so the selection is non-null here; Result stays null
        // on every path that does not reach this line.
        Result = SelectedRepository!.Id;
        // The host reads Result after the close, so it has to be set before this call runs.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
