/*
 * Combines five settings child view models into one page and coordinates their loading, saving,
 * busy flag and error text. The constructor builds every child from the same scope factory.
 * Handlers on Notifications and Tips lift their error text into this page's ErrorMessage, and the
 * Tips handler also re-raises its HasUnsavedChanges. LoadAsync loads four children one after
 * another and remembers each success, so a later call only retries the ones that failed. SaveAsync
 * saves only children with edits, in a fixed order, and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Local settings that shape Zensavex on this device.
/// </summary>
public partial class GeneralSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Holds children whose last load left ErrorMessage null; LoadChildAsync consults it so those
    /// are skipped on later LoadAsync calls.
    /// </summary>
    private readonly HashSet<ViewModelBase> _loaded = [];

    public GeneralSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        Editor = new ExternalEditorSettingsViewModel(scopeFactory);
        Notifications = new NotificationSettingsViewModel(scopeFactory);
        // nameof(ErrorMessage) is the string "ErrorMessage", so this matches the child's own
        // property. Tips is read with ?. because it is only assigned further down, after this
        // handler is attached.
        Notifications.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ErrorMessage))
                ErrorMessage = Editor.ErrorMessage ?? Notifications.ErrorMessage ?? Tips?.ErrorMessage;
        };
        Tips = new GettingStartedSettingsViewModel(scopeFactory);
        Health = new HealthSettingsViewModel(scopeFactory);
        Advanced = new ExperimentalSettingsViewModel(scopeFactory);
        // One event carries one property name, so the error branch returns before the
        // HasUnsavedChanges check.
        Tips.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ErrorMessage))
            {
                ErrorMessage = Editor.ErrorMessage ?? Notifications.ErrorMessage ?? Tips.ErrorMessage;
                return;
            }

            if (change.PropertyName == nameof(HasUnsavedChanges))
                OnPropertyChanged(nameof(HasUnsavedChanges));
        };
    }

    public ExternalEditorSettingsViewModel Editor { get; }
    public NotificationSettingsViewModel Notifications { get; }
    public GettingStartedSettingsViewModel Tips { get; }
    public HealthSettingsViewModel Health { get; }
    public ExperimentalSettingsViewModel Advanced { get; }
    /// <summary>
    /// True if any one of Editor, Notifications or Tips has pending edits.
    /// </summary>
    public bool HasUnsavedChanges => Editor.HasUnsavedChanges
        || Notifications.HasUnsavedChanges
        || Tips.HasUnsavedChanges;

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Each child is awaited before the next starts. For example, if Editor fails and Tips
            // succeeds, a second LoadAsync reloads only Editor.
            await LoadChildAsync(Editor, Editor.LoadAsync);
            await LoadChildAsync(Tips, Tips.LoadAsync);
            await LoadChildAsync(Health, Health.LoadAsync);
            await LoadChildAsync(Advanced, Advanced.LoadAsync);
            // Reports the first non-null error in the order Editor, Tips, Health, Advanced.
            ErrorMessage = Editor.ErrorMessage
                ?? Tips.ErrorMessage
                ?? Health.ErrorMessage
                ?? Advanced.ErrorMessage;
        }
        finally
        {
            IsBusy = false;
            // A child with pending changes can raise this property-changed event before
            // Load has won the busy guard; wake the command after the whole load finishes.
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }
    }

    private async Task LoadChildAsync(ViewModelBase child, Func<Task> load)
    {
        if (_loaded.Contains(child))
            return;

        await load();
        // A failed load leaves the child out of _loaded, so it is tried again next time.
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
            // Clean children are not saved at all.
            if (Editor.HasUnsavedChanges)
            {
                await Editor.SaveCommand.ExecuteAsync(null);
                // Stops on this error, so Notifications and Tips are not saved; finally still
                // clears IsBusy and raises HasUnsavedChanges.
                if (Editor.ErrorMessage is { } editorError)
                {
                    ErrorMessage = editorError;
                    return;
                }
            }

            // Local settings have independent state machines but the same save
            // entry point. Fix the first child's failure before its sibling's.
            if (Notifications.HasUnsavedChanges)
            {
                await Notifications.SaveCommand.ExecuteAsync(null);
                if (Notifications.ErrorMessage is { } notificationError)
                {
                    ErrorMessage = notificationError;
                    return;
                }
            }

            if (Tips.HasUnsavedChanges)
            {
                await Tips.SaveCommand.ExecuteAsync(null);
                // Tips is the last step, so no return is needed after recording its error.
                if (Tips.ErrorMessage is { } tipsError)
                    ErrorMessage = tipsError;
            }
        }
        finally { IsBusy = false; OnPropertyChanged(nameof(HasUnsavedChanges)); }
    }
}
