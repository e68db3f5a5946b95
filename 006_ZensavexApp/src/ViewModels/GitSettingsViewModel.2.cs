/*
 * Combines three child settings view models into one page. It relays their property changes as its
 * own pending and unsaved flags, and maps a single tab value onto three boolean selectors for the
 * view. It also drives loading and saving across the children. Loading runs the children in a
 * fixed order and remembers which ones loaded without error, so repeat loads skip them. Saving
 * writes only Identity and Configuration. IsBusy and ErrorMessage come from the base class, and
 * both operations re-raise HasUnsavedChanges when they finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Host view model for the tabbed Git Settings page. Owns three child view
/// models — Identity, Configuration, Credentials — and one shared Load /
/// Save pipeline. Save walks the children with unsaved edits in sequence
/// and stops at the first error.
/// </summary>
public partial class GitSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The three Is…Selected properties are computed from this field, so the attribute raises
    /// change notifications for them whenever the tab changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdentitySelected), nameof(IsConfigurationSelected), nameof(IsCredentialsSelected))]
    private GitSettingsTab selectedTab;

    public GitUserSettingsViewModel Identity { get; }
    public GitConfigEditorDialogViewModel Configuration { get; }
    public GitCredentialsSettingsViewModel Credentials { get; }

    /// <summary>
    /// Non-null only when the page is scoped to a specific repository.
    /// </summary>
    public string? RepositoryScopeNote { get; }

    /// <summary>
    /// Whether the repository scope note is shown for the currently
    /// selected tab. The note is hidden while Credentials is selected.
    /// </summary>
    public bool ShowRepositoryScopeNote
        => !IsCredentialsSelected && RepositoryScopeNote != null;

    /// <summary>
    /// Forwarded to every child.
    /// </summary>
    public SettingsCommitCoordinator? Commits
    {
        // The getter reads from Identity only, while the setter pushes the same value to every
        // child, so Identity's value stands for all three.
        get => Identity.Commits;
        set
        {
            Identity.Commits = value;
            Configuration.Commits = value;
            Credentials.Commits = value;
        }
    }

    /// <summary>
    /// True when any tab has editable text that hasn't been written to
    /// disk yet.
    /// </summary>
    public bool HasPendingTextChanges
        => Identity.HasPendingTextChanges
           || Configuration.HasPendingTextChanges
           || Credentials.HasPendingTextChanges;

    public void DiscardTextChanges()
    {
        Identity.DiscardTextChanges();
        Configuration.DiscardTextChanges();
        Credentials.DiscardTextChanges();
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    /// <summary>
    /// Assigning false is ignored, so unchecking one option leaves the selection as it is until
    /// another option is set to true.
    /// </summary>
    public bool IsIdentitySelected
    {
        get => SelectedTab == GitSettingsTab.Identity;
        set { if (value) SelectedTab = GitSettingsTab.Identity; }
    }

    public bool IsConfigurationSelected
    {
        // The Configuration tab corresponds to the Behavior enum value.
        get => SelectedTab == GitSettingsTab.Behavior;
        set { if (value) SelectedTab = GitSettingsTab.Behavior; }
    }

    public bool IsCredentialsSelected
    {
        // The Credentials tab corresponds to the Authentication enum value.
        get => SelectedTab == GitSettingsTab.Authentication;
        set { if (value) SelectedTab = GitSettingsTab.Authentication; }
    }

    /// <summary>
    /// True when either child has unsaved edits.
    /// </summary>
    public bool HasUnsavedChanges => Identity.HasUnsavedChanges || Configuration.HasUnsavedChanges;

    /// <summary>
    /// Holds children whose last load finished with a null ErrorMessage. Nothing here removes
    /// entries, so later LoadAsync calls only retry children that failed or were never loaded.
    /// </summary>
    private readonly HashSet<ViewModelBase> _loadedChildren = [];

    public GitSettingsViewModel(IServiceScopeFactory scopeFactory, string? repoPath, Guid? repositoryId, string? repoDisplayName)
    {
        Identity = new GitUserSettingsViewModel(scopeFactory, repoPath, repositoryId);
        Configuration = new GitConfigEditorDialogViewModel(repositoryId, scopeFactory);
        Credentials = new GitCredentialsSettingsViewModel(scopeFactory);

        // Any change on a child re-raises the aggregate flags. Credentials raises only
        // HasPendingTextChanges because it is not part of HasUnsavedChanges.
        Identity.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(HasPendingTextChanges)); OnPropertyChanged(nameof(HasUnsavedChanges)); };
        Configuration.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(HasPendingTextChanges)); OnPropertyChanged(nameof(HasUnsavedChanges)); };
        Credentials.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));

        // For example, "main" gives "Repository: main". Passing null leaves the note hidden.
        RepositoryScopeNote = repoDisplayName == null ? null : $"Repository: {repoDisplayName}";
    }

    /// <summary>
    /// ShowRepositoryScopeNote depends on IsCredentialsSelected, so it has to be raised by hand
    /// when the tab changes.
    /// </summary>
    partial void OnSelectedTabChanged(GitSettingsTab value)
        => OnPropertyChanged(nameof(ShowRepositoryScopeNote));

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The children load one after another. A child that sets an error does not stop the
            // ones after it.
            await LoadChildAsync(Identity, Identity.LoadAsync);
            await LoadChildAsync(Configuration, Configuration.LoadAsync);
            await LoadChildAsync(Credentials, Credentials.LoadAsync);

            // Only one error is shown: the first non-null one, checked in the order Identity,
            // Configuration, Credentials.
            ErrorMessage = Identity.ErrorMessage
                ?? Configuration.ErrorMessage
                ?? Credentials.ErrorMessage;
        }
        finally
        {
            IsBusy = false;
            // This runs in finally, so the flag refreshes even if a child load throws.
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }
    }

    private async Task LoadChildAsync(ViewModelBase child, Func<Task> load)
    {
        if (_loadedChildren.Contains(child))
            return;
        await load();
        // A child that ends with an error is not recorded, so the next LoadAsync retries it.
        if (child.ErrorMessage == null)
            _loadedChildren.Add(child);
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Credentials has no save step here.
            if (Identity.HasUnsavedChanges)
            {
                await Identity.SaveCommand.ExecuteAsync(null);
                if (Identity.ErrorMessage != null)
                {
                    // The page jumps to the failing tab, and returning here keeps Configuration
                    // from being saved after Identity has failed.
                    SelectedTab = GitSettingsTab.Identity;
                    ErrorMessage = Identity.ErrorMessage;
                    return;
                }
            }

            if (Configuration.HasUnsavedChanges)
            {
                await Configuration.SaveCuratedCommand.ExecuteAsync(null);
                if (Configuration.ErrorMessage != null)
                {
                    // No return is needed here because this is the last save step.
                    SelectedTab = GitSettingsTab.Behavior;
                    ErrorMessage = Configuration.ErrorMessage;
                }
            }
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }
    }
}
