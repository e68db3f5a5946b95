/*
 * Lists a repository's submodules and runs init, update and sync against ISubmoduleService, with a
 * row type that turns each SubmoduleInfo into display strings. LoadAsync replaces Submodules from
 * the service in a fresh scope. Each command goes through RunMutationAsync, which manages busy,
 * status and error state and reloads the list only after success. An optional isSuppressed
 * delegate, re-read on every access, blocks the first load and all mutations. IsBusy drives CanAct
 * and the three commands' CanExecute.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One submodule row in the Settings → Submodules panel. Wraps the cheap
/// <see cref="SubmoduleInfo"/> DTO; the describe text is supplied by the
/// service in the DTO's <c>Describe</c> field.
/// </summary>
public sealed class SubmoduleRowViewModel
{
    public SubmoduleRowViewModel(SubmoduleInfo info)
    {
        Path = info.Path;
        Sha = (string)info.Sha;
        // Sha keeps the full string from an explicit conversion, while ShortSha takes an
        // 8-character abbreviation from the same value.
        ShortSha = info.Sha.Abbreviated(8);
        Describe = info.Describe;
        State = info.State;
    }

    public string Path { get; }

    /// <summary>Full commit SHA pinned by the outer repo.</summary>
    public string Sha { get; }

    /// <summary>Eight-char prefix used in lists.</summary>
    public string ShortSha { get; }

    /// <summary>
    /// Describe output for the pinned commit.
    /// </summary>
    public string Describe { get; }

    public SubmoduleState State { get; }

    /// <summary>Glyph the row prefixes to summarise state.</summary>
    public string StateGlyph => State switch
    {
        SubmoduleState.UpToDate => "✓",
        SubmoduleState.Uninitialized => "○",
        SubmoduleState.OutOfDate => "●",
        SubmoduleState.Conflict => "⚠",
        _ => string.Empty,
    };

    public string StateLabel => State switch
    {
        SubmoduleState.UpToDate => "Up to date",
        SubmoduleState.Uninitialized => "Uninitialized",
        SubmoduleState.OutOfDate => "Out of date",
        SubmoduleState.Conflict => "Conflict",
        _ => State.ToString(),
    };
}

/// <summary>
/// Advanced settings panel exposing the in-repo submodule lifecycle commands
/// (init / update / sync).
/// </summary>
public partial class SubmodulesPanelViewModel : ViewModelBase
{
    public SubmodulesPanelViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory, Func<bool>? isSuppressed = null)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
        _isSuppressed = isSuppressed ?? (() => false);
        // The collection's count raises no property notification of its own, so every Clear or Add
        // re-raises HasNoSubmodules; while IsLoading is true it still reads false.
        Submodules.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoSubmodules));
    }

    private readonly Guid _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Func<bool> _isSuppressed;
    private bool _loadedOnce;

    public bool HasNoSubmodules => Submodules.Count == 0 && !IsLoading;

    /// <summary>
    /// Change notifications for CanAct and CanExecute fire only when IsBusy changes; a change in
    /// the suppression delegate's result alone does not raise them.
    /// </summary>
    public bool CanAct => !IsBusy && !IsSuppressed;

    public bool IsSuppressed => _isSuppressed();

    public ObservableCollection<SubmoduleRowViewModel> Submodules { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoSubmodules))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    [NotifyCanExecuteChangedFor(nameof(InitCommand), nameof(UpdateCommand), nameof(SyncCommand))]
    private bool isBusy;

    /// <summary>
    /// UpdateInit and UpdateRecursive are read when UpdateCommand runs and passed straight to the
    /// service.
    /// </summary>
    [ObservableProperty]
    private bool updateInit = true;

    [ObservableProperty]
    private bool updateRecursive;

    [ObservableProperty]
    private string? statusMessage;

    public Task EnsureLoadedAsync()
    {
        // A suppressed call leaves _loadedOnce unset, so a later call loads once suppression
        // lifts. The flag is set before the load starts, so a failed first load still counts and a
        // retry must call LoadAsync directly.
        if (_loadedOnce || IsSuppressed)
        {
            return Task.CompletedTask;
        }

        _loadedOnce = true;
        return LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ISubmoduleService>();
            var list = await svc.GetAsync(_repositoryId);
            // Clearing happens only after the service returns, so if GetAsync throws, the previous
            // rows stay and only ErrorMessage changes.
            Submodules.Clear();
            foreach (var info in list)
            {
                Submodules.Add(new SubmoduleRowViewModel(info));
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

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task InitAsync() => RunMutationAsync(
        svc => svc.InitAsync(_repositoryId),
        successMessage: "Initialized submodules.");

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task UpdateAsync() => RunMutationAsync(
        svc => svc.UpdateAsync(_repositoryId, UpdateInit, UpdateRecursive),
        successMessage: "Updated submodules.");

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task SyncAsync() => RunMutationAsync(
        svc => svc.SyncAsync(_repositoryId),
        successMessage: "Synced submodule URLs.");

    private async Task RunMutationAsync(Func<ISubmoduleService, Task> mutate, string successMessage)
    {
        // Checked again at run time because CanExecute is not re-evaluated when only suppression
        // changes; a suppressed call returns without touching any state.
        if (IsSuppressed)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        var succeeded = false;
        try
        {
            // The scope is disposed before the success message and reload, so LoadAsync works in
            // its own scope.
            using (var scope = _scopeFactory.CreateScope())
            {
                var svc = scope.ServiceProvider.GetRequiredService<ISubmoduleService>();
                await mutate(svc);
            }

            StatusMessage = successMessage;
            succeeded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs after IsBusy is cleared and outside the try. A reload failure goes to
        // ErrorMessage through LoadAsync's own catch while StatusMessage still shows success.
        if (succeeded)
        {
            await LoadAsync();
        }
    }
}
