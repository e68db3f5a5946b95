using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Version + manual check/download/apply for <c>UpdateDialog</c>. Opening the dialog
/// checks once on its own; the button downloads and restarts.
/// The update service is resolved from a fresh scope per action.
/// </summary>
public partial class UpdateDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>False until a load attempt starts; see <see cref="StartLoadAsync"/>.</summary>
    private bool _loadStarted;

    public UpdateDialogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    // The view wires these; the VM stays headless-testable.
    public Action? RequestClose { get; set; }
    public Func<Task<bool>>? ConfirmRestartAsync { get; set; }

    // Cancelled when the dialog is dismissed: stops its load and download.
    private readonly CancellationTokenSource _dismissed = new();

    [ObservableProperty]
    private string currentVersion = string.Empty;

    [ObservableProperty]
    private string? availableVersion;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isUpdateAvailable;

    [ObservableProperty]
    private bool isDownloading;

    [ObservableProperty]
    private int downloadProgress;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>Runs the first check when the dialog opens; later calls do nothing.</summary>
    internal async Task StartLoadAsync()
    {
        // Only the flag set inside LoadAsync blocks a second start, so an explicit LoadAsync call
        // also counts as the first check.
        if (_loadStarted) return;
        try { await LoadAsync(_dismissed.Token); }
        // LoadAsync reports its own failures on the status line.
        catch (Exception) { }
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        _loadStarted = true;
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = "Checking for updates…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var updates = scope.ServiceProvider.GetRequiredService<IUpdateService>();
            CurrentVersion = updates.CurrentVersion;
            var available = await updates.CheckAsync(cancellationToken);
            // A check that returns after dismissal leaves the status as it was instead of updating
            // a closed dialog.
            if (cancellationToken.IsCancellationRequested) return;

            if (available is null)
            {
                IsUpdateAvailable = false;
                AvailableVersion = null;
                StatusMessage = "You are on the latest version.";
            }
            else
            {
                IsUpdateAvailable = true;
                AvailableVersion = available.AvailableVersion;
                StatusMessage = $"Version {available.AvailableVersion} is available.";
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return; // dialog closed mid-load: the finally still clears IsBusy
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = "Couldn't check for updates. Try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DownloadAndRestartAsync()
    {
        // Only runs after a check found a newer version; the button does nothing otherwise.
        if (!IsUpdateAvailable) return;
        // Captured once so download, confirm and apply all observe the same dismissal.
        var token = _dismissed.Token;
        if (token.IsCancellationRequested) return;
        IsDownloading = true;
        DownloadProgress = 0;
        ErrorMessage = null;
        StatusMessage = "Downloading update…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var updates = scope.ServiceProvider.GetRequiredService<IUpdateService>();
            // Progress<int> captures the current synchronization context, so reports arrive on the
            // thread that started the command.
            var progress = new Progress<int>(p => DownloadProgress = p);
            await updates.DownloadAsync(progress, token);
            if (token.IsCancellationRequested) return; // dismissed mid-download: restart nothing
            // ApplyAndRestart restarts without asking, so confirm first when a prompt is wired;
            // with no prompt, restart right away.
            var confirm = ConfirmRestartAsync;
            if (confirm is not null)
            {
                StatusMessage = "Update downloaded.";
                // Declining keeps the downloaded update and returns without restarting; the
                // finally still clears IsDownloading.
                if (!await confirm())
                {
                    StatusMessage = "Update downloaded. Restart when you're ready.";
                    return;
                }
                // The prompt can stay open while the dialog is dismissed, so the token is checked
                // again before restarting.
                if (token.IsCancellationRequested) return;
            }
            StatusMessage = "Restarting…";
            // Called while the scope is still alive, since the using ends it when the try block
            // exits.
            updates.ApplyAndRestart();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return; // dialog closed mid-download: the finally clears IsDownloading, no restart fires
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = "Couldn't download the update. Try again.";
        }
        finally
        {
            IsDownloading = false;
        }
    }

    /// <summary>Cancels the dialog's load and download once it is dismissed.</summary>
    public void NotifyDismissed()
    {
        // Cancelling a source already cancelled does nothing, so calling this more than once is
        // harmless.
        _dismissed.Cancel();
    }

    [RelayCommand]
    private void Close()
    {
        // Cancels before closing so running work sees the dismissal before the view goes away.
        NotifyDismissed();
        RequestClose?.Invoke();
    }
}
