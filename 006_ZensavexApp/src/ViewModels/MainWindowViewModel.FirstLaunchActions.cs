/*
 * Drives the main window's first-launch onboarding: creating, reopening, starting over, confirming
 * and restarting the first agent, and refreshing its status. The entry points that may create an
 * agent return Busy while a create is in flight. Otherwise they reload the setup store, then
 * either show the create dialog or reconcile the current attempt and route by its status.
 * Refreshes are coalesced so overlapping callers share one completion task.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.App.Views;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    /// <summary>
    /// Built on first access; the lambda reads IsolatedFolderSessions each time it is called, not
    /// once at construction.
    /// </summary>
    internal FirstLaunchTracker FirstLaunch =>
        _firstLaunch ??= new FirstLaunchTracker(_scopeFactory, () => IsolatedFolderSessions);

    internal event Action? FirstLaunchStatusChanged;

    private void NoteFirstLaunchStartedThisRun(Guid attemptId)
    {
        // The add and the lookup lock the same set, so they never touch it at the same time.
        lock (_firstLaunchesStartedThisRun)
        {
            _firstLaunchesStartedThisRun.Add(attemptId);
        }
    }

    private bool FirstLaunchStartedThisRun(Guid attemptId)
    {
        lock (_firstLaunchesStartedThisRun)
        {
            return _firstLaunchesStartedThisRun.Contains(attemptId);
        }
    }

    /// <summary>
    /// Item1 is the bound attempt id, Item3 a folder session id and Item4 a standalone session id;
    /// a non-null Item2 is required before a repository id is passed on restart.
    /// </summary>
    internal (Guid, string?, Guid?, Guid?)? FirstLaunchBinding => _firstLaunchBinding;

    internal async Task<FirstLaunchRunResult> RunOnboardingCreateAsync(SetupTarget target, string agentKind)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A create already in flight returns Busy before any loading or reconciling.
        if (_firstLaunchCreateInFlight.HasValue)
        {
            return FirstLaunchRunResult.Busy;
        }

        await LoadSetupForFirstLaunchAsync(true);
        // Only with no stored attempt does the dialog open with the First intent; an existing
        // attempt is reconciled and routed instead.
        if (SetupStore.Current.Attempt is null)
        {
            return await ShowOnboardingCreateAsync(target, agentKind, OnboardingCreateIntent.First, null);
        }

        var status = await ReconcileForRoutingAsync();
        return await RouteFirstLaunchAsync(status);
    }

    internal async Task<FirstLaunchRunResult> OpenFirstAgentAsync()
    {
        if (_firstLaunchCreateInFlight.HasValue)
        {
            return FirstLaunchRunResult.Busy;
        }

        await LoadSetupForFirstLaunchAsync(true);
        var status = await ReconcileForRoutingAsync();
        return await RouteFirstLaunchAsync(status);
    }

    internal async Task<FirstLaunchRunResult> StartOverWithAnotherAgentAsync()
    {
        if (_firstLaunchCreateInFlight.HasValue)
        {
            return FirstLaunchRunResult.Busy;
        }

        await LoadSetupForFirstLaunchAsync(true);
        var attempt = SetupStore.Current.Attempt;
        if (attempt is null)
        {
            return FirstLaunchRunResult.NoAttempt;
        }

        // A confirmed attempt is not started over; the call falls through to OpenFirstAgentAsync.
        if (attempt.ConfirmedAtUtc.HasValue)
        {
            return await OpenFirstAgentAsync();
        }

        var target = await TargetOfAsync(attempt);
        // An attempt whose target can't be resolved is routed by reconciled status rather than
        // reopening the dialog.
        if (target is null)
        {
            var status = await ReconcileForRoutingAsync();
            return await RouteFirstLaunchAsync(status);
        }

        return await ShowOnboardingCreateAsync(target, attempt.AgentKind, OnboardingCreateIntent.StartOver, attempt);
    }

    internal async Task<bool> ConfirmFirstLaunchAsync()
    {
        await LoadSetupForFirstLaunchAsync(false);
        // The bound attempt wins over the store's current one; with neither, the result is false
        // and ConfirmAttemptAsync is not called.
        var attemptId = _firstLaunchBinding is { } binding
            ? binding.Item1
            : SetupStore.Current.Attempt?.Id;
        return attemptId is { } id && await ConfirmAttemptAsync(id);
    }

    internal async Task<string?> RestartFirstAgentAsync()
    {
        if (AiPanel is null || _firstLaunchBinding is not { } binding)
        {
            return null;
        }

        // The bound directory comes first, else the path of the folder session in Item3; a blank
        // result returns null.
        var directory = BoundDirectory(binding)
            ?? (binding.Item3 is { } folderSessionId ? FindFolderSessionById(folderSessionId)?.Path : null);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        var attempt = SetupStore.Current.Attempt;
        // For example, a null Item2 yields a null repository id even when the attempt is a
        // repository attempt.
        Guid? repositoryId = binding.Item2 is null || attempt is null || !IsRepositoryAttempt(attempt)
            ? null
            : attempt.TargetId;

        StandaloneSessionNodeViewModel? session = null;
        // The standalone session is looked up only when the directory is missing, and a failed
        // folder check returns null before any restart.
        if (binding.Item4 is { } sessionId && !Directory.Exists(directory))
        {
            session = FindStandaloneSessionById(sessionId);
        }

        if (session is not null && !await EnsureStandaloneSessionFolderAsync(session))
        {
            return null;
        }

        return await AiPanel.RestartPrimaryTerminalAsync(directory, repositoryId);
    }

    internal Task RefreshFirstLaunchAsync()
    {
        // A call during a running refresh only asks the loop for one more pass and shares the
        // running task.
        if (_firstLaunchRefreshing)
        {
            _firstLaunchRefreshAgain = true;
            return _firstLaunchRefreshDone!.Task;
        }

        _firstLaunchRefreshing = true;
        var done = _firstLaunchRefreshDone = new TaskCompletionSource();
        _ = RunFirstLaunchRefreshAsync(done);
        return done.Task;
    }

    private async Task RunFirstLaunchRefreshAsync(TaskCompletionSource done)
    {
        try
        {
            await LoadSetupForFirstLaunchAsync(false);
            // The flag is cleared before each pass, so a request arriving mid-pass triggers
            // exactly one more.
            do
            {
                _firstLaunchRefreshAgain = false;
                await RefreshFirstLaunchOnceAsync();
            } while (_firstLaunchRefreshAgain);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Refreshing the first launch failed");
        }
        finally
        {
            // Runs even after a logged failure, so waiters are always released and later calls can
            // start a fresh refresh.
            _firstLaunchRefreshing = false;
            done.TrySetResult();
        }
    }
}
