/*
 * Completes a speculative workspace launch. It awaits the pre-created worktree, then checks that
 * the speculation is still Live after registration and after agent preparation. It then adopts the
 * worktree through a scoped terminal worktree service and records a startup override for the path.
 * Finally it selects the workspace and raises an event asking a terminal host to deliver the
 * startup command and prompt. A missing service factory, a missing worktree, a lost Live status or
 * an adoption failure each return null instead of the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Lifecycle of a speculative worktree handle; the launch below proceeds only while the handle
    /// is Live and marks it Adopted on success.
    /// </summary>
    internal enum SpeculationStatus
    {
        Pending,
        Live,
        TornDown,
        Failed,
        Adopted,
        Discarded
    }

    internal async Task<string?> FinishSpeculativeLaunchAsync(
        SpeculationHandle handle, CreateWorkspaceDialogResult choices, SourceIssueRef sourceIssue, Guid repositoryId)
    {
        if (_scopeFactory is null)
        {
            return null;
        }
        var worktree = await handle.Creation;
        if (worktree is null)
        {
            return null;
        }
        await RegisterSpeculationWhenReadyAsync(handle);
        if (handle.Status is not SpeculationStatus.Live)
        {
            return null;
        }

        var recordedLaunch = RecordedLaunch(choices);
        await PrepareAgentLaunchAsync(recordedLaunch.HarnessKind, choices.ClaudeConfigDir);
        // Status is checked again because the awaited preparation gives other code a chance to
        // move the handle out of Live.
        if (handle.Status is not SpeculationStatus.Live)
        {
            return null;
        }

        try
        {
            // Each adoption gets its own DI scope, disposed at the end of the block; an exception
            // returns null before any view-model state changes.
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>()
                .AdoptSpeculativeTerminalWorktreeAsync(worktree, sourceIssue,
                    recordedLaunch.HarnessKind, recordedLaunch.Command, recordedLaunch.ClaudeProfileId, RecordedPrompt(choices, recordedLaunch));
        }
        catch (Exception)
        {
            return null;
        }

        handle.Status = SpeculationStatus.Adopted;
        // Once adopted, the path stops tracking a speculation, and the override keeps the command,
        // prompt and config dir for later terminal hosts.
        _speculationsByPath.Remove(worktree.Path);
        _startupOverrides[worktree.Path] = new TerminalStartup(
            choices.StartupCommand,
            StartupPrompt(choices),
            choices.ClaudeConfigDir);
        PrimaryTabFor(worktree.Path)?.RaiseHarnessChanged();

        await PersistHarnessChoiceAsync(choices);

        _repositoryId = repositoryId;
        _axisOwnerPath = worktree.Path;
        SelectedWorkspacePath = worktree.Path;
        TerminalWorktreeCreated?.Invoke(this, EventArgs.Empty);
        var primary = PrimaryTabFor(worktree.Path);
        // Without a primary tab the plain startup command is used, and a null from DecorateLaunch
        // falls back to it too.
        var launch = primary is null
            ? choices.StartupCommand
            : DecorateLaunch(choices.StartupCommand, worktree.Path, primary.Key, choices.ClaudeConfigDir)
                ?? choices.StartupCommand;
        var speculativePrompt = PlacePrompt(launch, StartupPrompt(choices), worktree.Path);
        var speculativeDelivery = new StartupDeliveryRequest(
            worktree.Path,
            speculativePrompt.Command ?? launch,
            speculativePrompt.Prompt,
            speculativePrompt.LaunchId,
            speculativePrompt.ArgumentCommand,
            speculativePrompt.SubmitTypedPrompt);
        StartupDeliveryRequested?.Invoke(this, speculativeDelivery);
        if (speculativeDelivery.Delivered)
        {
            // Delivery succeeded — consume the override so no subsequent terminal host replays a stale prompt.
            if (_startupOverrides.TryGetValue(worktree.Path, out var startup))
            {
                _startupOverrides[worktree.Path] = startup with { Prompt = null };
            }
        }
        else
        {
            // When no host delivered the prompt, the override keeps its prompt and the composer
            // releases this launch id.
            _promptComposer?.Release(speculativePrompt.LaunchId);
        }
        return worktree.Path;
    }
}
