/*
 * Reports whether git-lfs is installed and lists and adds LFS tracking patterns for one worktree.
 * Each operation resolves ILfsService from a new DI scope. LoadAsync must run first: Available
 * starts null, and CanTrack stays false until it becomes true. After a pattern is tracked, the
 * list is fetched again from the service instead of being appended locally.
 */
using System.Collections.ObjectModel;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Git LFS dialog (<c>Views/LfsDialog.axaml</c>), opened by <c>MainWindowViewModel.OpenLfsAsync</c>
/// for the current workspace: shows whether git-lfs is installed, lists the workspace's
/// tracked patterns and tracks a new one there through <see cref="ILfsService"/>.
/// Written from the dialog's bindings and its caller.
/// </summary>
public partial class LfsDialogViewModel : ViewModelBase, IClosableViewModel
{
    private readonly Guid _worktreeId;
    private readonly IServiceScopeFactory _scopeFactory;

    public LfsDialogViewModel(Guid worktreeId, IServiceScopeFactory scopeFactory)
    {
        _worktreeId = worktreeId;
        _scopeFactory = scopeFactory;
        // IsBusy carries no NotifyPropertyChangedFor in this class, so this handler passes its
        // changes on to CanTrack.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) OnPropertyChanged(nameof(CanTrack));
        };
        // Fires on every Clear and Add, so during a reload HasNoPatterns is raised once per
        // pattern.
        TrackedPatterns.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoPatterns));
    }

    /// <summary>
    /// While loading, both IsInstalled and IsNotInstalled are false, so neither message shows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInstalled), nameof(IsNotInstalled), nameof(CanTrack))]
    private bool isLoading;

    /// <summary>Null until the first load has asked <see cref="ILfsService.IsAvailableAsync"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInstalled), nameof(IsNotInstalled), nameof(CanTrack))]
    private bool? available;

    /// <summary>
    /// Whitespace-only input keeps CanTrack false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTrack))]
    private string newPattern = string.Empty;

    [ObservableProperty]
    private string? statusText;

    [ObservableProperty]
    private string? errorText;

    public Action? RequestClose { get; set; }

    public ObservableCollection<string> TrackedPatterns { get; } = new();

    public bool IsInstalled => !IsLoading && Available == true;

    public bool IsNotInstalled => !IsLoading && Available == false;

    public bool HasNoPatterns => TrackedPatterns.Count == 0;

    public bool CanTrack => IsInstalled && !IsBusy && !string.IsNullOrWhiteSpace(NewPattern);

    /// <summary>Asks whether git-lfs is installed and, when it is, lists the tracked patterns.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        ErrorText = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var lfs = scope.ServiceProvider.GetRequiredService<ILfsService>();
            // If this call throws, Available keeps its earlier value. On the first load that is
            // null, so only ErrorText shows.
            Available = await lfs.IsAvailableAsync(cancellationToken);
            // When git-lfs is missing, patterns are not fetched and the list keeps whatever it
            // held.
            if (Available == true)
            {
                await ReloadPatternsAsync(lfs, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and propagates, but the finally block still clears
            // IsLoading.
            ErrorText = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task TrackPatternAsync()
    {
        // The command has no CanExecute guard, so CanTrack is checked again here. The pattern is
        // trimmed, so " *.psd " becomes "*.psd".
        var pattern = NewPattern.Trim();
        if (!CanTrack || pattern.Length == 0)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        StatusText = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var lfs = scope.ServiceProvider.GetRequiredService<ILfsService>();
            await lfs.TrackPatternAsync(_worktreeId, pattern);
            // The command has no token of its own, so the reload runs uncancellable.
            await ReloadPatternsAsync(lfs, CancellationToken.None);
            // The input is cleared only on success; after a failure the text stays for editing.
            NewPattern = string.Empty;
            StatusText = $"Tracking {pattern}. Commit .gitattributes to share it.";
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private async Task ReloadPatternsAsync(ILfsService lfs, CancellationToken cancellationToken)
    {
        // The fetch finishes before the list is cleared, so the old patterns stay visible while
        // waiting and remain if the fetch throws.
        var patterns = await lfs.GetTrackedPatternsAsync(_worktreeId, cancellationToken);
        TrackedPatterns.Clear();
        foreach (var pattern in patterns)
        {
            TrackedPatterns.Add(pattern);
        }
    }
}
