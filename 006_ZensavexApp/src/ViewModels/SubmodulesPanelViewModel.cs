using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A single submodule row, immutable after construction.
/// </summary>
public sealed class SubmoduleRowViewModel
{
	/// <summary>
	/// Creates a row from the domain record.
	/// </summary>
	public SubmoduleRowViewModel(Zensavex.Domain.Dto.SubmoduleInfo info)
	{
		Path = info.Path;
		Sha = (string)info.Sha;
		// The short form takes 8 characters from the SHA.
		ShortSha = info.Sha.Abbreviated(8);
		Describe = info.Describe;
		State = info.State;
	}

	public string Path { get; }
	public string? Sha { get; }
	public string ShortSha { get; }
	public string? Describe { get; }
	public SubmoduleState State { get; }

	/// <summary>
	/// Glyph for the state column.
	/// </summary>
	public string StateGlyph => State switch
	{
		SubmoduleState.UpToDate => "✓",
		SubmoduleState.Uninitialized => "○",
		SubmoduleState.OutOfDate => "●",
		SubmoduleState.Conflict => "⚠",
		_ => string.Empty
	};

	/// <summary>
	/// Human-readable state for the state column's screen-reader text.
	/// </summary>
	public string StateLabel => State switch
	{
		SubmoduleState.UpToDate => "Up to date",
		SubmoduleState.Uninitialized => "Uninitialized",
		SubmoduleState.OutOfDate => "Out of date",
		SubmoduleState.Conflict => "Conflict",
		_ => State.ToString()
	};
}

/// <summary>
/// View model for the submodules panel. A successful mutation refreshes the
/// list afterwards.
/// </summary>
public partial class SubmodulesPanelViewModel : ViewModelBase
{
	private readonly Guid _repositoryId;
	private readonly IServiceScopeFactory _scopeFactory;
	private bool _loadedOnce;

	/// <summary>
	/// The submodules, in the order the service returns them.
	/// </summary>
	public ObservableCollection<SubmoduleRowViewModel> Submodules { get; } = [];

	[ObservableProperty]
	[NotifyPropertyChangedFor("HasNoSubmodules")]
	private bool isLoading;

	[ObservableProperty]
	[NotifyPropertyChangedFor("CanAct")]
	[NotifyCanExecuteChangedFor("InitCommand")]
	[NotifyCanExecuteChangedFor("UpdateCommand")]
	[NotifyCanExecuteChangedFor("SyncCommand")]
	private bool isBusy;

	[ObservableProperty]
	private bool updateInit = true;

	[ObservableProperty]
	private bool updateRecursive;

	[ObservableProperty]
	private string? statusMessage;

	// Host-supplied suppression check; false for panels built without it.
	private readonly Func<bool> _isSuppressed;

	/// <summary>
	/// True when a host state suppresses the panel's entry points.
	/// </summary>
	public bool IsSuppressed => _isSuppressed();

	/// <summary>
	/// True when the empty-state note shows (loaded, nothing parsed).
	/// </summary>
	public bool HasNoSubmodules => Submodules.Count == 0 && !IsLoading;

	/// <summary>
	/// True when mutation commands are allowed.
	/// </summary>
	public bool CanAct => !IsBusy && !IsSuppressed;

	/// <summary>Creates the panel view model.</summary>
	public SubmodulesPanelViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory, Func<bool>? isSuppressed = null)
	{
		_repositoryId = repositoryId;
		_scopeFactory = scopeFactory;
		// Without a host check the panel is never suppressed.
		_isSuppressed = isSuppressed ?? (() => false);

		// HasNoSubmodules depends on the collection count, which raises no property change of its
		// own.
		Submodules.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoSubmodules));
	}

	/// <summary>
	/// Lazy first load. Does nothing once a load has started or while the
	/// panel is suppressed.
	/// </summary>
	public Task EnsureLoadedAsync()
	{
		if (_loadedOnce || IsSuppressed)
		{
			return Task.CompletedTask;
		}

		// Set before the load starts, so a failed first load is not retried here; LoadAsync must
		// be called directly to refetch.
		_loadedOnce = true;
		return LoadAsync();
	}

	/// <summary>
	/// Refetches the submodule list.
	/// </summary>
	[RelayCommand]
	public async Task LoadAsync()
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			using var scope = _scopeFactory.CreateScope();
			var service = scope.ServiceProvider.GetRequiredService<ISubmoduleService>();
			var infos = await service.GetAsync(_repositoryId);
			// Cleared only after the fetch succeeds, so a failed refresh keeps the old rows
			// alongside the error.
			Submodules.Clear();
			foreach (var info in infos)
			{
				Submodules.Add(new SubmoduleRowViewModel(info));
			}
		}
		catch (Exception ex)
		{
			ErrorMessage = ex.Message;
		}
		finally
		{
			IsLoading = false;
		}
	}

	[RelayCommand(CanExecute = nameof(CanAct))]
	private Task InitAsync()
		=> RunMutationAsync(svc => svc.InitAsync(_repositoryId), "Initialized submodules.");

	[RelayCommand(CanExecute = nameof(CanAct))]
	private Task UpdateAsync()
		=> RunMutationAsync(svc => svc.UpdateAsync(_repositoryId, UpdateInit, UpdateRecursive), "Updated submodules.");

	[RelayCommand(CanExecute = nameof(CanAct))]
	private Task SyncAsync()
		=> RunMutationAsync(svc => svc.SyncAsync(_repositoryId), "Synced submodule URLs.");

	private async Task RunMutationAsync(Func<ISubmoduleService, Task> mutate, string successMessage)
	{
		// Rechecked here because the commands' CanExecute is evaluated only when CanAct is
		// re-raised, and suppression changes are not announced by this class.
		if (IsSuppressed)
		{
			return;
		}

		IsBusy = true;
		ErrorMessage = null;
		StatusMessage = null;
		var succeeded = false;
		try
		{
			using (var scope = _scopeFactory.CreateScope())
			{
				var service = scope.ServiceProvider.GetRequiredService<ISubmoduleService>();
				await mutate(service);
			}
			// Set only after the scope is disposed and the mutation completed without throwing.
			StatusMessage = successMessage;
			succeeded = true;
		}
		catch (Exception ex)
		{
			ErrorMessage = ex.Message;
		}
		finally
		{
			IsBusy = false;
		}

		if (succeeded)
		{
			// The reload runs after IsBusy is cleared and only on success, so a failed mutation
			// leaves the previous list and its error visible.
			await LoadAsync();
		}
	}
}
