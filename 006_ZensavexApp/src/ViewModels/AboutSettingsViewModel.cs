using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Backs the About settings page. It shows the state of the update check and offers
/// "Check again" and download-and-restart. <see cref="Diagnostics"/> is a child view model
/// whose error messages this page takes over.
///
/// Checks go through the shared <see cref="IUpdateService"/>. On the first time the page is
/// shown it reports what an earlier check found and then runs one of its own. Scheduled
/// results are handed in by the main window (<see cref="ApplyScheduledFind"/>). Once
/// <see cref="Dismiss"/> has run, no check starts and late results are discarded.
/// </summary>
public partial class AboutSettingsViewModel : ViewModelBase
{
    private const string ScheduleText = "Zensavex also checks on its own at launch and every 6 hours.";

    private readonly IServiceScopeFactory _scopeFactory;

    private bool _shown;

    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(UpdateStatusText), nameof(UpdateDetailText),
        nameof(IsNotChecked), nameof(IsCheckingShown), nameof(IsUpToDate),
        nameof(IsUpdateAvailable), nameof(IsCheckFailed), nameof(IsUnsupported),
        nameof(ShowsCheckAgain)), NotifyCanExecuteChangedFor(nameof(DownloadAndRestartCommand))]
    private AboutUpdateState updateState;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpdateStatusText)),
     NotifyCanExecuteChangedFor(nameof(DownloadAndRestartCommand))]
    private string? availableVersion;

    /// <summary>
    /// Only CheckAgain depends on this flag. The visible checking text follows UpdateState instead,
    /// so a silent check can run while a previous result stays shown.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckAgainCommand))]
    private bool isChecking;

    /// <summary>The last available version shown while the page was on screen;
    /// <c>null</c> until one has been.</summary>
    public string? ShownAvailableVersion { get; private set; }

    /// <summary>Asks the window to download the given version and restart into it.</summary>
    public System.Action<string>? RequestDownloadAndRestart { get; set; }

    /// <summary>
    /// The window supplies this so the page can tell whether it is actually visible when a result
    /// arrives.
    /// </summary>
    public System.Func<bool>? IsPaneShown { get; set; }

    /// <summary>The check this page started most recently.</summary>
    internal Task CheckCompletion { get; private set; } = Task.CompletedTask;

    /// <summary>Cancelled once the page is dismissed: no check starts afterwards, and a
    /// result that lands later is discarded.</summary>
    private readonly CancellationTokenSource _dismissed = new();

    public DiagnosticsSettingsViewModel Diagnostics { get; }

    public string UpdateStatusText => UpdateState switch
    {
        AboutUpdateState.Checking => "Checking for updates…",
        AboutUpdateState.UpToDate => "You’re on the latest version.",
        AboutUpdateState.Available => $"Zensavex {AvailableVersion} is available.",
        AboutUpdateState.Failed => "Couldn’t check for updates just now.",
        AboutUpdateState.Unsupported => "Updates come with installed builds only.",
        _ => "Not checked yet.",
    };

    public string UpdateDetailText => UpdateState switch
    {
        AboutUpdateState.Available =>
            "Settings closes and the download starts at once in its own window. If agents "
            + "are running or a workflow has unsaved edits, Zensavex asks before it restarts.",
        AboutUpdateState.Unsupported =>
            "This copy of Zensavex wasn’t installed by its installer, so it can’t update itself.",
        _ => ScheduleText,
    };

    public bool IsNotChecked => UpdateState == AboutUpdateState.NotChecked;
    public bool IsCheckingShown => UpdateState == AboutUpdateState.Checking;
    public bool IsUpToDate => UpdateState == AboutUpdateState.UpToDate;
    public bool IsUpdateAvailable => UpdateState == AboutUpdateState.Available;
    public bool IsCheckFailed => UpdateState == AboutUpdateState.Failed;
    public bool IsUnsupported => UpdateState == AboutUpdateState.Unsupported;
    /// <summary>
    /// Neither state offers Check again. Available offers the download instead, and Unsupported
    /// cannot update.
    /// </summary>
    public bool ShowsCheckAgain => UpdateState is not AboutUpdateState.Available and not AboutUpdateState.Unsupported;

    /// <summary>
    /// This page has no text of its own to edit.
    /// </summary>
    public bool HasPendingTextChanges => false;

    public AboutSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        Diagnostics = new DiagnosticsSettingsViewModel(scopeFactory);
        // The child's error message is copied each time it changes. A change that happens before
        // this handler is attached is not copied.
        Diagnostics.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(DiagnosticsSettingsViewModel.ErrorMessage))
            {
                ErrorMessage = Diagnostics.ErrorMessage;
            }
        };
    }

    /// <summary>
    /// Loads the settings of <see cref="Diagnostics"/>.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => Diagnostics.LoadAsync();

    /// <summary>
    /// The page just came on screen. The first arrival, unless a check is running, shows what
    /// the last check found and starts a check of its own. Every arrival marks an available
    /// version on screen as seen. Does nothing once <see cref="Dismiss"/> has run.
    /// </summary>
    public Task OnShownAsync()
    {
        if (_dismissed.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // The flag is set only when a check actually starts. If a check is already running, the
        // first arrival is deferred and a later OnShownAsync runs it.
        if (!_shown && !IsChecking)
        {
            _shown = true;

            try
            {
                // The scope lives only for this read. If resolving or reading throws, the page
                // keeps its state, and the check that follows reports the failure.
                using var scope = _scopeFactory.CreateScope();
                var current = scope.ServiceProvider.GetRequiredService<IUpdateService>().LastResult;
                if (current is not null)
                {
                    Show(current);
                }
            }
            catch (Exception)
            {
                // The state stays as it is; the check below resolves the service again
                // and reports a failure there.
            }

            // Only these states give way to the checking state while the check runs.
            CheckCompletion = RunCheckAsync(showChecking: UpdateState
                is AboutUpdateState.NotChecked or AboutUpdateState.UpToDate or AboutUpdateState.Failed);
        }

        // This runs on every arrival, not just the first. Coming back to the page marks an already
        // shown Available version as seen.
        NoteShown(onScreen: true);
        return Task.CompletedTask;
    }

    /// <summary>Shows an update that the main window's scheduled check found, unless the
    /// page was dismissed.</summary>
    public void ApplyScheduledFind(UpdateInfoDto info)
    {
        if (_dismissed.IsCancellationRequested)
        {
            return;
        }

        // Unlike a check result, a scheduled find always counts as Available, whatever the state
        // is now.
        Show(AboutUpdateState.Available, info.AvailableVersion);
    }

    /// <summary>
    /// Marks the page as dismissed for good: no further check starts, and results that land
    /// afterwards are discarded.
    /// </summary>
    public void Dismiss()
    {
        // The second call returns early, so cancelling and notifying the command both happen only
        // once.
        if (_dismissed.IsCancellationRequested)
        {
            return;
        }

        _dismissed.Cancel();
        // This is raised by hand because CanCheckAgain depends on the dismissal, which is not an
        // observable property.
        CheckAgainCommand.NotifyCanExecuteChanged();
    }

    private bool CanCheckAgain => !IsChecking && !_dismissed.IsCancellationRequested;

    [RelayCommand(CanExecute = nameof(CanCheckAgain))]
    private Task CheckAgainAsync()
    {
        // CanExecute is advisory; a keyboard or automation invocation ignores it.
        if (!CanCheckAgain)
        {
            return Task.CompletedTask;
        }

        return CheckCompletion = RunCheckAsync(showChecking: true);
    }

    /// <summary>
    /// Both conditions are needed. Show(UpdateCheckResult) can pass Available with a null version
    /// if the result has no details.
    /// </summary>
    private bool CanDownloadAndRestart => UpdateState == AboutUpdateState.Available && AvailableVersion is not null;

    [RelayCommand(CanExecute = nameof(CanDownloadAndRestart))]
    private void DownloadAndRestart()
    {
        // The guard is checked again here because a caller can run the command without consulting
        // CanExecute.
        if (CanDownloadAndRestart && AvailableVersion is { } version)
        {
            RequestDownloadAndRestart?.Invoke(version);
        }
    }

    /// <summary>
    /// Runs one check through the shared update service, optionally showing the checking
    /// state while it runs. A result or failure that arrives after the page was dismissed is
    /// discarded.
    /// </summary>
    private async Task RunCheckAsync(bool showChecking)
    {
        // The token is read once before the first await. After Dismiss the same token is already
        // cancelled, so any later test sees the dismissal even though the check is still running.
        var token = _dismissed.Token;
        IsChecking = true;
        if (showChecking)
        {
            Show(AboutUpdateState.Checking);
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IUpdateService>();
            var result = await service.CheckAsync(token);
            // A service might finish without observing the token. This test still drops a result
            // that arrives after Dismiss, so nothing overwrites the state the user left.
            if (token.IsCancellationRequested)
            {
                // Dismissed while the check ran: the result is discarded.
                return;
            }

            if (result is not null)
            {
                Show(AboutUpdateState.Available, result.AvailableVersion);
            }
            else
            {
                // CheckAsync returns null both for a failed check and for an unsupported build, so
                // the service's LastResult is read to tell the two apart.
                var unsupported = service.LastResult?.Status == UpdateCheckStatus.Unsupported;
                Show(unsupported ? AboutUpdateState.Unsupported : AboutUpdateState.Failed);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The page was dismissed; nothing is shown.
        }
        catch (Exception)
        {
            // Shown as a failed check unless the page was dismissed meanwhile.
            if (!token.IsCancellationRequested)
            {
                Show(AboutUpdateState.Failed);
            }
        }
        finally
        {
            // This is cleared even after a dismissal or a failure, so IsChecking never stays set.
            // CheckAgain still stays disabled once the page is dismissed.
            IsChecking = false;
        }
    }

    /// <summary>
    /// Shows the result of a finished check; an available update without its details counts
    /// as a failed check.
    /// </summary>
    private void Show(UpdateCheckResult result)
        => Show(result.Status switch
        {
            UpdateCheckStatus.Available when result.Info is not null => AboutUpdateState.Available,
            UpdateCheckStatus.UpToDate => AboutUpdateState.UpToDate,
            UpdateCheckStatus.Unsupported => AboutUpdateState.Unsupported,
            _ => AboutUpdateState.Failed,
        }, result.Info?.AvailableVersion);

    private void Show(AboutUpdateState state, string? version = null)
    {
        // The version is cleared for every state except Available. That way UpdateStatusText and
        // the download command never act on a version left over from an older result.
        AvailableVersion = state == AboutUpdateState.Available ? version : null;
        // AvailableVersion is set before UpdateState. When UpdateState raises its change
        // notifications, the status text and the download command's CanExecute already see the
        // matching version.
        UpdateState = state;
        // This counts as seen only when the pane reports it is visible. A missing IsPaneShown
        // delegate counts as off screen, so a scheduled find that lands in the background is not
        // marked.
        NoteShown(IsPaneShown?.Invoke() == true);
    }

    /// <summary>
    /// Records the available version as seen while the page is on screen and
    /// <see cref="UpdateState"/> is Available.
    /// </summary>
    private void NoteShown(bool onScreen)
    {
        if (onScreen && UpdateState == AboutUpdateState.Available
            && AvailableVersion is { } version)
        {
            ShownAvailableVersion = version;
        }
    }
}

/// <summary>
/// One line of an account problem report: warning or muted text, with an optional link.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1515: A public record is the window's handoff to its tests.")]
public sealed record AccountProblemLine(
    bool IsWarning,
    string Text,
    string? LinkText = null,
    string? LinkUrl = null)
{
    /// <summary>Inverse of <see cref="IsWarning"/>.</summary>
    public bool IsMuted => !IsWarning;

    /// <summary>Whether <see cref="LinkText"/> is set.</summary>
    public bool HasLink => LinkText is not null;
}
