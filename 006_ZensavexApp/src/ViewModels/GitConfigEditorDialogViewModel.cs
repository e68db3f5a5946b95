/*
 * Edits Git configuration in two scopes, global and the repository's own, keeping one ScopeState
 * for each and showing one at a time. LoadAsync lists both scopes through IGitConfigService and
 * hydrates them, and ShowScope copies the shown scope's rows and new-entry text into the bound
 * properties. Two keys, pull.rebase and core.autocrlf, are edited through GitConfigChoice pickers;
 * any other key is edited through entry rows or the new-entry draft. Every write goes through
 * RunMutationAsync on the shared commit queue, and its success callback updates the scope and
 * raises ConfigWritten, while writes made elsewhere arrive through ApplyExternalWrite. For each
 * picker key a scope keeps a curated value, which the picker shows, and a confirmed value, which
 * Git last reported or accepted; a gap between the two is a choice still being saved.
 */
using System.Collections.ObjectModel;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Git ▸ Advanced configuration editor, with its global/local scope switcher.
/// </summary>
public partial class GitConfigEditorDialogViewModel : ViewModelBase
{
    internal const string PullKey = "pull.rebase";
    internal const string LineEndingsKey = "core.autocrlf";
    internal const string CredentialBearingText = "Values with credentials are read-only here. Edit them with Git.";
    internal const string IdentityKeyText = "Edit user.name and user.email in Settings › Git › Commits.";

    /// <summary>
    /// Compared case-insensitively; these keys never appear as rows and are refused by new-entry
    /// validation.
    /// </summary>
    private static readonly HashSet<string> HiddenKeys = new(StringComparer.OrdinalIgnoreCase) { "user.name", "user.email" };

    private readonly Guid? _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ScopeState _global = new(@global: true);
    private readonly ScopeState _local = new(@global: false);
    /// <summary>
    /// Created lazily by Queue, and only when no shared Commits coordinator has been assigned.
    /// </summary>
    private SettingsCommitCoordinator? _ownQueue;
    /// <summary>
    /// Records whether each save state's most recent mutation went to global, so EntrySaveScope can
    /// answer even after a row has been removed.
    /// </summary>
    private readonly Dictionary<SettingsSaveState, bool> _saveScopes = [];
    /// <summary>
    /// While true, SetCurated still stores a value but queues no write, so values coming from Git
    /// are never sent back to it as changes.
    /// </summary>
    private bool _hydrating;

    public SettingsSaveState PullStrategySave { get; } = new();
    public SettingsSaveState LineEndingsSave { get; } = new();

    /// <summary>The two Git sections share one queue, such that one save cannot race another.</summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    private SettingsCommitCoordinator Queue => Commits ?? (_ownQueue ??= new SettingsCommitCoordinator());

    /// <summary>
    /// One key was written, told at the write itself rather than when a save finished.
    /// </summary>
    public event Action<GitConfigWrite>? ConfigWritten;

    /// <summary>
    /// Whether to view and set global settings or those of this repository. Every change,
    /// by either path, lands on the side shown.
    /// </summary>
    [ObservableProperty]
    private bool useGlobalScope = true;

    /// <summary>The new-entry editor's scope-shared save state.</summary>
    public GitDraftGroup NewEntryDraft { get; }
    public SettingsSaveState AdvancedSave => NewEntryDraft.State;

    public string RepositoryName { get; }
    public bool HasLocalScope => _repositoryId is not null;
    /// <summary>
    /// True only when global is unchecked and a repository id exists; with no repository every view
    /// falls back to global.
    /// </summary>
    public bool IsRepositoryScope => !UseGlobalScope && HasLocalScope;

    public ObservableCollection<GitConfigEntryViewModel> Entries { get; } = [];
    /// <summary>
    /// Stays false while loading, so an empty list during a load does not count as having no
    /// entries.
    /// </summary>
    public bool HasNoEntries => Entries.Count == 0 && !IsLoading;
    public string AdvancedNote => HasLocalScope
        ? "Every key and value, for " + RepositoryName + " or globally."
        : "Every key and value, for anything not on this page.";
    public string AdvancedScopeText => !IsRepositoryScope
        ? HasLocalScope
            ? "Showing your global keys, shared by every repository. Choose " + RepositoryName + " above for its own."
            : "Showing your global keys, shared by every repository."
        : "Showing " + RepositoryName + "'s own keys. Choose Global defaults above for the keys every repository shares.";

    [ObservableProperty]
    private bool isAdvancedExpanded;
    [ObservableProperty]
    private string newKey = string.Empty;
    [ObservableProperty]
    private string newValue = string.Empty;
    public bool CanSetCustom => NewEntryDraft.CanSave;

    [ObservableProperty]
    private bool isLoading;

    public GitConfigEditorDialogViewModel(Guid? repositoryId, IServiceScopeFactory scopeFactory, string? repositoryName = null)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
        RepositoryName = repositoryName ?? "this repository";
        // The draft gets four delegates: whether any text is typed, validation of the trimmed text
        // against the scope shown, the save, and the clear.
        NewEntryDraft = new GitDraftGroup(() => NewKey.Length > 0 || NewValue.Length > 0,
            () => ValidateNewEntry(Current, NewKey.Trim(), NewValue.Trim()), SaveNewEntryAsync, () => NewKey = NewValue = string.Empty);
        // UseGlobalScope is tracked because validation reads the shown scope's rows, so switching
        // scope can change the verdict.
        NewEntryDraft.Track(this, nameof(NewKey), nameof(NewValue), nameof(UseGlobalScope));
        // The pickers must exist before RefreshOptions below, which refreshes all four.
        GlobalPull = Choice(_global, PullKey);
        LocalPull = Choice(_local, PullKey);
        GlobalLineEndings = Choice(_global, LineEndingsKey);
        LocalLineEndings = Choice(_local, LineEndingsKey);
        // CanSetCustom is derived from the draft's state, so any change in that state raises it
        // again.
        AdvancedSave.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanSetCustom));
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNoEntries));
            OnPropertyChanged(nameof(HasPendingTextChanges));
        };
        // Nothing is loaded yet, so every picker starts on its unset option.
        RefreshOptions();
    }

    private ScopeState Current => IsRepositoryScope ? _local : _global;

    private ScopeState ScopeOf(bool global) => global ? _global : _local;

    public GitConfigChoice GlobalPull { get; }
    public GitConfigChoice LocalPull { get; }
    public GitConfigChoice GlobalLineEndings { get; }
    public GitConfigChoice LocalLineEndings { get; }
    private GitConfigChoice CurrentPull => IsRepositoryScope ? LocalPull : GlobalPull;
    private GitConfigChoice CurrentLineEndings => IsRepositoryScope ? LocalLineEndings : GlobalLineEndings;

    public string PullRebase
    {
        get => Current.Pull;
        // Null becomes the empty string, which stands for unset.
        set => SetCurated(Current, PullKey, GitSettingsText.NormalizeBoolean(value ?? string.Empty));
    }
    public IReadOnlyList<GitSettingOption> PullRebaseOptions => CurrentPull.Options;
    public GitSettingOption SelectedPullStrategy { get => CurrentPull.Selected; set => CurrentPull.Selected = value; }
    public bool IsPullReadOnly => CurrentPull.IsReadOnly;
    public string PullReadOnlyNote => CurrentPull.ReadOnlyNote;
    /// <summary>
    /// Reads the confirmed local value, so an unsaved local choice does not yet count as an
    /// override.
    /// </summary>
    public bool HasPullOverride => IsRepositoryScope && _local.PullConfirmed.Length > 0;
    public string GlobalPullText => "Global: " + PullLabel(_global.PullConfirmed);

    [RelayCommand]
    private void ResetPullToGlobal()
    {
        // Setting the empty value queues an unset of the local key through ApplyAsync, after which
        // the global value applies.
        if (HasPullOverride) PullRebase = string.Empty;
    }

    public string CoreAutoCrlf
    {
        get => Current.LineEndings;
        set => SetCurated(Current, LineEndingsKey, GitSettingsText.NormalizeBoolean(value ?? string.Empty));
    }
    public IReadOnlyList<GitSettingOption> AutoCrlfOptions => CurrentLineEndings.Options;
    public GitSettingOption SelectedLineEndings { get => CurrentLineEndings.Selected; set => CurrentLineEndings.Selected = value; }
    public bool IsLineEndingsReadOnly => CurrentLineEndings.IsReadOnly;
    public string LineEndingsReadOnlyNote => CurrentLineEndings.ReadOnlyNote;
    public bool HasLineEndingsOverride => IsRepositoryScope && _local.LineEndingsConfirmed.Length > 0;
    public string GlobalLineEndingsText => "Global: " + LineEndingsLabel(_global.LineEndingsConfirmed);

    [RelayCommand]
    private void ResetLineEndingsToGlobal()
    {
        if (HasLineEndingsOverride) CoreAutoCrlf = string.Empty;
    }

    /// <summary>
    /// Values other than the known ones are shown as written; for example "merges" is labelled
    /// "merges".
    /// </summary>
    public static string PullLabel(string value) => value switch
    {
        "" => "Use Git default",
        "true" => "My commits on top",
        "false" => "Merge them",
        _ => value,
    };

    public static string LineEndingsLabel(string value) => value switch
    {
        "" => "Use Git default",
        "false" => "Leave as they are",
        "input" => "LF in commits, unchanged on checkout",
        "true" => "LF in commits, CRLF on checkout",
        _ => value,
    };

    /// <summary>
    /// The option list puts the unset entry first and then the known values, so pull.rebase gets
    /// "", "true", "false". Getter and setter are bound to this scope, not the one shown, and only
    /// local choices get a note built from the global confirmed value.
    /// </summary>
    private GitConfigChoice Choice(ScopeState scope, string key)
    {
        var label = key == PullKey ? (Func<string, string>)PullLabel : LineEndingsLabel;
        var values = key == PullKey ? new[] { "true", "false" } : new[] { "false", "input", "true" };
        var unset = scope.Global
            ? new GitSettingOption(string.Empty, "Use Git default")
            : new GitSettingOption(string.Empty, "Same as global");
        return new GitConfigChoice(
            key,
            () => scope.Curated(key),
            value => SetCurated(scope, key, value),
            [unset, .. values.Select(value => new GitSettingOption(value, label(value)))],
            scope.Global ? null : () => GitSettingsText.Note(label(_global.Confirmed(key))));
    }

    private void RefreshOptions()
    {
        // Every picker is refreshed, whichever scope is shown, because local notes depend on
        // global values.
        GlobalPull.Refresh();
        LocalPull.Refresh();
        GlobalLineEndings.Refresh();
        LocalLineEndings.Refresh();
        NotifyCurated();
    }

    private void NotifyCurated()
    {
        // These are the properties that read Current or a picker, so all are raised together after
        // any curated change or scope switch.
        foreach (var name in new[]
        {
            nameof(PullRebase), nameof(PullRebaseOptions), nameof(SelectedPullStrategy), nameof(IsPullReadOnly),
            nameof(PullReadOnlyNote), nameof(HasPullOverride), nameof(GlobalPullText), nameof(CoreAutoCrlf),
            nameof(AutoCrlfOptions), nameof(SelectedLineEndings), nameof(IsLineEndingsReadOnly),
            nameof(LineEndingsReadOnlyNote), nameof(HasLineEndingsOverride), nameof(GlobalLineEndingsText),
            nameof(IsRepositoryScope), nameof(AdvancedScopeText),
        })
        {
            OnPropertyChanged(name);
        }
    }

    private void SetCurated(ScopeState scope, string key, string value)
    {
        // Picking the option that is already curated queues nothing.
        if (scope.Curated(key) == value) return;
        scope.SetCurated(key, value);
        // The picker shows the new choice at once, before Git has accepted it.
        RefreshOptions();
        // No write is queued during hydration, before the scope has loaded, or when the value
        // equals the confirmed one; for example, choosing the saved option again only cancels a
        // pending choice.
        if (_hydrating || !scope.Loaded || value == scope.Confirmed(key)) return;
        var global = scope.Global;
        var repo = global ? null : _repositoryId;
        // The save state is chosen per key, so global and local choices for one key share a state.
        var state = key == PullKey ? PullStrategySave : LineEndingsSave;
        // The click is not its result, so a write that fails is put back to what Git still reports.
        _ = RunMutationAsync(global, svc => ApplyAsync(svc, repo, global, key, value), state,
            committed: () =>
            {
                scope.SetConfirmed(key, value);
                ShowCurated(scope, key, value);
                UpsertEntry(scope, key, value);
                // An empty value is reported as null, meaning the key was unset.
                ConfigWritten?.Invoke(new GitConfigWrite(global, key, value.Length == 0 ? null : value));
            },
            failed: () =>
            {
                // Rolls back only if the picker still shows the value that failed; a newer choice
                // made meanwhile is left alone.
                if (scope.Curated(key) == value) ShowCurated(scope, key, scope.Confirmed(key));
            });
    }

    /// <summary>
    /// Replaces the curated value without queueing a write, then redraws the pickers.
    /// </summary>
    private void ShowCurated(ScopeState scope, string key, string value)
    {
        _hydrating = true;
        try { scope.SetCurated(key, value); } finally { _hydrating = false; }
        RefreshOptions();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Global is listed with a null repository id, and local only when this dialog has a
        // repository.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IGitConfigService>();
            var global = await svc.ListAsync(null, null);
            var local = _repositoryId is null ? null : await svc.ListAsync(_repositoryId, null);
            // Both lists are fetched before either scope is changed, so a failed fetch leaves both
            // scopes as they were and Loaded unset, which also keeps SetCurated from writing.
            _hydrating = true;
            try
            {
                Hydrate(_global, global);
                if (local is not null) Hydrate(_local, local);
                ShowScope();
            }
            finally { _hydrating = false; }
        }
        catch (Exception ex)
        {
            // The message is redacted before display.
            ErrorMessage = GitUrlSecurity.RedactText(ex.Message);
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoEntries));
        }
    }

    /// <summary>
    /// Replaces the scope's picker values and rows wholesale from a listing, then marks it loaded.
    /// </summary>
    private void Hydrate(ScopeState scope, IReadOnlyList<(string Key, string Value)> entries)
    {
        string[] curate = [PullKey, LineEndingsKey];
        for (var i = 0; i < curate.Length; i++)
        {
            var key = curate[i];
            // The last matching entry is used; a missing key yields a default tuple whose Value is
            // null, which becomes the empty string.
            var value = GitSettingsText.NormalizeBoolean(GitUrlSecurity.RedactText(
                entries.LastOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty));
            // Confirmed and curated are set equal, so no choice is pending after a load.
            scope.SetConfirmed(key, value);
            scope.SetCurated(key, value);
        }

        // The row list is rebuilt, so rows from an earlier load are dropped along with any unsaved
        // text in them.
        scope.Entries = entries
            .Where(e => !HiddenKeys.Contains(e.Key))
            .Select(e => NewEntry(e.Key, e.Value))
            .ToList();
        scope.Loaded = true;
    }

    private void ShowScope()
    {
        var scope = Current;
        // Restores the draft text stored when this scope was last left.
        NewKey = scope.NewKey;
        NewValue = scope.NewValue;
        Entries.Clear();
        foreach (var entry in scope.Entries) Entries.Add(entry);
        RefreshOptions();
        NotifyChanges();
    }

    [RelayCommand]
    private Task SetCustomAsync() => NewEntryDraft.SaveCommand.ExecuteAsync(null);

    /// <summary>
    /// Returns null when the entry may be saved, otherwise the message to show. Checks run in
    /// order: empty key, identity key, then an existing read-only row with the same key, or a key
    /// or value that redaction would change.
    /// </summary>
    private string? ValidateNewEntry(ScopeState scope, string key, string value)
    {
        if (key.Length == 0) return "Enter a key, such as alias.co.";
        if (HiddenKeys.Contains(key)) return IdentityKeyText;
        if (scope.Entries.Any(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && e.IsReadOnly)
            || GitUrlSecurity.RedactText(key) != key || GitUrlSecurity.RedactText(value) != value)
        {
            return CredentialBearingText;
        }

        return null;
    }

    private Task SaveNewEntryAsync()
    {
        // The scope is captured now, so switching scope during the save still writes to the scope
        // the draft was typed in.
        var scope = Current;
        var global = scope.Global;
        var repo = global ? null : _repositoryId;
        var key = NewKey.Trim();
        var value = NewValue.Trim();
        // The refusal is thrown inside the queued mutation rather than before it, so it is raised
        // from the queued work.
        var refusal = ValidateNewEntry(scope, key, value);
        return RunMutationAsync(global, svc =>
            refusal is not null
                ? throw new InvalidOperationException(refusal)
                : svc.SetAsync(repo, key, value, global), AdvancedSave,
            committed: () =>
            {
                // Clears the draft only if it still holds the text that was saved, whether the
                // scope is still shown or its text now sits in its ScopeState.
                if (ReferenceEquals(scope, Current) && NewKey.Trim() == key && NewValue.Trim() == value)
                    NewKey = NewValue = string.Empty;
                else if (!ReferenceEquals(scope, Current) && scope.NewKey.Trim() == key && scope.NewValue.Trim() == value)
                    scope.NewKey = scope.NewValue = string.Empty;
                Written(scope, key, value);
            });
    }

    /// <summary>
    /// Null and read-only rows do nothing; otherwise the row's own draft save runs, which ends in
    /// SaveEntryAsync.
    /// </summary>
    [RelayCommand]
    private Task SetEntryAsync(GitConfigEntryViewModel? entry) =>
        entry is null || entry.IsReadOnly ? Task.CompletedTask : entry.Draft.SaveCommand.ExecuteAsync(null);

    private Task SaveEntryAsync(GitConfigEntryViewModel entry)
    {
        // A row outside the global list is taken as local.
        var scope = _global.Entries.Contains(entry) ? _global : _local;
        var global = scope.Global;
        var repo = global ? null : _repositoryId;
        var value = entry.Value.Trim();
        return RunMutationAsync(global, svc =>
            GitUrlSecurity.RedactText(value) != value
                ? throw new InvalidOperationException(CredentialBearingText)
                : svc.SetAsync(repo, entry.Key, value, global), entry.SaveState,
            committed: () =>
            {
                // Trims the shown text only if the user has not typed since; the baseline moves to
                // the saved value either way.
                if (entry.Value.Trim() == value) entry.Value = value;
                entry.CaptureBaseline(value);
                Written(scope, entry.Key, value);
            });
    }

    [RelayCommand]
    private Task UnsetEntryAsync(GitConfigEntryViewModel? entry)
    {
        if (entry is null || entry.IsReadOnly) return Task.CompletedTask;
        var scope = _global.Entries.Contains(entry) ? _global : _local;
        var global = scope.Global;
        var repo = global ? null : _repositoryId;
        // Unsetting is committed as a write of null, which removes the row.
        return RunMutationAsync(global, svc => svc.UnsetAsync(repo, entry.Key, global), entry.SaveState,
            committed: () => Written(scope, entry.Key, null));
    }

    /// <summary>
    /// Shared success path for row and new-entry writes: the row is added, updated or removed, and
    /// a picker key also moves its picker.
    /// </summary>
    private void Written(ScopeState scope, string key, string? value)
    {
        UpsertEntry(scope, key, value ?? string.Empty);
        SyncCurated(scope, key, value ?? string.Empty);
        ConfigWritten?.Invoke(new GitConfigWrite(scope.Global, key, value));
    }

    /// <summary>
    /// Mirrors a key written elsewhere into the matching scope, once that scope has loaded.
    /// </summary>
    public void ApplyExternalWrite(GitConfigWrite write)
    {
        // Local writes are ignored when there is no repository; writes to a scope not yet loaded
        // are skipped, since a later load reads Git afresh.
        if (!write.Global && !HasLocalScope) return;
        var scope = ScopeOf(write.Global);
        if (!scope.Loaded) return;
        UpsertEntry(scope, write.Key, write.Value ?? string.Empty);
        SyncCurated(scope, write.Key, write.Value ?? string.Empty);
    }

    /// <summary>
    /// Only the two picker keys are handled, matched case-insensitively; for example "Pull.Rebase"
    /// is mapped to PullKey, because ScopeState compares keys exactly.
    /// </summary>
    private void SyncCurated(ScopeState scope, string key, string value)
    {
        if (!key.Equals(PullKey, StringComparison.OrdinalIgnoreCase)
            && !key.Equals(LineEndingsKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var canonical = key.Equals(PullKey, StringComparison.OrdinalIgnoreCase) ? PullKey : LineEndingsKey;
        var normalized = GitSettingsText.NormalizeBoolean(value);
        // A pending curated choice is not Git's to replace; only a choice that matched
        // what Git reported follows the new value.
        var tracking = scope.Curated(canonical) == scope.Confirmed(canonical);
        // Confirmed always takes the new value, so a pending choice that differs from it will
        // still be written or rolled back against it.
        scope.SetConfirmed(canonical, normalized);
        if (tracking) ShowCurated(scope, canonical, normalized);
        else RefreshOptions();
    }

    /// <summary>
    /// An empty value removes the row, a known key updates its row, and a new key appends one. The
    /// shown Entries collection is touched only when the scope is the one shown.
    /// </summary>
    private void UpsertEntry(ScopeState scope, string key, string value)
    {
        // Identity keys are never added as rows.
        if (HiddenKeys.Contains(key)) return;
        var existing = scope.Entries.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (value.Length == 0)
        {
            if (existing is null) return;
            scope.Entries.Remove(existing);
            if (ReferenceEquals(scope, Current)) Entries.Remove(existing);
        }
        else if (existing is not null)
        {
            // A row with unsaved text keeps it; only its baseline follows the new value.
            var dirty = existing.HasPendingTextChanges;
            existing.CaptureBaseline(value);
            if (!dirty) existing.Value = value;
        }
        else
        {
            existing = NewEntry(key, value);
            scope.Entries.Add(existing);
            if (ReferenceEquals(scope, Current)) Entries.Add(existing);
        }

        NotifyChanges();
    }

    private GitConfigEntryViewModel NewEntry(string key, string value)
    {
        var entry = new GitConfigEntryViewModel(key, value, SaveEntryAsync);
        // Any row change may alter HasPendingTextChanges, so it is raised again on each.
        entry.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
        return entry;
    }

    /// <summary>
    /// A blank or whitespace-only value unsets the key; any other value is trimmed before it is
    /// set.
    /// </summary>
    private static Task ApplyAsync(IGitConfigService svc, Guid? repo, bool global, string key, string value)
        => string.IsNullOrWhiteSpace(value) ? svc.UnsetAsync(repo, key, global) : svc.SetAsync(repo, key, value.Trim(), global);

    private Task RunMutationAsync(bool global, Func<IGitConfigService, Task> mutate,
        SettingsSaveState state, Action? committed = null, Action? failed = null)
    {
        // Overwrites any earlier scope recorded for this state, so the most recent mutation
        // decides.
        _saveScopes[state] = global;
        // Each mutation resolves its service from a new DI scope that is disposed when the
        // mutation ends.
        return Queue.CommitAsync(state, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await mutate(scope.ServiceProvider.GetRequiredService<IGitConfigService>());
            },
            refresh: SettingsRefresh.None,
            onCommitted: () =>
            {
                // The caller's success work runs first, so NotifyChanges sees the updated rows and
                // draft.
                committed?.Invoke();
                NotifyChanges();
            },
            onFailed: failed);
    }

    /// <summary>Which scope a custom-entries save state writes to, or null if no state of this page owns it.</summary>
    public bool? EntrySaveScope(SettingsSaveState state) => _saveScopes.TryGetValue(state, out var global) ? global
        : _global.Entries.Any(entry => ReferenceEquals(entry.SaveState, state)) ? true
        : _local.Entries.Any(entry => ReferenceEquals(entry.SaveState, state)) ? false : null;

    /// <summary>
    /// The shown scope's draft lives in NewKey and NewValue, while the hidden scope's draft lives
    /// in its ScopeState, so the hidden one is read from the other side.
    /// </summary>
    public bool HasPendingTextChanges => NewKey.Length > 0 || NewValue.Length > 0
        || (IsRepositoryScope ? _global : _local).HasNewEntryDraft
        || _global.Entries.Any(e => e.HasPendingTextChanges)
        || _local.Entries.Any(e => e.HasPendingTextChanges);

    public void DiscardTextChanges()
    {
        // Clears the new-entry text of the scope shown and of the one hidden beside it.
        NewKey = NewValue = string.Empty;
        // Rows are told to drop their text but stay in place, keeping their saved values.
        foreach (var scope in new[] { _global, _local })
        {
            scope.NewKey = scope.NewValue = string.Empty;
            foreach (var entry in scope.Entries) entry.DiscardTextChanges();
        }

        NotifyChanges();
    }

    private void NotifyChanges()
    {
        OnPropertyChanged(nameof(HasPendingTextChanges));
        OnPropertyChanged(nameof(CanSetCustom));
        // The draft group is told separately, since its save state depends on the text too.
        NewEntryDraft.NotifyDraftChanged();
    }

    /// <summary>
    /// Runs before the flag changes, so Current is still the scope being left and receives the
    /// typed text.
    /// </summary>
    partial void OnUseGlobalScopeChanging(bool value)
    {
        Current.NewKey = NewKey;
        Current.NewValue = NewValue;
    }

    partial void OnUseGlobalScopeChanged(bool value)
    {
        // Unchecking with no local scope to switch to, such as not inside a repository,
        // puts the check back.
        if (!value && !HasLocalScope)
        {
            UseGlobalScope = true;
            return;
        }

        // Reloads NewKey, NewValue and Entries from the scope now shown.
        ShowScope();
    }

    partial void OnNewKeyChanged(string value) => OnPropertyChanged(nameof(HasPendingTextChanges));
    partial void OnNewValueChanged(string value) => OnPropertyChanged(nameof(HasPendingTextChanges));
    /// <summary>
    /// HasNoEntries reads IsLoading, so it must be raised again when loading ends.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(HasNoEntries));

    /// <summary>One scope's curated values, entries and unsaved new-entry text.</summary>
    private sealed class ScopeState(bool global)
    {
        /// <summary>
        /// Set once from the constructor argument; it decides whether writes go to global or to the
        /// repository.
        /// </summary>
        public bool Global { get; } = global;
        /// <summary>
        /// Stays false until Hydrate runs; SetCurated and ApplyExternalWrite do not act on an
        /// unloaded scope.
        /// </summary>
        public bool Loaded { get; set; }
        public string Pull { get; private set; } = string.Empty;
        public string PullConfirmed { get; private set; } = string.Empty;
        public string LineEndings { get; private set; } = string.Empty;
        public string LineEndingsConfirmed { get; private set; } = string.Empty;
        /// <summary>
        /// Holds draft text only while this scope is hidden; the shown scope's text is in the
        /// dialog's own properties.
        /// </summary>
        public string NewKey { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        public List<GitConfigEntryViewModel> Entries { get; set; } = [];
        public bool HasNewEntryDraft => NewKey.Length > 0 || NewValue.Length > 0;

        /// <summary>
        /// Keys are compared exactly, and any key other than PullKey is treated as the line-endings
        /// key, so callers pass only the two constants.
        /// </summary>
        public string Curated(string key) => key == PullKey ? Pull : LineEndings;
        public string Confirmed(string key) => key == PullKey ? PullConfirmed : LineEndingsConfirmed;
        public void SetCurated(string key, string value) { if (key == PullKey) Pull = value; else LineEndings = value; }
        public void SetConfirmed(string key, string value) { if (key == PullKey) PullConfirmed = value; else LineEndingsConfirmed = value; }
    }
}
