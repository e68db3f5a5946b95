/*
 * Combines six settings sections into one tab, all built from the same scope factory. When a
 * child's ErrorMessage changes, the parent sets its own message to the first non-null one in a
 * fixed section order. LoadAsync loads the sections in sequence and skips those that already
 * loaded without error. SaveAsync writes the dirty editor, notification and tips sections and
 * stops at the first failure. Both commands hold IsBusy while they run and re-announce
 * HasUnsavedChanges when they finish.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Composite for the General settings tab. Aggregates editor and notification sections.
/// </summary>
public partial class GeneralSettingsViewModel : ViewModelBase
{
    public ExternalEditorSettingsViewModel Editor { get; }
    public NotificationSettingsViewModel Notifications { get; }
    public GettingStartedSettingsViewModel Tips { get; }
    public HealthSettingsViewModel Health { get; }
    public ExperimentalSettingsViewModel Advanced { get; }
    public DiagnosticsSettingsViewModel Diagnostics { get; }

    /// <summary>
    /// Only the editor, notification and tips sections count here, so edits in Health, Advanced or
    /// Diagnostics never make this true.
    /// </summary>
    public bool HasUnsavedChanges =>
        Editor.HasUnsavedChanges
        || Notifications.HasUnsavedChanges
        || Tips.HasUnsavedChanges;

    public GeneralSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        Editor = new ExternalEditorSettingsViewModel(scopeFactory);
        Notifications = new NotificationSettingsViewModel(scopeFactory);
        // nameof(ErrorMessage) gives the plain property name, so it matches the child's own
        // ErrorMessage notification. This handler is attached before Tips is assigned, hence the
        // ?. read.
        Notifications.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ErrorMessage))
                ErrorMessage = Editor.ErrorMessage ?? Notifications.ErrorMessage ?? Tips?.ErrorMessage;
        };
        Tips = new GettingStartedSettingsViewModel(scopeFactory);
        Health = new HealthSettingsViewModel(scopeFactory);
        Advanced = new ExperimentalSettingsViewModel(scopeFactory);
        Diagnostics = new DiagnosticsSettingsViewModel(scopeFactory);
        Diagnostics.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ErrorMessage))
                ErrorMessage = Editor.ErrorMessage ?? Notifications.ErrorMessage ?? Tips.ErrorMessage ?? Diagnostics.ErrorMessage;
        };

        // Tips is the only section whose HasUnsavedChanges notifications are forwarded, so the
        // composite flag is re-announced as soon as the tips toggle changes.
        Tips.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ErrorMessage))
                ErrorMessage = Editor.ErrorMessage
                    ?? Notifications.ErrorMessage
                    ?? Tips.ErrorMessage;
            else if (change.PropertyName == nameof(HasUnsavedChanges))
                OnPropertyChanged(nameof(HasUnsavedChanges));
        };
    }

    /// <summary>
    /// Holds the children whose load ended with a null ErrorMessage, by reference. LoadChildAsync
    /// skips these on later calls, while failed children are tried again.
    /// </summary>
    private readonly HashSet<ViewModelBase> _loaded = [];

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Sections load one after another, and Notifications is not loaded here. A failure in
            // Editor does not stop the later loads, and the first non-null message in this order
            // becomes the tab's error.
            await LoadChildAsync(Editor, Editor.LoadAsync);
            await LoadChildAsync(Tips, Tips.LoadAsync);
            await LoadChildAsync(Health, Health.LoadAsync);
            await LoadChildAsync(Advanced, Advanced.LoadAsync);
            await LoadChildAsync(Diagnostics, Diagnostics.LoadAsync);
            ErrorMessage = Editor.ErrorMessage ?? Tips.ErrorMessage
                ?? Health.ErrorMessage ?? Advanced.ErrorMessage
                ?? Diagnostics.ErrorMessage;
        }
        finally
        {
            IsBusy = false;
            // Loaded children set new baselines, so the computed flag is raised again for anything
            // bound to it.
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }
    }

    /// <summary>
    /// Load a child section until it succeeds once. After that it is never re-read,
    /// so revisiting this dialog keeps the already loaded form and its baseline.
    /// </summary>
    private async Task LoadChildAsync(ViewModelBase child, Func<Task> load)
    {
        if (_loaded.Contains(child))
            return;

        await load();

        if (child.ErrorMessage is null)
            _loaded.Add(child);
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Only dirty sections are saved, in order, and a failure ends the method. For example,
            // if the editor save fails, pending notification and tips edits are not written.
            if (Editor.HasUnsavedChanges)
            {
                await Editor.SaveCommand.ExecuteAsync(null);
                if (Editor.ErrorMessage is not null)
                {
                    ErrorMessage = Editor.ErrorMessage;
                    return;
                }
            }

            if (Notifications.HasUnsavedChanges)
            {
                await Notifications.SaveCommand.ExecuteAsync(null);
                if (Notifications.ErrorMessage is not null)
                {
                    ErrorMessage = Notifications.ErrorMessage;
                    return;
                }
            }

            if (Tips.HasUnsavedChanges)
            {
                await Tips.SaveCommand.ExecuteAsync(null);
                if (Tips.ErrorMessage is not null)
                {
                    ErrorMessage = Tips.ErrorMessage;
                    return;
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
