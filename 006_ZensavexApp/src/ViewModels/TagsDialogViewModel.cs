/*
 * Every tag operation resolves ITagService, or the confirm dialog service, from a new
 * dependency-injection scope that is disposed when that call ends. LoadAsync rebuilds Tags and
 * tries to keep the same tag selected. CreateAsync and DeleteAsync call LoadAsync when they
 * finish, but the push commands do not. IsLoading and IsBusy feed every Can* property, and the
 * create, delete and push commands check those properties on entry. Failures are caught and shown
 * through ErrorMessage instead of being thrown, and Close passes ChangedRepository to
 * RequestClose.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the tags dialog. Lists local tags, supports creating
/// lightweight or annotated tags (with optional target commit SHA),
/// deleting, and pushing one or all tags to a remote.
/// </summary>
public partial class TagsDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// True while LoadAsync runs. Every Can* property reads this flag, so each one is notified when
    /// it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanCreateTag),
        nameof(CanActOnSelected),
        nameof(CanPushTag),
        nameof(CanPushAllTags))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanCreateTag),
        nameof(CanActOnSelected),
        nameof(CanPushTag),
        nameof(CanPushAllTags))]
    private bool isBusy;

    /// <summary>
    /// Only the selected-tag and push checks read this, so only they are notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActOnSelected), nameof(CanPushTag))]
    private TagItemViewModel? selectedTag;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>Invoked when the dialog requests to close.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>True once a tag was created or deleted, so the caller
    /// can refresh the tag indicators.</summary>
    public bool ChangedRepository { get; private set; }

    public ObservableCollection<TagItemViewModel> Tags { get; } = new();

    /// <summary>
    /// This is computed, so nothing raises its change event automatically. LoadAsync raises it by
    /// hand, and it stays false during a reload so the empty state does not flash.
    /// </summary>
    public bool HasNoTags => Tags.Count == 0 && !IsLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateTag))]
    private string newTagName = string.Empty;

    [ObservableProperty]
    private string newTagMessage = string.Empty;

    [ObservableProperty]
    private string newTagTargetSha = string.Empty;

    /// <summary>
    /// Starts as "origin" and is trimmed only when a push runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPushTag), nameof(CanPushAllTags))]
    private string remoteName = "origin";

    public bool CanCreateTag => !IsLoading && !IsBusy &&
        !string.IsNullOrWhiteSpace(NewTagName);

    public bool CanActOnSelected => !IsLoading && !IsBusy &&
        SelectedTag is not null;

    public bool CanPushTag => !IsLoading && !IsBusy &&
        SelectedTag is not null &&
        !string.IsNullOrWhiteSpace(RemoteName);

    /// <summary>
    /// Tags.Count changes do not notify this property, so LoadAsync raises it explicitly after
    /// rebuilding the list.
    /// </summary>
    public bool CanPushAllTags => !IsLoading && !IsBusy &&
        Tags.Count > 0 &&
        !string.IsNullOrWhiteSpace(RemoteName);

    public TagsDialogViewModel(
        Guid repositoryId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var tagService = scope.ServiceProvider
                .GetRequiredService<ITagService>();
            var tags = await tagService.ListAsync(
                _repositoryId, cancellationToken);

            // The name is captured before clearing. If "v1.2" is still listed it is reselected, if
            // it is gone the first tag is chosen, and an empty list leaves the selection null.
            var previousName = SelectedTag?.Name;
            Tags.Clear();
            foreach (var tag in tags)
                Tags.Add(new TagItemViewModel(tag));

            SelectedTag = previousName is not null
                ? Tags.FirstOrDefault(t => t.Name == previousName)
                    ?? Tags.FirstOrDefault()
                : Tags.FirstOrDefault();

            // These are raised again in finally because IsLoading changes there, and HasNoTags
            // depends on it.
            OnPropertyChanged(nameof(HasNoTags));
            OnPropertyChanged(nameof(CanPushAllTags));
        }
        catch (Exception ex)
        {
            // If listing throws before Clear, Tags keeps its previous contents. ErrorMessage is
            // never cleared here.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoTags));
            OnPropertyChanged(nameof(CanPushAllTags));
        }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // The generated command has no CanExecute, so this guard is the only thing that blocks
        // creation while busy or when the name is blank.
        if (!CanCreateTag)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var name = NewTagName.Trim();
            // A blank message or SHA is passed as null, not as an empty string. For example, "  "
            // becomes null.
            var message = string.IsNullOrWhiteSpace(NewTagMessage)
                ? null
                : NewTagMessage.Trim();
            var targetSha = string.IsNullOrWhiteSpace(NewTagTargetSha)
                ? null
                : NewTagTargetSha.Trim();
            using (var scope = _scopeFactory.CreateScope())
            {
                var tagService = scope.ServiceProvider
                    .GetRequiredService<ITagService>();
                await tagService.CreateAsync(
                    _repositoryId, name, targetSha, message);
            }
            // The inputs are cleared only on success, so a failed attempt keeps the typed values
            // for a retry.
            NewTagName = string.Empty;
            NewTagMessage = string.Empty;
            NewTagTargetSha = string.Empty;
            ChangedRepository = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // Reload runs after the finally block has cleared IsBusy, and it runs whether or not
        // creation succeeded. LoadAsync leaves ErrorMessage alone, so a creation failure set above
        // stays shown after the reload.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (!CanActOnSelected || SelectedTag is null)
            return;

        // The name is captured before the confirm dialog is awaited, because SelectedTag can
        // change while the dialog is open.
        var tagName = SelectedTag.Name;
        using (var scope = _scopeFactory.CreateScope())
        {
            var confirm = scope.ServiceProvider
                .GetRequiredService<IConfirmDialogService>();
            // Declining returns before IsBusy is set or ErrorMessage is cleared, so an earlier
            // error stays shown.
            if (!await confirm.ConfirmDeleteTagAsync(tagName))
                return;
        }

        // IsBusy is set only after confirmation, so the Can* properties stay true while the dialog
        // is showing.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var tagService = scope.ServiceProvider
                    .GetRequiredService<ITagService>();
                await tagService.DeleteAsync(_repositoryId, tagName);
            }
            ChangedRepository = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // Reload even after a failed delete so the list matches the repository. The error message
        // stays, as in CreateAsync.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PushAsync()
    {
        if (!CanPushTag || SelectedTag is null)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // For example, " origin " becomes "origin" before it is passed to the service.
            var remoteName = RemoteName.Trim();
            using var scope = _scopeFactory.CreateScope();
            var tagService = scope.ServiceProvider
                .GetRequiredService<ITagService>();
            // A push does not set ChangedRepository and does not reload the list, so the dialog's
            // state is unchanged apart from a possible error.
            await tagService.PushAsync(
                _repositoryId, remoteName, SelectedTag.Name);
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
    private async Task PushAllAsync()
    {
        // This requires at least one listed tag, even though the service pushes by repository and
        // remote only.
        if (!CanPushAllTags)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var remoteName = RemoteName.Trim();
            using var scope = _scopeFactory.CreateScope();
            var tagService = scope.ServiceProvider
                .GetRequiredService<ITagService>();
            await tagService.PushAllAsync(
                _repositoryId, remoteName);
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
    private void Close()
    {
        // Close does not check IsBusy, so the dialog can close while an operation is still
        // running.
        RequestClose?.Invoke(ChangedRepository);
    }
}
