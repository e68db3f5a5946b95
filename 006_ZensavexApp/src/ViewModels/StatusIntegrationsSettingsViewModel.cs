using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Status &amp; Integrations settings page: fronts each agent-status plugin card
/// plus the shared `zensavex` CLI.
/// </summary>
public partial class StatusIntegrationsSettingsViewModel : ViewModelBase
{
	private readonly IServiceScopeFactory _scopeFactory;

	[ObservableProperty]
	private bool zensavexCliOnPath;

	[ObservableProperty]
	private bool canInstallCli;

	[ObservableProperty]
	private bool canRepairCli;

	[ObservableProperty]
	private bool showCliRepair;

	[ObservableProperty]
	private string? cliStatusMessage;

	/// <summary>
	/// Coordinates save-on-edit commits across the section card controls.
	/// </summary>
	public SettingsCommitCoordinator? Commits { get; set; }

	private Task RunSettingsActionAsync(Func<Task> action) =>
		SettingsActionRunner.RunAsync(this, Commits, ActionState, action, SettingsRefresh.AgentStatus, RefreshCliStatusAsync);

	/// <summary>Claude Code plugin card.</summary>
	public ClaudeCodePluginSettingsViewModel ClaudeCode { get; }

	/// <summary>Codex plugin card.</summary>
	public CodexPluginSettingsViewModel Codex { get; }

	/// <summary>OpenCode plugin card.</summary>
	public OpenCodePluginSettingsViewModel OpenCode { get; }

	/// <summary>The hosting Agents page (assigned in its constructor).</summary>
	internal AgentsSettingsViewModel? Page { get; set; }

	internal IServiceScopeFactory ScopeFactory => _scopeFactory;

	/// <summary>Coordinates the page-level save-failure banner for every card in this section.</summary>
	public SettingsSaveState ActionState { get; } = new();

	public StatusIntegrationsSettingsViewModel(IServiceScopeFactory scopeFactory)
	{
		_scopeFactory = scopeFactory;
		ClaudeCode = new ClaudeCodePluginSettingsViewModel(scopeFactory);
		Codex = new CodexPluginSettingsViewModel(scopeFactory);
		OpenCode = new OpenCodePluginSettingsViewModel(scopeFactory);
	}

	/// <summary>
	/// Loads the current state of all plugins and CLI binary.
	/// </summary>
	[RelayCommand]
	public async Task LoadAsync()
	{
		// When an Agents page hosts this section, loading is delegated to it and none of the local
		// probing below runs.
		if (Page is { } page)
		{
			ErrorMessage = null;
			page.Start();
			return;
		}

		IsBusy = true;
		ErrorMessage = null;

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();

			// One probe feeds all three cards.
			var cliStatus = installer.GetStatus();
			// The cards load one after another, each with the same probe result, so the installer
			// is queried once per load.
			await ClaudeCode.LoadWithSharedCliStatusAsync(cliStatus);
			await Codex.LoadWithSharedCliStatusAsync(cliStatus);
			await OpenCode.LoadWithSharedCliStatusAsync(cliStatus);

			ApplyCliStatus(cliStatus);

			// Show first load failure
			ErrorMessage = ClaudeCode.ErrorMessage ?? Codex.ErrorMessage ?? OpenCode.ErrorMessage;
		}
		finally
		{
			// Runs even when a card load throws, so the page never stays busy.
			IsBusy = false;
		}
	}

	[RelayCommand]
	private Task InstallCliAsync() => RunSettingsActionAsync(async () =>
	{
		using var scope = _scopeFactory.CreateScope();
		var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
		var result = await installer.InstallAsync();
		CliStatusMessage = result.Message;
		if (!result.Success)
		{
			// Throwing hands the failure to SettingsActionRunner, which reports it through
			// ActionState; the message is already shown in CliStatusMessage.
			throw new InvalidOperationException(result.Message);
		}
	});

	[RelayCommand]
	private Task RepairCliAsync() => RunSettingsActionAsync(async () =>
	{
		using var scope = _scopeFactory.CreateScope();
		var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
		var result = await installer.RepairShadowingAsync();
		CliStatusMessage = result.Message;
		if (!result.Success)
		{
			throw new InvalidOperationException(result.Message);
		}
	});

	private Task RefreshCliStatusAsync()
	{
		using var scope = _scopeFactory.CreateScope();

		// Keep the status message the action just wrote; ApplyCliStatus
		// would otherwise replace it.
		var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
		// ApplyCliStatus overwrites CliStatusMessage with the probe description, so the install or
		// repair result is saved and restored around it.
		var status = CliStatusMessage;
		ApplyCliStatus(installer.GetStatus());
		CliStatusMessage = status;

		return Task.CompletedTask;
	}

	internal void ApplyCliStatus(CliInstallStatus status)
	{
		ZensavexCliOnPath = status.OnPath;
		// Install is offered only when the binary exists but is not reachable on PATH; with no
		// binary there is nothing to link.
		CanInstallCli = !status.OnPath && status.CliBinaryFound;
		// Repair is offered only when the CLI is on PATH yet another binary shadows it.
		CanRepairCli = status.OnPath && status.CliBinaryFound && status.ShadowedByPath is not null;
		ShowCliRepair = NeedsRepair(status);
		CliStatusMessage = CliInstaller.DescribeCliStatus(status);

		ClaudeCode.ApplySharedCliStatus(status);
		Codex.ApplySharedCliStatus(status);
		OpenCode.ApplySharedCliStatus(status);
	}

	/// <summary>
	/// Repair is shown for broader cases than CanRepairCli allows: not on PATH, shadowed, or a
	/// stale link target, always requiring the binary to exist.
	/// </summary>
	internal static bool NeedsRepair(CliInstallStatus status) =>
		status.CliBinaryFound && (!status.OnPath || status.ShadowedByPath is not null || status.StaleLinkTarget is not null);
}
