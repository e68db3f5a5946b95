using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Git settings as one dialog body: identity, configuration and sign-in, each
/// its own child view model. Identity and configuration follow the chosen
/// scope; sign-in stays global.
///
/// Each child loads once: <see cref="LoadAsync"/> loads all three,
/// <see cref="LoadCredentialsAsync"/> only sign-in. A child that fails to load
/// is tried again next time, and the first child error stands in for the group.
/// </summary>
public partial class GitSettingsViewModel : ViewModelBase
{
	/// <summary>
	/// Set while the scope is pushed to the children, so their notifications
	/// don't drive it back.
	/// </summary>
	private bool _syncingScope;

	/// <remarks>
	/// Always false when no repository is open.
	/// </remarks>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsGlobalScope), nameof(ShowRepositoryChip))]
	private bool isRepositoryScope;

	public GitSettingsViewModel(
		Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory,
		string? repoPath,
		System.Guid? repositoryId,
		string? repoDisplayName)
	{
		// Both the path and the id are needed; with either one missing, only global scope is
		// offered.
		HasRepositoryScope = repoPath != null && repositoryId.HasValue;
		RepositoryName = repoDisplayName
			?? (repoPath == null
				? "this repository"
				: Path.GetFileName(repoPath.TrimEnd('/', '\\')));
		Identity = new GitUserSettingsViewModel(scopeFactory, repoPath, repositoryId, RepositoryName);
		Configuration = new GitConfigEditorDialogViewModel(
			repositoryId, scopeFactory, RepositoryName);
		Credentials = new GitCredentialsSettingsViewModel(scopeFactory);

		// A write one child makes to Git changes the value another reads.
		// File-watcher echo covers .git/config and nothing else; some settings
		// live in only the global file.
		Identity.ConfigWritten += Configuration.ApplyExternalWrite;
		// Sign-in writes only the global file, which the file watcher doesn't echo, so
		// Configuration has to hear it here.
		Credentials.ConfigWritten += Configuration.ApplyExternalWrite;
		// Configuration's writes go to both other children; Identity and Credentials don't forward
		// to each other, so no write comes back round to its sender.
		Configuration.ConfigWritten += write =>
		{
			Identity.ApplyExternalWrite(write);
			Credentials.ApplyExternalWrite(write);
		};
		Identity.PropertyChanged += OnChildChanged;
		Configuration.PropertyChanged += OnChildChanged;
		Credentials.PropertyChanged += OnChildChanged;

		// Start in the repository's scope when there is one.
		IsRepositoryScope = HasRepositoryScope;
		// Runs even when the assignment above changed nothing, so the children always start in the
		// panel's scope.
		PushScope();
	}

	public GitUserSettingsViewModel Identity { get; }

	public GitConfigEditorDialogViewModel Configuration { get; }
	public GitCredentialsSettingsViewModel Credentials { get; }

	private readonly HashSet<ViewModelBase> _loadedChildren = new();

	/// <summary>Whether a repository is open, so there's a repository scope to offer.</summary>
	public bool HasRepositoryScope { get; }

	/// <summary>The repository's display name.</summary>
	public string RepositoryName { get; }

	/// <remarks>
	/// Setting it to true switches to global scope; a false write is ignored.
	/// </remarks>
	public bool IsGlobalScope
	{
		get => !IsRepositoryScope;
		set
		{
			if (value)
				IsRepositoryScope = false;
		}
	}

	public bool ShowRepositoryChip => IsRepositoryScope;

	/// <summary>
	/// Sign-in's heading, which names the global scope when a repository is
	/// open.
	/// </summary>
	public string SignInTitle => HasRepositoryScope
		? "Global sign-in defaults"
		: "Sign-in to servers";

	/// <summary>
	/// The caption under Sign-in's heading when a repository is open: sign-in
	/// is the one global section. <c>null</c> elsewhere.
	/// </summary>
	public string? SignInNote => HasRepositoryScope
		? "The same for " + RepositoryName + " and every other repository, unless one sets its own in Advanced."
		: null;

	partial void OnIsRepositoryScopeChanged(bool value)
	{
		// Asking for repository scope with no repository open falls back to global; that
		// reassignment calls this method again, and the second call pushes.
		if (value && !HasRepositoryScope)
			IsRepositoryScope = false;
		else
			PushScope();
	}

	private void PushScope()
	{
		// Guards against the children's scope notifications feeding back through OnChildChanged
		// while the push is under way.
		if (_syncingScope)
			return;

		_syncingScope = true;
		try
		{
			// The two children name the scope in opposite ways: Identity by repository,
			// Configuration by global.
			Identity.IsRepositoryScope = IsRepositoryScope;
			Configuration.UseGlobalScope = !IsRepositoryScope;
		}
		finally
		{
			_syncingScope = false;
		}
	}

	/// <summary>
	/// Passed to every child; read back from Identity.
	/// </summary>
	public SettingsCommitCoordinator? Commits
	{
		get => Identity.Commits;
		set
		{
			// Reading back uses Identity alone, so every child must be given the same coordinator.
			Identity.Commits = value;
			Configuration.Commits = value;
			Credentials.Commits = value;
		}
	}

	public bool HasPendingTextChanges
		=> Identity.HasPendingTextChanges || Configuration.HasPendingTextChanges;

	/// <summary>
	/// Drops the children's unsaved text changes.
	/// </summary>
	public void DiscardTextChanges()
	{
		Identity.DiscardTextChanges();
		Configuration.DiscardTextChanges();
		// Credentials has no staged text, so only the two text-holding children are cleared and
		// asked.
		OnPropertyChanged(nameof(HasPendingTextChanges));
	}

	private void OnChildChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// The first error in Identity, Configuration, Credentials order stands for the group,
		// whichever child raised it.
		if (e.PropertyName == nameof(ErrorMessage))
			ErrorMessage = FirstChildError();
		else if (e.PropertyName == nameof(HasPendingTextChanges))
			OnPropertyChanged(nameof(HasPendingTextChanges));
		else if (sender == Configuration
			&& e.PropertyName == nameof(GitConfigEditorDialogViewModel.UseGlobalScope)
			&& !_syncingScope
			&& IsRepositoryScope == Configuration.UseGlobalScope)
			// The configuration's scope picker changed; the whole panel follows it.
			IsRepositoryScope = !Configuration.UseGlobalScope;
	}

	private string? FirstChildError()
		=> Identity.ErrorMessage ?? Configuration.ErrorMessage ?? Credentials.ErrorMessage;

	[RelayCommand]
	public async Task LoadAsync()
	{
		IsBusy = true;

		try
		{
			await LoadChildAsync(Identity, Identity.LoadAsync);
			await LoadChildAsync(Configuration, Configuration.LoadAsync);
			await LoadChildAsync(Credentials, Credentials.LoadAsync);
		}
		finally
		{
			// Set in finally so an exception in one child still leaves the group error and the
			// busy flag correct.
			ErrorMessage = FirstChildError();
			IsBusy = false;
		}
	}

	/// <summary>
	/// Loads only the sign-in section, unless it has already loaded.
	/// </summary>
	public Task LoadCredentialsAsync()
		=> LoadChildAsync(Credentials, Credentials.LoadAsync);

	/// <summary>
	/// Whether sign-in has loaded without error.
	/// </summary>
	public bool IsCredentialsLoaded => _loadedChildren.Contains(Credentials);

	/// <remarks>
	/// One that fails to load leaves the group to be loaded again later.
	/// </remarks>
	private async Task LoadChildAsync(ViewModelBase child, Func<Task> load)
	{
		// A child already loaded without error is skipped; a failed one is tried again on the next
		// call.
		if (_loadedChildren.Contains(child))
			return;

		await load();
		// An exception from load leaves the child unmarked, the same as a reported error.
		if (child.ErrorMessage == null)
			_loadedChildren.Add(child);
	}
}
