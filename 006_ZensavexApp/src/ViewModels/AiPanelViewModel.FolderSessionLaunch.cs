/*
 * Runs the panel's create-workspace flow for a folder: it shows a dialog, creates the folder
 * session in a background service, and then starts or holds the agent for it. The dialog, in
 * onboarding mode, can reserve a session id and save the attempt before it closes, and that id is
 * passed on to the creation request. Creation progress reaches the preparation view model through
 * CallerContextProgress, which also captures the session id early. Shared panel state
 * (_preparations, _folderSessionByRoot, FolderPreparation, _readyFolderLaunch) tracks the
 * preparation while it runs and is tidied up in the finally block.
 */
using System.Buffers;
using System.Diagnostics;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>
    /// <see cref="IProgress{T}"/> whose report continuation is posted to the synchronization context the
    /// instance was constructed on: produce on a background thread, mutate the view’s collections on the
    /// caller’s thread instead of the default worker-thread pool continuation. A caller on a pool thread
    /// continues inline.
    /// </summary>
    private sealed partial class CallerContextProgress<T> : IProgress<T>
    {
        public void Report(T value)
        {
            // With no captured context, or when already on it, the handler runs inline; otherwise
            // it is posted there.
            if (_context is null || SynchronizationContext.Current == _context)
            {
                _handler?.Invoke(value);
            }
            else
            {
                // The static lambda receives the closure as its state, so value is carried into
                // the posted call.
                _context.Post(static state => ((Action)state!).Invoke(), new Action(() => _handler?.Invoke(value)));
            }
        }
    }

    /// <summary>
    /// Returns null, with no session created, when there is no scope factory, no dialog service or
    /// owner, or the dialog is dismissed without a folder session; otherwise it returns a Created,
    /// Cancelled or Failed outcome.
    /// </summary>
    public async Task<FolderSessionLaunchOutcome?> CreateFolderSessionAsync(
        FolderSessionLaunchTarget target,
        string? seedPrompt = null,
        Action<CreateWorkspaceDialogResult>? onConfirmed = null,
        OnboardingCreateMode? onboarding = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_scopeFactory is null)
        {
            return null;
        }

        // Set only by the onboarding BeforeCloseAsync callback, after both the reservation and the
        // saved attempt have completed.
        Guid? reservedSessionId = null;
        CreateWorkspaceDialogResult confirmed;
        // The dialog scope is disposed before preparation starts, and creation uses its own scope.
        using (var dialogScope = _scopeFactory.CreateScope())
        {
            var dialogs = dialogScope.ServiceProvider.GetService<IDialogService>();
            if (dialogs is null || !dialogs.HasOwner)
            {
                return null;
            }

            await RefreshAgentCommandAsync(false);
            var defaults = await WorkspaceDefaultsLoader.LoadForFolderAsync(_scopeFactory, CancellationToken.None);

            var dialogVm = CreateWorkspaceDialogViewModel.ForFolder(_scopeFactory, target);
            if (!string.IsNullOrWhiteSpace(seedPrompt))
            {
                dialogVm.Prompt = seedPrompt;
            }

            if (onboarding is not null)
            {
                dialogVm.EnterOnboarding(onboarding);
                dialogVm.BeforeCloseAsync = async (composed, text) =>
                {
                    var reservedId = await ReserveFolderSessionIdAsync();
                    await onboarding.SaveAttemptAsync(new OnboardingReservation.FolderSession(reservedId), composed, text);
                    reservedSessionId = reservedId;
                };
            }

            dialogVm.ApplyDefaults(defaults);
            if (onboarding is not null)
            {
                dialogVm.ApplyOnboardingRetry();
            }

            dialogVm.StartFolderScan();
            // A false dialog result or a result without FolderSession counts as a dismissal;
            // onboarding keeps the typed prompt as a draft.
            if (!await dialogs.ShowDialogAsync<bool>(dialogVm) || dialogVm.Result is not { FolderSession: not null } result)
            {
                if (onboarding is not null)
                {
                    await onboarding.SaveDraftAsync(dialogVm.Prompt);
                }

                return null;
            }

            confirmed = result;
            onConfirmed?.Invoke(confirmed);
        }

        // Timing starts after confirmation, so ElapsedMs in the log leaves out the time spent in
        // the dialog.
        var clock = Stopwatch.StartNew();
        var cancellation = new CancellationTokenSource();
        var preparation = new FolderSessionPreparationViewModel(target.DisplayName, cancellation);
        // Registered before any awaited work; the finally block removes it whatever the outcome.
        _preparations.Add((preparation, target.SourceRoot));
        AttachPreparation(preparation, target.SourceRoot);
        WorkspaceLaunchStarted?.Invoke(this, EventArgs.Empty);

        var launch = RecordedLaunch(confirmed);
        var recordedPrompt = RecordedPrompt(confirmed, launch, null);
        var startup = new TerminalStartup(confirmed.StartupCommand, StartupPrompt(confirmed), confirmed.ClaudeConfigDir, null, null, false);
        Guid? sessionId = null;
        Exception? failure = null;
        FolderSessionLaunchOutcome outcome;

        try
        {
            await PrepareAgentLaunchAsync(launch.HarnessKind, confirmed.ClaudeConfigDir);
            cancellation.Token.ThrowIfCancellationRequested();

            // The first report that carries a session id records it, so a cancellation or failure
            // before CreateAsync returns can still report that id.
            var progress = new CallerContextProgress<FolderSessionProgress>(p =>
            {
                if (sessionId is null)
                {
                    sessionId = p.SessionId;
                }

                preparation.Report(p);
            });

            FolderSessionCreated created;
            using (var scope = _scopeFactory.CreateScope())
            {
                created = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().CreateAsync(
                    new CreateFolderSessionRequest(
                        target.FolderId,
                        confirmed.FolderSession.Scan,
                        FolderSessionNames.Next(target.ExistingSessionNames),
                        confirmed.FolderSession.ContinueFromCommittedHead,
                        confirmed.FolderSession.SizeConfirmed,
                        launch.HarnessKind,
                        launch.Command,
                        launch.ClaudeProfileId,
                        recordedPrompt,
                        reservedSessionId),
                    progress,
                    cancellation.Token);
            }

            // The returned id replaces any id from progress; preparation.SessionId is filled only
            // if a report did not already set it, and a later session for the same workspace root
            // overwrites the mapping.
            sessionId = created.SessionId;
            preparation.SessionId ??= created.SessionId;
            _folderSessionByRoot[created.WorkspaceRoot] = created.SessionId;

            var prepared = new PreparedFolderLaunch(preparation, created, confirmed, startup, onboarding is null);
            FolderAgentLaunchResult agentLaunch;
            // The agent starts now only while this preparation is still the attached one and
            // MayBootFirstLaunch allows it; otherwise the harness choice is saved and the prepared
            // launch is held, reported as Held.
            if (FolderPreparation == preparation && MayBootFirstLaunch)
            {
                agentLaunch = await LaunchPreparedFolderSessionAsync(prepared);
            }
            else
            {
                await PersistHarnessChoiceAsync(confirmed, onboarding is null);
                HoldFirstLaunch(prepared);
                agentLaunch = FolderAgentLaunchResult.Held(HeldLaunchReason);
            }

            outcome = FolderSessionLaunchOutcome.Created(created.SessionId, created.WorkspaceRoot, agentLaunch);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as a failure: it logs at Information level and does not
            // call the onboarding failure callback.
            outcome = FolderSessionLaunchOutcome.Cancelled(sessionId);
        }
        catch (FolderSessionPreparationException ex)
        {
            failure = ex;
            // The exception's own session id is preferred and its recovery flag is kept; any other
            // exception reports false for recovery.
            outcome = FolderSessionLaunchOutcome.Failed(ex.SessionId ?? sessionId, ex.Message, ex.LeftNeedsRecovery);
            onboarding?.OnCreateFailed?.Invoke(ex);
        }
        catch (Exception ex)
        {
            failure = ex;
            outcome = FolderSessionLaunchOutcome.Failed(sessionId, ex.Message, false);
            onboarding?.OnCreateFailed?.Invoke(ex);
        }
        finally
        {
            _preparations.RemoveAll(p => p.Item1 == preparation);
            // The preparation is detached only if it is still shown and was not kept as the ready
            // launch, so a held launch keeps its preparation attached.
            if (FolderPreparation == preparation && _readyFolderLaunch?.Preparation != preparation)
            {
                DetachFolderPreparation(true);
            }
        }

        // Warning level is used only when an exception was caught; created and cancelled outcomes
        // log at Information.
        Log.Write(
            failure is null ? LogEventLevel.Information : LogEventLevel.Warning,
            failure,
            "Folder session launch: {Outcome} (agent launched {AgentLaunched}) for folder {FolderId}, session {SessionId}; {ElapsedMs} ms",
            outcome.Kind,
            outcome.AgentLaunched,
            target.FolderId,
            outcome.SessionId,
            clock.ElapsedMilliseconds);

        return outcome;
    }
}
