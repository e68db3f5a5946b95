/*
 * Shows and edits the Git user name, email, commit signing switch, signing format and signing key,
 * both globally and for one repository. Name, email and key are text drafts that save through
 * their draft group. The sign and format choices save as soon as their property changes, through
 * AutoSave. LoadAsync reads everything from IGitUserService and fills drafts and confirmed fields
 * under the _hydrating flag, so those assignments are not written back. Every write goes through
 * WriteAsync to IGitConfigService, queued by the shared or own commit coordinator; a success
 * raises ConfigWritten, and ApplyExternalWrite takes in writes made elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>View model for the local and global Git user identity.</summary>
public partial class GitUserSettingsViewModel : ViewModelBase
{
	/// <summary>
	/// Git config keys used for reads and writes. ApplyExternalWrite compares lowercased keys
	/// against these constants, so they must stay lowercase to match.
	/// </summary>
	internal const string NameKey = "user.name";
	internal const string EmailKey = "user.email";
	internal const string SignKey = "commit.gpgsign";
	internal const string FormatKey = "gpg.format";
	internal const string SigningKeyKey = "user.signingkey";
	/// <summary>
	/// The two gpg.format values this view tells apart. Any other format counts as GPG for
	/// IsGlobalGpgFormat and IsKeyIdSigning.
	/// </summary>
	internal const string Gpg = "openpgp";
	internal const string Ssh = "ssh";

	/// <summary>
	/// Every name here is raised by NotifyDisplay when a baseline, dirty flag, confirmed value or
	/// scope changes. A new derived display property must be added here, or it only refreshes on
	/// its own notifications.
	/// </summary>
	private static readonly string[] DisplayProperties =
	[
		nameof(LocalNamePlaceholder), nameof(LocalEmailPlaceholder),
		nameof(HasLocalNameOverride), nameof(HasLocalEmailOverride),
		nameof(GlobalNameText), nameof(GlobalEmailText),
		nameof(HasLocalSignOverride), nameof(GlobalSignText),
		nameof(HasLocalFormatOverride), nameof(GlobalFormatText),
		// Signing-key display and derived properties.
		nameof(EffectiveFormat), nameof(IsSshSigning), nameof(IsKeyIdSigning),
		nameof(SigningKeyDescription), nameof(SigningKeyDisplay),
		nameof(IsSigningKeyDisplayMuted), nameof(LocalSigningKeyPlaceholder),
		nameof(HasLocalSigningKeyOverride), nameof(GlobalSigningKeyText),
		nameof(ShowClearSigningKey), nameof(HasPendingTextChanges)
	];
	/// <summary>
	/// Each service call creates its own scope and disposes it when the call ends.
	/// </summary>
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly string? _repoPath;
	private readonly Guid? _repositoryId;
	/// <summary>
	/// Fallback queue, created lazily and used only while Commits is null.
	/// </summary>
	private SettingsCommitCoordinator? _ownQueue;
	/// <summary>
	/// True while values are assigned from storage or inside Show. AutoSave returns early then, so
	/// these assignments are not saved again.
	/// </summary>
	private bool _hydrating;
	/// <summary>
	/// Stays false until the first LoadAsync has hydrated. Before that, AutoSave and
	/// ApplyExternalWrite ignore every change.
	/// </summary>
	private bool _loaded;
	/// <summary>
	/// Last sign value known to be stored. The shown value returns to it when a save fails.
	/// </summary>
	private bool _confirmedGlobalSign;
	// Confirmed values a user override is measured against
	private string _confirmedGlobalFormat = Gpg;
	/// <summary>
	/// An empty string means the repository has no override of its own.
	/// </summary>
	private string _confirmedLocalSign = string.Empty;
	private string _confirmedLocalFormat = string.Empty;

	/// <summary>
	/// Switching to repository scope changes EffectiveFormat and the signing-key display.
	/// OnIsRepositoryScopeChanged refuses the switch when there is no repository id.
	/// </summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsGlobalScope))]
	public partial bool IsRepositoryScope { get; set; }
	[ObservableProperty] public partial string GlobalName { get; set; } = string.Empty;
	[ObservableProperty] public partial string GlobalEmail { get; set; } = string.Empty;
	[ObservableProperty] public partial string LocalName { get; set; } = string.Empty;
	[ObservableProperty] public partial string LocalEmail { get; set; } = string.Empty;
	/// <summary>
	/// Assigning this runs OnGlobalSignChanged, which auto-saves the new value.
	/// </summary>
	[ObservableProperty] public partial bool GlobalSign { get; set; }
	/// <summary>
	/// Each auto-saved setting has its own save state, passed to Queue.CommitAsync to track that
	/// write.
	/// </summary>
	public SettingsSaveState GlobalSigningSave { get; } = new();
	public SettingsSaveState LocalSigningSave { get; } = new();
	/// <summary>Raw <c>commit.gpgsign</c>; empty unsets an override.</summary>
	[ObservableProperty] public partial string LocalSign { get; set; } = string.Empty;
	public SettingsSaveState GlobalSigningFormatSave { get; } = new();
	public SettingsSaveState LocalSigningFormatSave { get; } = new();
	/// <summary>Global signing format, never <see langword="null"/>. Git's own default is gpg.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsGlobalGpgFormat), nameof(IsGlobalSshFormat))]
	public partial string GlobalSigningFormat { get; set; } = Gpg;
	/// <summary>Raw <c>gpg.format</c>; empty inherits the global format.</summary>
	[ObservableProperty] public partial string LocalSigningFormat { get; set; } = string.Empty;
	public SettingsSaveState GlobalSigningKeySave { get; } = new();
	public SettingsSaveState LocalSigningKeySave { get; } = new();
	/// <summary>Global <c>user.signingkey</c>. Never <see langword="null"/>.</summary>
	[ObservableProperty] public partial string GlobalSigningKey { get; set; } = string.Empty;
	/// <summary>Per-repository <c>user.signingkey</c>; empty inherits the global key.</summary>
	[ObservableProperty] public partial string LocalSigningKey { get; set; } = string.Empty;

	/// <summary>
	/// repoPath enables reading the local identity, while repositoryId is needed for local signing
	/// reads and for any local write. A caller may pass either one alone.
	/// </summary>
	public GitUserSettingsViewModel(
		IServiceScopeFactory scopeFactory, string? repoPath = null,
		Guid? repositoryId = null, string? repositoryName = null)
	{
		_scopeFactory = scopeFactory;
		_repoPath = repoPath;
		_repositoryId = repositoryId;
		// Trailing separators are trimmed first, so "C:\src\app\" gives "app" rather than an empty
		// file name.
		RepositoryName = repositoryName ?? (repoPath == null ? "this repository" : System.IO.Path.GetFileName(repoPath.TrimEnd('/', '\\')));
		// Each draft reads and writes its backing property and saves through WriteAsync with its
		// own scope and key.
		GlobalNameDraft = TextDraft(() => GlobalName, v => GlobalName = v, global: true, key: NameKey);
		GlobalEmailDraft = TextDraft(() => GlobalEmail, v => GlobalEmail = v, global: true, key: EmailKey);
		LocalNameDraft = TextDraft(() => LocalName, v => LocalName = v, global: false, key: NameKey);
		LocalEmailDraft = TextDraft(() => LocalEmail, v => LocalEmail = v, global: false, key: EmailKey);
		GlobalSigningKeyDraft = TextDraft(() => GlobalSigningKey, v => GlobalSigningKey = v, global: true, key: SigningKeyKey);
		LocalSigningKeyDraft = TextDraft(() => LocalSigningKey, v => LocalSigningKey = v, global: false, key: SigningKeyKey);
		// Ties each draft to the property its read and write delegates use.
		GlobalNameDraft.Track(this, nameof(GlobalName));
		GlobalEmailDraft.Track(this, nameof(GlobalEmail));
		LocalNameDraft.Track(this, nameof(LocalName));
		LocalEmailDraft.Track(this, nameof(LocalEmail));
		GlobalSigningKeyDraft.Track(this, nameof(GlobalSigningKey));
		LocalSigningKeyDraft.Track(this, nameof(LocalSigningKey));
		// Choices
		LocalSignChoice = new GitConfigChoice(
			SignKey, () => LocalSign, value => LocalSign = value,
			[new GitSettingOption("", "Same as global", null),
				new GitSettingOption("true", "On", null),
				new GitSettingOption("false", "Off", null)],
			() => _confirmedGlobalSign ? "· on" : "· off");
		// The last delegate builds the inherited-value suffix from the confirmed global value. For
		// example, a confirmed global format of ssh gives "· SSH key".
		LocalFormatChoice = new GitConfigChoice(
			FormatKey, () => LocalSigningFormat, value => LocalSigningFormat = value,
			[new GitSettingOption("", "Same as global", null),
				new GitSettingOption(Gpg, FormatLabel(Gpg), null),
				new GitSettingOption(Ssh, FormatLabel(Ssh), null)],
			() => "· " + FormatLabel(_confirmedGlobalFormat));
		// Placeholders, override flags and HasPendingTextChanges derive from draft baselines and
		// dirty flags, so any change to either refreshes the whole display set.
		foreach (var draft in Drafts)
			draft.PropertyChanged += (_, change) =>
			{
				if (change.PropertyName is nameof(SettingsDraftGroup<string>.Baseline)
					or nameof(SettingsDraftGroup<string>.IsDirty))
					NotifyDisplay();
			};
		// Brings both choices' selected options in line with the initial empty local values.
		RefreshOptions();
	}

	/// <summary>Shared commit pipeline, injected by the shell.</summary>
	public SettingsCommitCoordinator? Commits { get; set; }

	/// <summary>
	/// Uses the shell's coordinator when one is injected, otherwise a private one that is created
	/// once and reused.
	/// </summary>
	private SettingsCommitCoordinator Queue => Commits ?? (_ownQueue ??= new SettingsCommitCoordinator());

	/// <summary>A config value changed here, for the terminal and the other views.</summary>
	public event Action<GitConfigWrite>? ConfigWritten;

	/// <summary>True when there is a repository to attach repository-scoped settings to.</summary>
	public bool HasLocalScope => _repoPath != null;

	/// <summary>True when local writes have a repository id to go to.</summary>
	public bool HasRepositoryScope => _repositoryId is not null;

	/// <summary>Display name of the repository the settings belong to.</summary>
	public string RepositoryName { get; }

	/// <summary>True when edits target the global configuration.</summary>
	public bool IsGlobalScope => !IsRepositoryScope;

	// MARK: Drafts

	/// <summary>Global user name, edited as a whole-value draft.</summary>
	public SettingsDraftGroup<string> GlobalNameDraft { get; }

	/// <summary>Global user email, saved on commit.</summary>
	public SettingsDraftGroup<string> GlobalEmailDraft { get; }

	/// <summary>Repository user name — empty inherits the global one.</summary>
	public SettingsDraftGroup<string> LocalNameDraft { get; }

	/// <summary>Repository user email — empty inherits the global one.</summary>
	public SettingsDraftGroup<string> LocalEmailDraft { get; }

	/// <summary>What a cleared repository name resolves to.</summary>
	public string LocalNamePlaceholder => Inherited(GlobalNameDraft.Baseline);

	/// <summary>What a cleared repository email resolves to.</summary>
	public string LocalEmailPlaceholder => Inherited(GlobalEmailDraft.Baseline);

	/// <summary>
	/// Spoken labels name the repository and say that an empty value inherits.
	/// </summary>
	public string LocalNameAccessibleName => $"Name for {RepositoryName}, empty uses the global name";

	public string LocalEmailAccessibleName => $"Email for {RepositoryName}, empty uses the global email";

	/// <summary>True when the repository sets its own name.</summary>
	public bool HasLocalNameOverride => LocalNameDraft.Baseline.Length > 0;

	/// <summary>True when the repository sets its own email.</summary>
	public bool HasLocalEmailOverride => LocalEmailDraft.Baseline.Length > 0;

	/// <summary>
	/// Reads the baseline, so the text shows the stored global value and not an unsaved edit.
	/// </summary>
	public string GlobalNameText => $"Global: {GlobalValue(GlobalNameDraft.Baseline)}";

	public string GlobalEmailText => $"Global: {GlobalValue(GlobalEmailDraft.Baseline)}";

	/// <summary>
	/// Clearing the local name and saving the empty value makes WriteAsync unset user.name for the
	/// repository.
	/// </summary>
	[RelayCommand]
	private Task ResetLocalNameAsync() => ResetTextAsync(LocalNameDraft, () => LocalName = string.Empty);

	[RelayCommand]
	private Task ResetLocalEmailAsync() => ResetTextAsync(LocalEmailDraft, () => LocalEmail = string.Empty);

	/// <summary>
	/// Does nothing without a stored override or while a save is running. Otherwise it clears the
	/// text and saves only when the draft reports CanSave.
	/// </summary>
	private static async Task ResetTextAsync(SettingsDraftGroup<string> draft, Action clear)
	{
		if (draft.Baseline.Length == 0 || draft.IsSaving)
			return;
		clear();
		if (draft.CanSave)
			await draft.SaveCommand.ExecuteAsync(null);
	}

	/// <summary>
	/// Wraps LocalSign with its three options. "" stands for inheriting the global value.
	/// </summary>
	public GitConfigChoice LocalSignChoice { get; }

	public IReadOnlyList<GitSettingOption> LocalSignOptions => LocalSignChoice.Options;

	/// <summary>
	/// Forwards to the choice. RefreshOptions and OnLocalSignChanged raise this property's change.
	/// </summary>
	public GitSettingOption SelectedLocalSign
	{
		get => LocalSignChoice.Selected;
		set => LocalSignChoice.Selected = value;
	}

	public string LocalSignAccessibleName => $"Sign commits in {RepositoryName}";

	/// <summary>
	/// Built from the confirmed value, so a pending or failed choice does not count as an override.
	/// </summary>
	public bool HasLocalSignOverride => _confirmedLocalSign.Length > 0;

	public string GlobalSignText => $"Global: {(_confirmedGlobalSign ? "on" : "off")}";

	/// <summary>
	/// Setting an empty value runs OnLocalSignChanged, which auto-saves it; WriteAsync then unsets
	/// commit.gpgsign locally.
	/// </summary>
	[RelayCommand]
	private void ResetLocalSign()
	{
		if (HasLocalSignOverride)
			LocalSign = string.Empty;
	}

	// MARK: The global format is two values, so its group offers both

	public bool IsGlobalGpgFormat
	{
		// Anything but ssh, including an unknown format, reads as GPG.
		get => GlobalSigningFormat != Ssh;
		// A false assignment is ignored, so a radio button being unchecked never clears the
		// format; only the checked button writes.
		set { if (value) GlobalSigningFormat = Gpg; }
	}

	public bool IsGlobalSshFormat
	{
		get => GlobalSigningFormat == Ssh;
		set { if (value) GlobalSigningFormat = Ssh; }
	}

	public GitConfigChoice LocalFormatChoice { get; }

	public IReadOnlyList<GitSettingOption> LocalFormatOptions => LocalFormatChoice.Options;

	public GitSettingOption SelectedLocalFormat
	{
		get => LocalFormatChoice.Selected;
		set => LocalFormatChoice.Selected = value;
	}

	/// <summary>
	/// Spoken label for the local format choice, naming the repository.
	/// </summary>
	public string LocalFormatAccessibleName => $"Sign with, for {RepositoryName}";

	/// <summary>
	/// Built from the confirmed value, like HasLocalSignOverride.
	/// </summary>
	public bool HasLocalFormatOverride => _confirmedLocalFormat.Length > 0;

	public string GlobalFormatText => $"Global: {FormatLabel(_confirmedGlobalFormat)}";

	/// <summary>Drops the local format so it inherits the global one again.</summary>
	[RelayCommand]
	private void ResetLocalFormat()
	{
		// Setting an empty value auto-saves an unset of gpg.format for the repository.
		if (HasLocalFormatOverride)
			LocalSigningFormat = string.Empty;
	}

	/// <summary>
	/// Both empty and openpgp read "GPG key". An unknown value passes through unchanged, e.g.
	/// "x509" stays "x509".
	/// </summary>
	public static string FormatLabel(string format) => format switch
	{
		Ssh => "SSH key",
		"" or Gpg => "GPG key",
		_ => format
	};

	// MARK: Drafts

	/// <summary>Global <c>user.signingkey</c>. Saved on commit. Never <see langword="null"/>.</summary>
	public SettingsDraftGroup<string> GlobalSigningKeyDraft { get; }

	/// <summary>Per-repository <c>user.signingkey</c> — blank inherits the global key.</summary>
	public SettingsDraftGroup<string> LocalSigningKeyDraft { get; }

	/// <summary>The format actually in force: a repository's own format outranks the global one.</summary>
	public string EffectiveFormat => IsRepositoryScope && LocalSigningFormat.Length > 0
		? LocalSigningFormat
		: GlobalSigningFormat;

	/// <summary>True when signing uses SSH.</summary>
	public bool IsSshSigning => EffectiveFormat == Ssh;

	/// <summary>True when signing looks a key id up in the GPG keyring.</summary>
	public bool IsKeyIdSigning => !IsSshSigning;

	/// <summary>
	/// Follows EffectiveFormat, which uses the local format only in repository scope and only when
	/// one is set.
	/// </summary>
	public string SigningKeyDescription => IsSshSigning
		? "Loaded in ssh-agent, or saved without a passphrase."
		: "A key id from your GPG keyring. GPG may need gpg.program set to a full path.";

	/// <summary>What the key row shows: the repository key, else the global key, else a placeholder.</summary>
	public string SigningKeyDisplay
	{
		// Example in repository scope: local "" and global "~/.ssh/id.pub" give the abbreviated
		// global path plus " · global". In global scope the same key shows without the suffix.
		get
		{
			var global = GlobalSigningKeyDraft.Baseline;
			// In repository scope a repository key outranks the global one
			var local = IsRepositoryScope ? LocalSigningKeyDraft.Baseline : string.Empty;
			if (local.Length > 0)
				return GitSettingsText.Abbreviate(local);
			if (global.Length == 0)
				return "No key chosen";
			return IsRepositoryScope
				? $"{GitSettingsText.Abbreviate(global)} · global"
				: GitSettingsText.Abbreviate(global);
		}
	}

	/// <summary>True when the key row shows the "no key chosen" placeholder rather than a real path.</summary>
	public bool IsSigningKeyDisplayMuted
		=> (IsRepositoryScope ? LocalSigningKeyDraft.Baseline : GlobalSigningKeyDraft.Baseline)
		   .Length == 0;

	/// <summary>
	/// Describes what an empty local key resolves to, e.g. "id.pub · global" or "Not set globally".
	/// </summary>
	public string LocalSigningKeyPlaceholder => Inherited(GlobalSigningKeyDraft.Baseline);

	public string LocalSigningKeyAccessibleName => $"Signing key for {RepositoryName}, empty uses the global key";

	public bool HasLocalSigningKeyOverride => LocalSigningKeyDraft.Baseline.Length > 0;

	/// <summary>
	/// Shows only the key's file name, or "not set".
	/// </summary>
	public string GlobalSigningKeyText
		=> GlobalSigningKeyDraft.Baseline.Length != 0
			? GitSettingsText.FileName(GlobalSigningKeyDraft.Baseline)
			: "not set";

	/// <summary>
	/// Clearing is offered only in global scope, and only when a global key is stored.
	/// </summary>
	public bool ShowClearSigningKey => IsGlobalScope && GlobalSigningKeyDraft.Baseline.Length > 0;

	// MARK: Picking and committing

	[RelayCommand]
	private async Task ChooseSigningKeyAsync()
	{
		// Captured at open: a scope switch mustn't retarget an in-flight pick
		var local = IsRepositoryScope;
		// Stays null or blank when the picker is cancelled.
		string? path;
		try
		{
			// The picker comes from a short-lived scope. A failure is shown through ErrorMessage,
			// and nothing is written.
			using var scope = _scopeFactory.CreateScope();
			path = await scope.ServiceProvider.GetRequiredService<IFilePicker>()
				.PickFileAsync("Select signing key", GitSettingsText.DefaultSshDirectory());
		}
		catch (Exception error)
		{
			ErrorMessage = error.Message;
			return;
		}
		// A cancelled or blank pick leaves the setting unchanged.
		if (string.IsNullOrWhiteSpace(path))
			return;
		// Uses the scope captured before the picker opened.
		await CommitSigningKeyAsync(global: !local, path);
	}

	/// <summary>
	/// Skips the write when no global key is stored.
	/// </summary>
	[RelayCommand]
	private Task ClearGlobalSigningKeyAsync()
		=> GlobalSigningKeyDraft.Baseline.Length == 0 ? Task.CompletedTask : CommitSigningKeyAsync(global: true, string.Empty);

	[RelayCommand]
	private Task ResetLocalSigningKeyAsync()
		=> HasLocalSigningKeyOverride ? CommitSigningKeyAsync(global: false, string.Empty) : Task.CompletedTask;

	/// <summary>
	/// Picked and cleared keys skip the draft's own save and go straight through the queue. On
	/// success the draft loads the written value. A local write without a repository id is dropped
	/// without an error.
	/// </summary>
	private Task CommitSigningKeyAsync(bool global, string value)
	{
		if (!global && !HasRepositoryScope)
			return Task.CompletedTask;
		var state = global ? GlobalSigningKeySave : LocalSigningKeySave;
		var draft = global ? GlobalSigningKeyDraft : LocalSigningKeyDraft;
		return Queue.CommitAsync(state,
			() => WriteAsync(global, SigningKeyKey, value),
			SettingsRefresh.None,
			onCommitted: () =>
			{
				draft.Load(value);
				// Null in the event stands for an unset key, matching the empty value written.
				ConfigWritten?.Invoke(new GitConfigWrite(global, SigningKeyKey, value.Length == 0 ? null : value));
				NotifyDisplay();
			});
	}

	/// <summary>
	/// All reads finish before any field is assigned, so a read that throws changes no state here.
	/// </summary>
	[RelayCommand]
	public Task LoadAsync() => RunGuardedAsync(async () =>
	{
		using var scope = _scopeFactory.CreateScope();
		var svc = scope.ServiceProvider.GetRequiredService<IGitUserService>();
		var global = await svc.GetGlobalAsync();
		var globalSigning = await svc.GetSigningAsync(null);
		// The local identity needs a path, while local signing needs a repository id; either one
		// can be missing alone.
		var local = _repoPath == null ? null : await svc.GetLocalAsync(_repoPath);
		var localSigning = _repositoryId is { } repositoryId
			? await svc.GetLocalSigningAsync(repositoryId)
			: GitSigningOverride.None;
		// Stops the change handlers from auto-saving values that just came from storage.
		_hydrating = true;
		try
		{
			Hydrate(GlobalNameDraft, global.Name);
			Hydrate(GlobalEmailDraft, global.Email);
			Hydrate(GlobalSigningKeyDraft, globalSigning.Key);
			Hydrate(LocalNameDraft, local?.Name);
			Hydrate(LocalEmailDraft, local?.Email);
			Hydrate(LocalSigningKeyDraft, localSigning.Key);
			// Each shown value and its confirmed field are set together, so a later change
			// compares against what is stored.
			GlobalSign = _confirmedGlobalSign = globalSigning.Sign;
			// An unset global format is treated as gpg.
			GlobalSigningFormat = _confirmedGlobalFormat = string.IsNullOrEmpty(globalSigning.Format) ? Gpg : globalSigning.Format;
			// No raw value gives "". A parsed boolean is written as "true" or "false", and an
			// unparsed raw value is kept as it is. Example: raw "yes" parsed as true gives "true".
			LocalSign = _confirmedLocalSign = localSigning.SignRaw is { } raw ? (localSigning.Sign is { } sign ? (sign ? "true" : "false") : raw) : string.Empty;
			LocalSigningFormat = _confirmedLocalFormat = localSigning.Format ?? string.Empty;
			_loaded = true;
		}
		finally { _hydrating = false; }
		// Runs after the flag is cleared, so choice selection and display follow the hydrated
		// values.
		RefreshOptions();
		NotifyDisplay();
	});

	// A dirty draft keeps its edit and only moves its baseline; a clean one takes the stored value.
	private static void Hydrate(SettingsDraftGroup<string> draft, string? stored)
	{
		// Rebase keeps the user's unsaved text and only moves what it is compared against.
		if (draft.IsDirty)
			draft.Rebase(stored ?? string.Empty);
		else
			draft.Load(stored ?? string.Empty);
	}

	// MARK: Committing

	/// <summary>Saves a toggle or choice, rolling back to the last confirmed value on failure.</summary>
	private void AutoSave(
		bool global, string key, string value, SettingsSaveState state,
		Func<string> confirmed, Action<string> confirm, Action<string> show)
	{
		// Runs on every change, even when nothing is saved, so the display follows the shown
		// value.
		NotifyDisplay();
		// Skips the save while hydrating, before the first load, when the value equals the
		// confirmed one (as after a failed-save rollback), or for a local key without a repository
		// id.
		if (_hydrating || !_loaded || value == confirmed() || !global && !HasRepositoryScope)
			return;
		// The commit is not awaited; its outcome arrives through callbacks. On success the value
		// is confirmed and shown inside Show so it isn't saved again. On failure the shown value
		// returns to the confirmed one.
		Queue.CommitAsync(state,
			() => WriteAsync(global, key, value),
			SettingsRefresh.None,
			onCommitted: () =>
			{
				confirm(value);
				Show(() => show(value));
				ConfigWritten?.Invoke(new GitConfigWrite(global, key, value.Length == 0 ? null : value));
				RefreshOptions();
				NotifyDisplay();
			},
			onFailed: () => Show(() => show(confirmed())));
	}

	/// <summary>
	/// Runs an assignment with _hydrating set, so property handlers don't start another save.
	/// </summary>
	private void Show(Action assign)
	{
		_hydrating = true;
		try { assign(); }
		finally { _hydrating = false; }
	}

	/// <summary>
	/// The draft's save writes through WriteAsync with its scope and key. Normalize trims, so "
	/// Ada " becomes "Ada".
	/// </summary>
	private SettingsDraftGroup<string> TextDraft(
		Func<string> read, Action<string> write, bool global, string key)
		=> new(read, write, value => WriteAsync(global, key, value))
		{
			Coordinator = () => Commits,
			Normalize = value => value.Trim(),
			// A changed signing key must reach the terminal and the other views too
			Committed = value =>
			{
				// Only signing-key drafts announce their writes here; name and email changes just
				// refresh the display.
				if (key == SigningKeyKey)
					ConfigWritten?.Invoke(new GitConfigWrite(global, key, value.Length == 0 ? null : value));
				NotifyDisplay();
			}
		};

	/// <summary>
	/// A global write passes a null repository id. A local write without an id throws, which the
	/// caller's save handling receives.
	/// </summary>
	private async Task WriteAsync(bool global, string key, string value)
	{
		Guid? repositoryId = global ? null : _repositoryId
				?? throw new InvalidOperationException("Open Settings › Git from a repository to change its settings.");
		using var scope = _scopeFactory.CreateScope();
		var service = scope.ServiceProvider.GetRequiredService<IGitConfigService>();
		// A blank value unsets the key rather than storing empty text.
		if (string.IsNullOrWhiteSpace(value))
		{
			await service.UnsetAsync(repositoryId, key, global: global);
			return;
		}
		await service.SetAsync(repositoryId, key, value.Trim(), global: global);
	}

	/// <summary>Rebases a confirmed field after a successful write anywhere else.</summary>
	public void ApplyExternalWrite(GitConfigWrite write)
	{
		// Ignores writes before the first load, and local writes when this view has no repository
		// id.
		if (!_loaded || (!write.Global && !HasRepositoryScope))
			return;
		var value = write.Value ?? string.Empty;
		// Git config section and key names are case-insensitive, so the key is lowercased before
		// it is matched against the constants.
		var key = write.Key.ToLowerInvariant();
		// Runs inside Show, so these assignments do not run AutoSave and write the value back.
		Show(() =>
		{
			var global = write.Global;
			switch (key)
			{
				case SignKey when global:
					// Anything that normalizes to something other than "true" counts as off.
					GlobalSign = _confirmedGlobalSign = GitSettingsText.NormalizeBoolean(value) == "true";
					break;
				case SignKey:
					LocalSign = _confirmedLocalSign = value.Length == 0 ? string.Empty : GitSettingsText.NormalizeBoolean(value);
					break;
				case FormatKey when global:
					// An unset global format returns to gpg, as in LoadAsync.
					GlobalSigningFormat = _confirmedGlobalFormat = value.Length == 0 ? Gpg : value;
					break;
				case FormatKey:
					LocalSigningFormat = _confirmedLocalFormat = value;
					break;
				// Rebase, not Load: an edit may have raced and must survive.
				case SigningKeyKey when global:
					GlobalSigningKeyDraft.Rebase(value);
					break;
				case SigningKeyKey:
					LocalSigningKeyDraft.Rebase(value);
					break;
			}
		});
		RefreshOptions();
		NotifyDisplay();
	}

	/// <summary>
	/// Refreshes both choices and raises their selected-option properties so bound selectors follow
	/// the values.
	/// </summary>
	private void RefreshOptions()
	{
		LocalSignChoice?.Refresh();
		LocalFormatChoice?.Refresh();
		OnPropertyChanged(nameof(SelectedLocalSign));
		OnPropertyChanged(nameof(SelectedLocalFormat));
	}

	private void NotifyDisplay()
	{
		foreach (var property in DisplayProperties)
			OnPropertyChanged(property);
	}

	/// <summary>
	/// Example: "Ada" gives "Ada · global"; "" gives "Not set globally".
	/// </summary>
	private static string Inherited(string global)
		=> global.Length > 0 ? $"{global} · global" : "Not set globally";

	private static string GlobalValue(string global) => global.Length > 0 ? global : "not set";

	// MARK: Drafts

	private IEnumerable<SettingsDraftGroup<string>> Drafts =>
	[
		GlobalNameDraft, GlobalEmailDraft, LocalNameDraft, LocalEmailDraft,
		GlobalSigningKeyDraft, LocalSigningKeyDraft
	];

	/// <summary>
	/// Checks all six text drafts, including both signing-key drafts.
	/// </summary>
	public bool HasPendingTextChanges => Drafts.Any(draft => draft.IsDirty);

	/// <summary>
	/// Reverts only drafts that report CanRevert, then refreshes the display.
	/// </summary>
	public void DiscardTextChanges()
	{
		foreach (var draft in Drafts)
			if (draft.CanRevert)
				draft.RevertCommand.Execute(null);
		NotifyDisplay();
	}

	// MARK: Boolean values

	partial void OnIsRepositoryScopeChanged(bool value)
	{
		// Switching to repository scope without a repository id is set back to false; that
		// assignment runs this handler again, which refreshes the display.
		if (value && !HasRepositoryScope)
		{
			IsRepositoryScope = false;
			return;
		}
		NotifyDisplay();
	}

	/// <summary>
	/// Booleans travel as "true" and "false" strings, so the shared AutoSave can compare and store
	/// them.
	/// </summary>
	partial void OnGlobalSignChanged(bool value) =>
		AutoSave(true, SignKey, value ? "true" : "false", GlobalSigningSave,
			() => _confirmedGlobalSign ? "true" : "false", v => _confirmedGlobalSign = v == "true",
			v => GlobalSign = v == "true");

	/// <summary>
	/// The choice is refreshed before saving, so the selection follows even when AutoSave skips the
	/// write.
	/// </summary>
	partial void OnLocalSignChanged(string value)
	{
		LocalSignChoice?.Refresh();
		OnPropertyChanged(nameof(SelectedLocalSign));
		OnPropertyChanged(nameof(LocalGitSignCommits));
		AutoSave(false, SignKey, value, LocalSigningSave,
			() => _confirmedLocalSign, v => _confirmedLocalSign = v, v => LocalSign = v);
	}

	/// <summary>
	/// Global format changes from the radio setters save straight away.
	/// </summary>
	partial void OnGlobalSigningFormatChanged(string value) =>
		AutoSave(true, FormatKey, value, GlobalSigningFormatSave,
			() => _confirmedGlobalFormat, v => _confirmedGlobalFormat = v, v => GlobalSigningFormat = v);

	/// <summary>
	/// As with LocalSign, the choice selection is refreshed before the auto-save.
	/// </summary>
	partial void OnLocalSigningFormatChanged(string value)
	{
		LocalFormatChoice?.Refresh();
		OnPropertyChanged(nameof(SelectedLocalFormat));
		AutoSave(false, FormatKey, value, LocalSigningFormatSave,
			() => _confirmedLocalFormat, v => _confirmedLocalFormat = v, v => LocalSigningFormat = v);
	}
}
