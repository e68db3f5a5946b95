using System.Data;
using System.IO;
using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.App.Services;
using Zensavex.App.Services.Telemetry;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Avalonia.Styling;
using Zensavex.App.Services.Onboarding;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


	public async Task InitializeAsync()
	{
		try
		{
			await InitializeCoreAsync();
		}
		catch
		{
			// A slot reserved for the setup handoff must never be stranded by a failure partway
			// through the pipeline — reserving it suppresses the ordinary startup offers, and no
			// wizard task was ever chained off it to retire it.

			if (_setupSlotReserved)
			{
				_setupSlotReserved = false;
				SetupWizardTask = EndSetupHandoffAsync();
			}

			// Rethrown after the slot is released, so the caller still observes the startup
			// failure.
			throw;
		}
	}

	private async Task InitializeCoreAsync()
	{
		var folderSessionReport = FolderSessionStartupReport.Empty;

		try
		{
			await ZensavexAccount.LoadAsync();

			WireGettingStartedChecklist();
			// Loaded before the first refresh so setup eligibility is known from the start.
			await Onboarding.LoadAsync();
			await ReloadSetupStoreQuietlyAsync();

			// Reserve the setup-wizard handoff only when we're the ones presenting the gate — a
			// window opened after the main one has already handed off (or declined) stays ordinary
			// and never raises a second dialog.

			_setupSlotReserved = !_setupHandoffActive && Onboarding.IsLoaded && Onboarding.SetupEligible
				&& Onboarding.SetupState == "";
			if (_setupSlotReserved)
			{
				// Marked active before any awaits, so a window initialized later sees the handoff
				// taken and never reserves its own slot.
				_setupHandoffActive = true;
			}

			await PushOnboardingAccountStateAsync();
			folderSessionReport = await ReconcileFolderSessionsAsync();
			var lastRepositoryId = await ReadLastRepositoryIdAsync();

			await RefreshAsync();
			RestoreLastRepository(lastRepositoryId);
		}
		finally
		{
			// Release the splash before the optional startup churn (crash offer, plugin prompts,
			// session resume) so the app window appears as early as possible.
			EndStartupLanding();
		}

		// Steps from here on run only when the try block above completed; after a failure the
		// splash is still released, but the exception skips everything below.
		await RestoreSidebarWidthAsync();

		if (AiPanel is not null)
		{
			await AiPanel.Properties.RestoreVisibilityAsync();
		}

		// Read before the health monitor arms, so the first poll already reflects the setting.
		await LoadExperimentalSettingsAsync();

		await Health.ApplySettingsAsync(DateTime.UtcNow);

		await UpdateAppBadgeAsync();

		var crashOffer = await FindCrashOfferAsync();

		// A crash offer takes precedence over the folder recovery offer.
		var folderRecoveryOffer = crashOffer is null
			? BuildFolderRecoveryOffer(folderSessionReport)
			: null;

		// The setup wizard is suppressed whenever another gate is about to appear: a crash-report
		// offer or a folder-session recovery offer, since all three are centered dialogs and only
		// one may be up.
		var setupOffer = _setupSlotReserved && crashOffer is null && folderRecoveryOffer is null;

		// While any gate is on screen — this window's own or one an earlier window owns — the
		// startup plugin prompts stay off, so none lands behind it.
		_startupOffersSuppressed =
			(crashOffer is not null || folderRecoveryOffer is not null || setupOffer || _setupHandoffActive);

		// These run after _startupOffersSuppressed is set, so they still record plugin status and
		// heartbeats but raise no prompt while a gate is up.
		await MaybePromptClaudeCodePluginAsync();
		await MaybeOfferOpenCodePluginUpdateAsync();

		// Resume the folder sessions recorded before this relaunch, once the repositories are
		// on screen.
		FolderSessionResumeTask = ResumeFolderSessionWorkAsync(folderSessionReport);

		// Sweep speculative worktrees left behind by an earlier run.
		_ = CleanupSpeculativeLeftoversAsync();

		// Refresh the Claude model catalog in the background; never awaited.
		_ = LoadClaudeModelCatalogAsync();

		// At most one gate is started: crash offer first, then folder recovery, then the setup
		// wizard.
		if (crashOffer is not null)
		{
			CrashOfferTask = OfferCrashReportAsync(crashOffer);
		}
		else if (folderRecoveryOffer is not null)
		{
			FolderRecoveryOfferTask = OfferFolderRecoveryAsync(folderRecoveryOffer);
		}
		else if (setupOffer)
		{
			SetupWizardTask = RunStartupSetupAsync();
		}

		// A reserved slot whose turn never came (the crash dialog, else the folder-session
		// recovery actions stand in) still owes its reservation releasing once that task
		// resolves — chained here so no offer path can strand it.
		if (_setupSlotReserved && !setupOffer)
		{
			SetupWizardTask = EndHandoffAfterAsync(
				crashOffer is not null ? CrashOfferTask : FolderRecoveryOfferTask);
		}

		// Cleared only after every offer task is wired up, so a failure in the first-launch
		// refresh below does not make InitializeAsync's catch release the handoff a second time.
		_setupSlotReserved = false;

		if (SetupStore.Current.Attempt is not null)
		{
			// A setup attempt is on record: refresh the first-launch step.

			await RefreshFirstLaunchAsync();
		}
	}

	[RelayCommand]
	private Task OpenReportProblemAsync()
	{
		return ShowReportProblemDialogAsync(
			new ReportRequest(ReportTrigger.UserMenu));
	}


	/// <summary>
	/// Finds an earlier abnormal exit worth offering a report for: an abandoned session whose
	/// marker file is still on disk, with crash-report offers not switched off in settings.
	/// Checked once per process.
	/// </summary>
	private async Task<CrashOffer?> FindCrashOfferAsync()
	{
		if (_crashOfferConsidered || _scopeFactory is null)
		{
			return null;
		}

		// Set before any check, so a null result or an exception still ends the search for this
		// process.
		_crashOfferConsidered = true;

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var services = scope.ServiceProvider;
			var ledger = services.GetService<SessionLedger>();
			if (ledger?.StartupSnapshot is not { HasAbandoned: true } snapshot)
			{
				return null;
			}

			// At least one abandoned session must still have its marker file on disk.
			if (!snapshot.Abandoned.Any(s => File.Exists(s.MarkerPath)))
			{
				return null;
			}

			var settings = services.GetService<ISettingsService>();
			// Without a settings service the offer goes ahead; a missing setting defaults to on.
			if (settings is not null &&
				!await settings.GetBoolAsync("diagnostics.offerCrashReports", true))
			{
				return null;
			}

			return new CrashOffer(ledger, snapshot);
		}
		catch (Exception ex)
		{
			_logger?.LogWarning(ex, "Checking for an earlier abnormal exit failed");
			return null;
		}
	}


	/// <summary>
	/// Which Claude API provider this machine uses, detected through the login shell
	/// environment. Null means the ordinary rows apply.
	/// </summary>
	private async Task<string?> DetectClaudeApiProviderAsync()
	{
		if (_scopeFactory is null)
		{
			return null;
		}

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var environment = scope.ServiceProvider.GetService<LoginShellEnvironment>();
			if (environment is null)
			{
				return null;
			}

			// Detection is capped at 15 seconds; a timeout or any failure yields null, which means
			// the first-party rows.
			return await ClaudeApiProvider.DetectForThisMachineAsync(
				environment, TimeSpan.FromSeconds(15), CancellationToken.None);
		}
		catch (Exception ex)
		{
			_logger?.LogDebug(ex, "Could not detect the Claude API provider; offering first-party rows");
			return null;
		}
	}


	/// <summary>
	/// Raised when startup detects `claude` on the PATH but the Zensavex plugin isn't installed.
	/// </summary>
	public event EventHandler? ClaudeCodePluginPromptRequested;


	/// <summary>
	/// Checks the Claude Code plugin across every target and raises the install prompt (once
	/// ever, when the CLI exists but the plugin isn't installed) or the update prompt (once per
	/// shipped version, when an installed plugin is behind what ships).
	/// </summary>
	private async Task MaybePromptClaudeCodePluginAsync()
	{
		if (_scopeFactory is null)
		{
			return;
		}

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var services = scope.ServiceProvider;
			var settings = services.GetService<ISettingsService>();
			if (settings is null)
			{
				return;
			}

			var plugin = services.GetService<IClaudeCodePluginService>();
			if (plugin is null)
			{
				return;
			}

			var statuses = await ClaudePluginProfiles.ReadAllAsync(
				plugin, services.GetService<IClaudeProfileService>());
			// The first entry drives the install and update decisions. An empty list throws here
			// and lands in the catch below.
			var ambient = statuses[0].Status;
			// Recorded before any early return, so the status hint has a value even when prompts
			// are suppressed.
			RememberStatusPlugin("claude", ambient.ClaudeCliFound, ambient.PluginInstalled);

			// Make sure every target's statusline carries the heartbeat.
			await EnsureStatuslineHeartbeatsAsync(
				plugin,
				statuses.Select(s => s.Target.ConfigDir).ToList());

			if (!ambient.ClaudeCliFound)
			{
				return;
			}

			// A top-level prompt must not join behind an already-open gate.
			if (_startupOffersSuppressed)
			{
				return;
			}

			if (await StatusSetupHoldsAsync("claude"))
			{
				return;
			}

			if (!ambient.PluginInstalled)
			{
				// The install prompt is only ever raised once, across windows and launches.
				if (!_claudeCodePluginPromptShown &&
					!await settings.GetBoolAsync("claudeCode.pluginPromptShown", false))
				{
					// Deferred without marking it shown, so the install prompt can still appear on
					// a later launch.
					if (!Onboarding.HasEverHadAgentWorkspace)
					{
						return;
					}

					// The flag is set and persisted before the event is raised, so a failing
					// handler cannot cause a repeat prompt.
					_claudeCodePluginPromptShown = true;
					await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
					ClaudeCodePluginPromptRequested?.Invoke(this, EventArgs.Empty);
					return;
				}

				// Already shown in an earlier window or launch; only the in-memory flag needs
				// syncing.
				_claudeCodePluginPromptShown = true;
			}
			else if (!_claudeCodePluginPromptShown &&
				!await settings.GetBoolAsync("claudeCode.pluginPromptShown", false))
			{
				// Already installed: the install prompt is never needed.
				_claudeCodePluginPromptShown = true;
				await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
			}

			// The first target whose installed plugin is behind the one this app ships.
			var outdated = statuses.FirstOrDefault(s => ClaudePluginProfiles.NeedsUpdate(s.Status))?.Status;
			if (outdated is null)
			{
				return;
			}

			// One prompt per shipped version; a later, different update re-prompts.
			var promptedVersion = await settings.GetAsync("claudeCode.pluginUpdatePromptedVersion");
			// An unset value never matches the shipped version, so the first outdated check always
			// prompts.
			if (promptedVersion == outdated.ShippedVersion)
			{
				return;
			}

			// The shipped version is recorded before raising the prompt, so a failing handler
			// still counts as prompted.
			await settings.SetAsync(
				"claudeCode.pluginUpdatePromptedVersion", outdated.ShippedVersion);
			// Kept for CreateClaudeCodePluginUpdatePromptViewModel, which builds the prompt after
			// the event.
			_pluginUpdateInstalledVersion = outdated.InstalledVersion;
			_pluginUpdateShippedVersion = outdated.ShippedVersion;
			ClaudeCodePluginUpdatePromptRequested?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			_logger?.LogDebug(ex, "Claude Code plugin prompt check failed");
		}
	}

	private async Task EnsureStatuslineHeartbeatsAsync(
		IClaudeCodePluginService plugin, IReadOnlyList<string> configDirs)
	{
		foreach (var configDir in configDirs)
		{
			// A null directory is the default target; the label is only used in log messages.
			var label = configDir ?? "~/.claude";
			try
			{
				var outcome = await plugin.EnsureStatuslineHeartbeatAsync(configDir);
				if (outcome.Changed)
				{
					_logger?.LogInformation(
						"Statusline heartbeat upgrade ({ConfigDir}): {Message}", label, outcome.Message);
				}
				else if (!outcome.Success)
				{
					_logger?.LogDebug(
						"Statusline heartbeat upgrade ({ConfigDir}) failed: {Message}", label, outcome.Message);
				}
			}
			catch (Exception ex)
			{
				_logger?.LogDebug(ex, "Statusline heartbeat upgrade ({ConfigDir}) failed", label);
			}
		}
	}


	/// <summary>
	/// OpenCode counterpart of <see cref="MaybePromptClaudeCodePluginAsync"/>'s update phase:
	/// only raised for an installed plugin that is behind the shipped one, once per shipped
	/// version.
	/// </summary>
	private async Task MaybeOfferOpenCodePluginUpdateAsync()
	{
		if (_scopeFactory is null)
		{
			return;
		}

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var settings = scope.ServiceProvider.GetService<ISettingsService>();
			var opencodePlugin = scope.ServiceProvider.GetService<IOpenCodePluginService>();
			if (settings is null || opencodePlugin is null)
			{
				return;
			}

			var status = await opencodePlugin.GetStatusAsync();
			RememberStatusPlugin("opencode", status.IsInstalled, status.PluginInstalled);
			if (_startupOffersSuppressed)
			{
				return;
			}

			// Only an installed plugin that is behind the shipped one qualifies; a missing install
			// never gets an OpenCode prompt here.
			if (!status.IsInstalled || !status.PluginInstalled || status.PluginIsCurrent)
			{
				return;
			}

			var shipped = status.ShippedPluginVersion;
			if (shipped is null)
			{
				return;
			}

			if (await settings.GetAsync("opencode.pluginUpdatePromptedVersion") == shipped)
			{
				return;
			}

			if (await StatusSetupHoldsAsync("opencode"))
			{
				return;
			}

			// Written only after every check passes, so a held or suppressed launch can still
			// prompt for this version later.
			await settings.SetAsync("opencode.pluginUpdatePromptedVersion", shipped);
			_openCodePluginUpdateShippedVersion = shipped;
			OpenCodePluginUpdatePromptRequested?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			_logger?.LogDebug(ex, "OpenCode plugin update check failed");
		}
	}

	/// <summary>
	/// The OpenCode counterpart of <see cref="CreateClaudeCodePluginUpdatePromptViewModel"/>.
	/// </summary>
	public OpenCodePluginPromptViewModel? CreateOpenCodePluginUpdatePromptViewModel()
	{
		if (_scopeFactory is null)
		{
			return null;
		}

		return new OpenCodePluginPromptViewModel(
			_scopeFactory, updateMode: true, shippedVersion: _openCodePluginUpdateShippedVersion);
	}

	/// <summary>
	/// Factory the plugin prompt window builder calls to obtain an install-mode prompt.
	/// Returns null only if the scope factory is unavailable (never in the running app).
	/// </summary>
	public ClaudeCodePluginPromptViewModel? CreateClaudeCodePluginPromptViewModel()
	{
		if (_scopeFactory is null)
		{
			return null;
		}

		return new ClaudeCodePluginPromptViewModel(_scopeFactory, isUpdate: false);
	}

	/// <summary>
	/// Factory for the update-mode prompt; reuses the versions recorded when the startup
	/// check queued the prompt. Null only when the scope factory is unavailable.
	/// </summary>
	public ClaudeCodePluginPromptViewModel? CreateClaudeCodePluginUpdatePromptViewModel()
	{
		if (_scopeFactory is null)
		{
			return null;
		}

		return new ClaudeCodePluginPromptViewModel(
			_scopeFactory, isUpdate: true,
			installedVersion: _pluginUpdateInstalledVersion,
			shippedVersion: _pluginUpdateShippedVersion);
	}

	/// <summary>
	/// Shows a plugin prompt as a dialog, then re-checks the status hint.
	/// </summary>
	public async Task ShowPluginPromptAsync(ViewModelBase prompt)
	{
		if (_dialogService is null)
		{
			return;
		}

		await _dialogService.ShowDialogAsync(prompt);
		// Re-checked after the dialog closes, since the user may have installed or updated the
		// plugin.
		await RecheckStatusOffHintAsync();
	}

}
