using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services;

/// <summary>
/// Resolves all the launch defaults the New Workspace form pre-fills: the repository's branches and
/// default branch, the harness preference, the custom agent command, the model / effort / permission
/// mode / UltraCode, and whether Claude Code is installed locally. Run inside a service scope
/// because the settings and worktree services are resolved from it.
/// </summary>
public static class WorkspaceDefaultsLoader
{
    /// <summary>Loads the defaults for the workspace form opened over a managed repository.</summary>
    public static Task<WorkspaceDefaults> LoadAsync(
        Guid repositoryId, IServiceScopeFactory scopeFactory, CancellationToken cancellationToken = default)
    {
        return LoadCoreAsync(repositoryId, scopeFactory, cancellationToken);
    }

    /// <summary>
    /// Loads the defaults for the workspace form opened over a plain (unmanaged) folder. There is no
    /// managed repository, so the branch list is empty, but every harness/launch setting still
    /// applies.
    /// </summary>
    public static Task<WorkspaceDefaults> LoadForFolderAsync(
        IServiceScopeFactory scopeFactory, CancellationToken cancellationToken = default)
    {
        return LoadCoreAsync(null, scopeFactory, cancellationToken);
    }

    /// <summary>Loads the defaults for a session with no repository (no project chosen): no branches.</summary>
    public static Task<WorkspaceDefaults> LoadWithoutRepositoryAsync(
        IServiceScopeFactory scopeFactory, CancellationToken cancellationToken = default)
        => LoadCoreAsync(null, scopeFactory, cancellationToken);

    /// <summary>The repository's branch section alone, for a project switched to in the open form.</summary>
    public static async Task<RepositoryBranchDefaults> LoadBranchesAsync(
        Guid repositoryId, IServiceScopeFactory scopeFactory, CancellationToken cancellationToken = default)
        => (await LoadCoreAsync(repositoryId, scopeFactory, cancellationToken)).BranchSection;

    /// <summary>The managed repositories the Project chip offers, in the order the repository service lists them.</summary>
    public static async Task<IReadOnlyList<ProjectChoice>> LoadProjectsAsync(
        IServiceScopeFactory scopeFactory, CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var repositories = await scope.ServiceProvider.GetRequiredService<IRepoService>()
            .ListRepositoriesAsync(cancellationToken);
        return repositories
            .Select(r => ProjectChoice.ForRepository(r.Id, r.DisplayName, r.CanonicalPath))
            .ToList();
    }

    private static async Task<WorkspaceDefaults> LoadCoreAsync(
        Guid? repositoryId, IServiceScopeFactory scopeFactory, CancellationToken cancellationToken)
    {
        // Every service below is resolved from this one scope, and the scope is disposed when the
        // method returns, so nothing resolved here may be kept in the result beyond what it has
        // already produced.
        using var scope = scopeFactory.CreateScope();

        IReadOnlyList<string> branches = Array.Empty<string>();
        string? selectedBranch = null;
        string? branchesUnavailableReason = null;
        string? defaultBranch = null;

        // A null id means a plain folder: the branch list stays empty and no unavailability reason
        // is set, because there is nothing to fail.
        if (repositoryId is { } repoId)
        {
            try
            {
                branches = await scope.ServiceProvider.GetRequiredService<IWorktreeService>()
                    .ListBranchesAsync(repoId, cancellationToken);

                // Prefer the repository's actual default branch when it is in the list.
                var gitContext = scope.ServiceProvider.GetService<Zensavex.Application.Services.IGitContextResolver>();
                if (gitContext is not null)
                {
                    try
                    {
                        var repo = await gitContext.ResolveRepoAsync(repoId, cancellationToken);
                        defaultBranch = repo.DefaultBranch;
                    }
                    catch
                    {
                        // If the default branch cannot be resolved, the branch choice falls back
                        // to the first listed branch and no reason is shown.
                        defaultBranch = null;
                    }
                }

                // The comparison is ordinal, so a default of "Main" does not match "main". If
                // there is no match, the first branch is used, and an empty list selects nothing.
                selectedBranch = defaultBranch is not null && branches.Contains(defaultBranch, StringComparer.Ordinal)
                    ? defaultBranch
                    : branches.Count > 0 ? branches[0] : null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is never shown to the user as a branch-loading
                // error.
                throw;
            }
            catch (Exception ex)
            {
                // Keep the form usable; show a readable reason rather than a bare "unavailable".
                branchesUnavailableReason = ex.Message;
            }
        }

        // "claude" is the built-in default; a remembered preference may name the custom command.
        var harnessKind = "claude";
        var customCommand = string.Empty;
        var model = string.Empty;
        var effort = string.Empty;
        var ultracode = false;
        var permissionMode = string.Empty;
        var runInCloudRemembered = false;
        var claudeProfileIdRaw = string.Empty;
        var autoUpdateBaseBranch = false;
        // Codex and opencode each persist their own launch settings under their own `terminal.*`
        // keys, so these are carried as whole records.
        var codexLaunch = CodexLaunchOptions.None;
        var openCodeLaunch = OpenCodeLaunchOptions.None;

        // The "Custom" harness's editable name, loaded separately from the agent command.
        string? customHarnessName = null;

        try
        {
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is not null)
            {
                var agentCommand = await settings.GetAsync("terminal.agentCommand", cancellationToken);
                customCommand = agentCommand ?? string.Empty;
                customHarnessName = await settings.GetAsync("terminal.customHarnessName", cancellationToken);

                // Without a saved harness choice, infer it from the agent command.
                harnessKind = await settings.GetAsync("terminal.harnessKind", cancellationToken)
                              ?? AiHarness.InferKind(agentCommand);

                model = await settings.GetAsync("terminal.model", cancellationToken) ?? string.Empty;
                effort = await settings.GetAsync("terminal.effort", cancellationToken) ?? string.Empty;

                // Normalise the effort coming back off disk, so UltraCode survives cancel + reopen.
                (effort, ultracode) = AiHarness.NormalizeClaudeUltracode(effort, false);
                ultracode |= await settings.GetBoolAsync("terminal.ultracode", defaultValue: false, cancellationToken);
                permissionMode = await settings.GetAsync("terminal.permissionMode", cancellationToken) ?? string.Empty;
                // Only the text "true", in any case, turns the cloud flag on. A missing or other
                // value leaves it false.
                runInCloudRemembered =
                    string.Equals(await settings.GetAsync("terminal.claudeCloud", cancellationToken), "true", StringComparison.OrdinalIgnoreCase);
                claudeProfileIdRaw = await settings.GetAsync("terminal.claudeProfileId", cancellationToken) ?? string.Empty;
                autoUpdateBaseBranch =
                    await settings.GetBoolAsync("workspace.updateBaseBranchOnCreate", defaultValue: false, cancellationToken);

                var codexModel = await settings.GetAsync("terminal.codex.model", cancellationToken) ?? string.Empty;
                var codexEffort = await settings.GetAsync("terminal.codex.effort", cancellationToken) ?? string.Empty;
                var codexSandbox = await settings.GetAsync("terminal.codex.sandbox", cancellationToken) ?? string.Empty;
                var codexApproval = await settings.GetAsync("terminal.codex.approval", cancellationToken) ?? string.Empty;
                var codexMode = await settings.GetAsync("terminal.codex.mode", cancellationToken) ?? string.Empty;
                codexLaunch = new CodexLaunchOptions(codexModel, codexEffort, codexSandbox, codexApproval, codexMode);

                var openCodeModel = await settings.GetAsync("terminal.opencode.model", cancellationToken) ?? string.Empty;
                var openCodeAgent = await settings.GetAsync("terminal.opencode.agent", cancellationToken) ?? string.Empty;
                openCodeLaunch = new OpenCodeLaunchOptions(openCodeModel, openCodeAgent);
            }
        }
        catch
        {
        }

        // Switch off whatever the user has turned off: a remembered harness that is now disabled is
        // resolved to one that can launch.
        var enabled = EnabledHarnesses.All;
        try
        {
            // Settings are resolved again here so that harness availability is still loaded even
            // when the block above gave up part way.
            var availabilitySettings = scope.ServiceProvider.GetService<ISettingsService>();
            if (availabilitySettings is not null)
            {
                enabled = await HarnessAvailability.LoadAsync(availabilitySettings, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Unreadable settings: show every harness rather than hiding one the user configured.
        }

        // This must run after availability is known and before the CLI readers below, because
        // which reader runs depends on the resolved kind.
        harnessKind = enabled.ResolveKind(harnessKind);

        // Codex's launch surface is read from the CLI itself; an unavailable CLI leaves the
        // surface unknown.
        CodexCliSurface? codexSurface = null;
        OpenCodeCatalog? openCodeCatalog = null;
        try
        {
            // Only the CLI of the harness that will be pre-selected is queried, so the others are
            // not probed at all.
            if (string.Equals(harnessKind, "codex", StringComparison.Ordinal))
            {
                var surfaceReader = scope.ServiceProvider.GetService<CodexCliSurfaceReader>();
                if (surfaceReader is not null)
                {
                    codexSurface = await surfaceReader.LoadAsync(cancellationToken);
                }

                // This runs even when the surface stays null, so remembered Codex options are
                // normalised against an unknown surface too.
                codexLaunch = CodexCliSurface.Normalize(codexLaunch, codexSurface);
            }
            else if (string.Equals(harnessKind, "opencode", StringComparison.Ordinal))
            {
                // Same idea for opencode: its model catalogue comes from the CLI, so an absent CLI
                // leaves that field free-text.
                var catalogReader = scope.ServiceProvider.GetService<OpenCodeCatalogReader>();
                if (catalogReader is not null)
                {
                    openCodeCatalog = await catalogReader.LoadAsync(cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        var cloudAvailable = false;
        string? cloudUnavailableReason = null;

        try
        {
            // Cloud running requires the Claude CLI locally. Both the not-found case and a locator
            // exception give the same reason text.
            cloudAvailable = AgentCliLocator.Locate("claude") is not null;
            if (!cloudAvailable)
            {
                cloudUnavailableReason = "Claude Code was not found. Install Claude Code, then try again.";
            }
        }
        catch
        {
            cloudAvailable = false;
            cloudUnavailableReason = "Claude Code was not found. Install Claude Code, then try again.";
        }

        // Which harness CLIs are actually installed. The probe runs off the caller's thread.
        InstalledHarnesses? installed = null;
        try
        {
            var presence = scope.ServiceProvider.GetService<AgentCliPresence>();
            if (presence is not null)
            {
                // The token only stops the probe from starting. Once the probe is running it
                // completes, and its result is still used.
                installed = await Task.Run<InstalledHarnesses>(presence.Probe, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Unknown → show every harness, matching the pre-probe behaviour.
        }

        // The UltraCode settings file path, resolved from the app's data directory when available.
        var ultracodeSettingsPath = string.Empty;
        try
        {
            var appPaths = scope.ServiceProvider.GetService<IAppPaths>();
            if (appPaths is not null)
            {
                ultracodeSettingsPath = UltracodeSettings.ResolvePath(appPaths);
            }
        }
        catch
        {
        }

        // The list starts with the default profile so that the hints loop and the remembered-id
        // check always have at least one entry when the profile service is missing.
        IReadOnlyList<ClaudeProfile> claudeProfiles = [ClaudeProfile.CreateDefault(null)];
        Guid? claudeProfileId = null;
        try
        {
            var profiles = scope.ServiceProvider.GetService<IClaudeProfileService>();
            if (profiles is not null)
            {
                claudeProfiles = await profiles.GetDisplayListAsync(cancellationToken);
                // A remembered id that does not parse, or names a profile no longer listed, leaves
                // the selection null, which means the default profile.
                if (Guid.TryParse(claudeProfileIdRaw, out var remembered)
                    && claudeProfiles.Any(p => p.Id == remembered))
                {
                    // The default profile is represented as null rather than its id, so callers
                    // treat "default" one way whether it was remembered or not.
                    claudeProfileId = remembered == ClaudeProfile.DefaultId ? null : remembered;
                }
            }
        }
        catch
        {
        }

        // The values each CLI has persisted on its own, so Zensavex's defaults follow the machine's
        // configuration. Per profile for Claude (each names its own config home), one shared set
        // for Codex.
        HarnessDefaultHints? hints = null;
        try
        {
            var agentConfig = scope.ServiceProvider.GetService<AgentConfigDefaultsReader>();
            if (agentConfig is not null)
            {
                // One entry per profile, keyed by id, because each profile reads from its own
                // config directory. Duplicate ids keep the last one read.
                var claudeSettings = new Dictionary<Guid, ClaudeDefaultsInfo>();
                foreach (var profile in claudeProfiles)
                {
                    claudeSettings[profile.Id] = await agentConfig.ReadClaudeAsync(
                        profile.ConfigDirectory, cancellationToken);
                }

                // The blank flags are taken before model, effort and the Codex values are filled
                // in below, so the hints record what the user had left empty rather than what was
                // filled.
                hints = new HarnessDefaultHints(
                    claudeSettings,
                    agentConfig.ProcessEnvModel,
                    agentConfig.ReadCodex(),
                    model.Length == 0,
                    effort.Length == 0,
                    codexLaunch.Model.Length == 0,
                    codexLaunch.Effort.Length == 0);

                if (model.Length == 0)
                {
                    // A blank Claude model follows the CLI's own setting for the selected profile,
                    // with null meaning the default profile.
                    model = hints.ClaudeModelFor(claudeProfileId);
                }

                if (effort.Length == 0)
                {
                    // Effort is derived after the model, so it uses the model just filled in when
                    // the saved one was blank.
                    effort = hints.ClaudeEffortFor(model, claudeProfileId);
                }

                // A blank Codex model or effort is filled from the hints and the CLI surface.
                var codexModel = codexLaunch.Model.Length == 0 ? hints.CodexModelFor(codexSurface) : codexLaunch.Model;
                // The Codex effort is chosen for the resolved Codex model, so it must follow the
                // line above. The surface may be null when Codex is not the selected harness or
                // its CLI was not found.
                var codexEffort = codexLaunch.Effort.Length == 0
                    ? hints.CodexEffortFor(codexModel, codexSurface)
                    : codexLaunch.Effort;
                codexLaunch = codexLaunch with { Model = codexModel, Effort = codexEffort };

                // A blank opencode model is resolved from opencode's own configured model.
                if (openCodeLaunch.Model.Length == 0)
                {
                    // Only a blank opencode model is replaced. A remembered model is kept even if
                    // opencode's own configuration now names another.
                    openCodeLaunch = openCodeLaunch with
                    {
                        Model = HarnessDefaults.OpenCodeModel(agentConfig.ReadOpenCodeModel()),
                    };
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Values already filled in before a failure are kept. Only the hints are dropped, so
            // the result may mix saved and CLI-derived defaults.
            hints = null;
        }

        // The startup command is composed from the final values, after harness resolution and
        // default filling. The remembered cloud choice is honoured only when the Claude CLI was
        // found.
        return new WorkspaceDefaults(
            branches,
            selectedBranch,
            harnessKind,
            customCommand,
            model,
            effort,
            permissionMode,
            ultracodeSettingsPath,
            AiHarness.ComposeStartupCommand(
                harnessKind,
                customCommand,
                HarnessLaunchOptions.From(model, effort, ultracode, permissionMode, ultracodeSettingsPath, codexLaunch, openCodeLaunch)),
            cloudAvailable,
            cloudUnavailableReason,
            runInCloudRemembered && cloudAvailable,
            claudeProfiles,
            claudeProfileId,
            branchesUnavailableReason,
            autoUpdateBaseBranch,
            codexLaunch,
            openCodeLaunch,
            codexSurface,
            openCodeCatalog,
            defaultBranch,
            enabled,
            ultracode,
            installed,
            customHarnessName,
            hints);
    }
}
