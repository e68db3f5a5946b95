/*
 * Edits Git configuration for either the global scope or one repository. LoadAsync lists entries
 * through a scoped IGitConfigService, fills the entry list and three curated values (pull
 * strategy, line endings, credential helper), and records them as a baseline. Picking a pull
 * strategy or line-ending option saves at once through AutoCurated. The credential helper, custom
 * keys and single entries are saved by commands. All saves go through RunMutationAsync, which uses
 * the SettingsCommitCoordinator when one is set. Switching scope stashes the visible scope's state
 * as a draft keyed by the scope flag, so a save that finishes after a switch updates that draft
 * instead of the visible fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class GitConfigEditorDialogViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Sent to the service only while the repository scope is selected; the global scope passes
    /// null instead.
    /// </summary>
    private readonly Guid? _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// True while fields are set from loaded data or a draft, so the change hooks reach AutoCurated
    /// and return without writing to Git.
    /// </summary>
    private bool _hydrating;
    /// <summary>
    /// Stays false until the current scope has loaded; AutoCurated ignores changes before then, and
    /// a scope switch stores a draft only when this is set.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The values last known to be saved for the visible scope; HasUnsavedChanges compares against
    /// it, and failed or discarded edits fall back to it.
    /// </summary>
    private (string PullRebase, string Autocrlf, string CredentialHelper) _baseline = ("", "", "");
    /// <summary>
    /// Keyed by the scope flag (true means global); holds the scope that is not shown, plus a stale
    /// copy of the visible one after switching back.
    /// </summary>
    private readonly Dictionary<bool, ScopeDraft> _drafts = new();
    /// <summary>
    /// Records which scope each save state last wrote to, for EntrySaveScope.
    /// </summary>
    private readonly Dictionary<SettingsSaveState, bool> _saveScopes = new();

    /// <summary>
    /// Identity keys are never listed, and SetCustomAsync refuses them; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> HiddenKeys = new(StringComparer.OrdinalIgnoreCase) { "user.name", "user.email" };
    private sealed record ScopeDraft(
        (string PullRebase, string Autocrlf, string CredentialHelper) Current,
        (string PullRebase, string Autocrlf, string CredentialHelper) Baseline,
        string NewKey,
        string NewValue,
        List<GitConfigEntryViewModel> Entries)
    {
        /// <summary>
        /// Unlike CurrentTextDirty, this counts a changed credential helper even when that key is
        /// read-only.
        /// </summary>
        public bool HasPendingTextChanges =>
            Current.CredentialHelper != Baseline.CredentialHelper ||
            NewKey.Length > 0 || NewValue.Length > 0 ||
            Entries.Any(e => e.HasPendingTextChanges);
    }

    public SettingsCommitCoordinator? Commits { get; set; }
    public SettingsSaveState PullStrategySave { get; } = new();
    public SettingsSaveState LineEndingsSave { get; } = new();
    /// <summary>
    /// Both properties return the same object, so the pull-strategy and behavior indicators show
    /// one state.
    /// </summary>
    public SettingsSaveState BehaviorSave => PullStrategySave;
    public SettingsSaveState HelperSave { get; } = new();
    public SettingsSaveState AdvancedSave { get; } = new();
    public Action? RequestClose { get; set; }

    public ObservableCollection<GitConfigEntryViewModel> Entries { get; } = [];
    /// <summary>
    /// An empty value means unset: ApplyAsync unsets the key when the value is blank.
    /// </summary>
    public IReadOnlyList<GitSettingOption> PullRebaseOptions { get; } =
    [
        new("", "Use Git default"), new("false", "Merge"), new("true", "Rebase"),
        new("merges", "Rebase preserving merges"), new("interactive", "Interactive rebase")
    ];
    public IReadOnlyList<GitSettingOption> AutoCrlfOptions { get; } =
    [
        new("", "Use Git default"), new("false", "Keep line endings"),
        new("input", "Normalize to LF on commit"), new("true", "CRLF checkout, LF commit")
    ];
    /// <summary>
    /// A config value missing from the list gives null here, and assigning null is ignored, so a
    /// cleared selection never erases the stored value.
    /// </summary>
    public GitSettingOption? SelectedPullStrategy
    {
        get => PullRebaseOptions.FirstOrDefault(o => o.Value == PullRebase);
        set { if (value != null) PullRebase = value.Value; }
    }
    public GitSettingOption? SelectedLineEndings
    {
        get => AutoCrlfOptions.FirstOrDefault(o => o.Value == CoreAutoCrlf);
        set { if (value != null) CoreAutoCrlf = value.Value; }
    }
    /// <summary>
    /// Reports false during loading so the empty state is not shown while entries are still coming.
    /// </summary>
    public bool HasNoEntries => Entries.Count == 0 && !IsLoading;

    public bool CanSetCustom => !AdvancedSave.IsSaving && !IsLoading && !string.IsNullOrWhiteSpace(NewKey);
    public bool CanSaveCredentialHelper => !IsCredentialHelperReadOnly && !HelperSave.IsSaving;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges), nameof(SelectedPullStrategy))]
    private string pullRebase = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges), nameof(SelectedLineEndings))]
    private string coreAutoCrlf = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges), nameof(HasPendingTextChanges))]
    private string credentialHelper = string.Empty;
    [ObservableProperty] private bool useGlobalScope = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetCustom), nameof(HasPendingTextChanges)), NotifyCanExecuteChangedFor(nameof(SetCustomCommand))]
    private string newKey = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string newValue = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetCustom)), NotifyCanExecuteChangedFor(nameof(SetCustomCommand))]
    private bool isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetCustom))]
    private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// Tuple equality compares all three values in order.
    /// </summary>
    public bool HasUnsavedChanges => _baseline != CurrentValues();
    /// <summary>
    /// True when a listed credential.helper entry is marked read-only, which blocks saving and
    /// discarding checks for the helper.
    /// </summary>
    public bool IsCredentialHelperReadOnly =>
        Entries.Any(e => e.Key.Equals("credential.helper", StringComparison.OrdinalIgnoreCase) && e.IsReadOnly);
    public bool HasPendingTextChanges
    {
        get
        {
            if (CurrentTextDirty()) return true;
            // The draft keyed by the visible scope is skipped because it is a stale copy; only the
            // hidden scope's pending text counts.
            return _drafts.Where(d => d.Key != UseGlobalScope).Any(d => d.Value.HasPendingTextChanges);
        }
    }

    private bool CurrentTextDirty() =>
        (!IsCredentialHelperReadOnly && CredentialHelper != _baseline.CredentialHelper) || NewKey.Length > 0
        || NewValue.Length > 0 || Entries.Any(e => e.HasPendingTextChanges);

    public GitConfigEditorDialogViewModel(Guid? repositoryId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
        // The save states raise their own change events, so derived flags and the command's
        // CanExecute are refreshed here.
        HelperSave.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanSaveCredentialHelper));
        AdvancedSave.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(CanSetCustom)); SetCustomCommand.NotifyCanExecuteChanged(); };
        Entries.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasNoEntries)); OnPropertyChanged(nameof(HasPendingTextChanges)); };
    }

    private Guid? ScopeRepositoryId => UseGlobalScope ? null : _repositoryId;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // The scope is captured before the await; if the user switches while the list is in
        // flight, the stale result is dropped below.
        bool global = UseGlobalScope; Guid? repo = UseGlobalScope ? null : _repositoryId;
        IsLoading = true; ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IGitConfigService>();
            var entries = await svc.ListAsync(repo);
            if (global != UseGlobalScope) return;
            // Set before the curated properties so that assigning them does not trigger
            // auto-saves.
            _hydrating = true;
            PopulateEntries(entries);
            PullRebase = ValueFor(entries, "pull.rebase");
            CoreAutoCrlf = ValueFor(entries, "core.autocrlf");
            CredentialHelper = ValueFor(entries, "credential.helper");
            NewKey = NewValue = string.Empty;
            // Runs after all fields are set, so the baseline matches the loaded values and
            // HasUnsavedChanges becomes false.
            CaptureBaseline();
            _loaded = true;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { _hydrating = false; IsLoading = false; }
    }

    /// <summary>
    /// The last matching entry wins, and the result is passed through RedactText. With no match,
    /// the default tuple's null Value becomes "".
    /// </summary>
    private static string ValueFor(IReadOnlyList<(string Key, string Value)> entries, string key) =>
        GitUrlSecurity.RedactText(entries.LastOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? "");

    /// <summary>
    /// Runs only after a load, with a coordinator present, and when the value differs from the
    /// baseline. On success it moves that scope's baseline, selection and entry to the saved value.
    /// On failure it puts the selection back to that scope's baseline, visible or draft, or "" if
    /// neither exists.
    /// </summary>
    private void AutoCurated(string key, string value, string previous)
    {
        if (_hydrating || !_loaded || Commits == null || value == previous) return;
        bool global = UseGlobalScope; Guid? repo = ScopeRepositoryId;
        _ = RunMutationAsync(svc => ApplyAsync(svc, repo, global, key, value), key == "pull.rebase" ? PullStrategySave : LineEndingsSave, () => { UpdateBaseline(global, key, value); RestoreSelection(global, key, value); UpsertEntry(global, key, value); }, () => { var b = global == UseGlobalScope ? _baseline : _drafts.TryGetValue(global, out var d) ? d.Baseline : (PullRebase: "", Autocrlf: "", CredentialHelper: ""); RestoreSelection(global, key, key == "pull.rebase" ? b.PullRebase : b.Autocrlf); });
    }

    [RelayCommand]
    private Task SaveCuratedAsync()
    {
        // The scope, values and read-only flag are all snapshotted now, so later edits or a scope
        // switch cannot change what gets written.
        bool global = UseGlobalScope; Guid? repo = ScopeRepositoryId;
        var values = CurrentValues();
        bool helperReadOnly = IsCredentialHelperReadOnly;
        return RunMutationAsync(async svc =>
        {
            await ApplyAsync(svc, repo, global, "pull.rebase", values.PullRebase);
            await ApplyAsync(svc, repo, global, "core.autocrlf", values.Autocrlf);
            if (!helperReadOnly)
                await ApplyAsync(svc, repo, global, "credential.helper", values.CredentialHelper);
        }, HelperSave, () => { if (global == UseGlobalScope) { _baseline = values; NotifyChanges(); } });
    }
    [RelayCommand]
    private Task SaveCredentialHelperAsync()
    {
        // A read-only helper is never written; the command completes without doing anything.
        if (IsCredentialHelperReadOnly) return Task.CompletedTask;
        bool global = UseGlobalScope; Guid? repo = ScopeRepositoryId;
        var value = CredentialHelper;
        return RunMutationAsync(svc => ApplyAsync(svc, repo, global, "credential.helper", value), HelperSave, () => { UpdateBaseline(global, "credential.helper", value); UpsertEntry(global, "credential.helper", value); });
    }

    [RelayCommand]
    private void DiscardCredentialHelper() => CredentialHelper = _baseline.CredentialHelper;
    /// <summary>
    /// Blank values unset the key and others are trimmed; for example "  " unsets it, while " true
    /// " is written as "true".
    /// </summary>
    private static Task ApplyAsync(IGitConfigService svc, Guid? repo, bool global, string key, string value) =>
        string.IsNullOrWhiteSpace(value) ? svc.UnsetAsync(repo, key, global) : svc.SetAsync(repo, key, value.Trim(), global);

    [RelayCommand(CanExecute = nameof(CanSetCustom))]
    private Task SetCustomAsync()
    {
        bool global = UseGlobalScope; Guid? repo = ScopeRepositoryId;
        var key = NewKey.Trim(); var value = NewValue.Trim();
        // Read-only status is taken from the visible list before the save starts.
        bool isReadOnly = Entries.Any(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && e.IsReadOnly);
        return RunMutationAsync(svc =>
        {
            // These checks throw inside the mutation so the message is reported through
            // RunMutationAsync's error handling and the save state. A key or value that RedactText
            // would change is refused.
            if (HiddenKeys.Contains(key)) throw new InvalidOperationException("Edit user.name and user.email in Settings > Git > Identity.");
            if (isReadOnly) throw new InvalidOperationException("Credential-bearing entries are read-only. Edit them with Git.");
            if (GitUrlSecurity.RedactText(key) != key || GitUrlSecurity.RedactText(value) != value)
                throw new InvalidOperationException("Credential-bearing entries are read-only. Edit them with Git.");
            return svc.SetAsync(repo, key, value, global);
        }, AdvancedSave, () =>
        {
            // The input fields are cleared only if they still hold what was submitted; otherwise
            // the draft of the scope that was saved is cleared under the same condition.
            if (global == UseGlobalScope && NewKey.Trim() == key && NewValue.Trim() == value)
                NewKey = NewValue = "";
            else if (_drafts.TryGetValue(global, out var d) && d.NewKey.Trim() == key && d.NewValue.Trim() == value)
                _drafts[global] = d with { NewKey = "", NewValue = "" };
            // UpdateBaseline changes curated values only; for other keys it just raises
            // notifications.
            UpdateBaseline(global, key, value); UpsertEntry(global, key, value);
        });
    }
    [RelayCommand]
    private Task SetEntryAsync(GitConfigEntryViewModel? entry)
    {
        // Read-only entries and a null parameter are ignored.
        if (entry == null || entry.IsReadOnly) return Task.CompletedTask;
        bool global = UseGlobalScope; Guid? repo = ScopeRepositoryId;
        var value = entry.Value.Trim();
        return RunMutationAsync(svc =>
        {
            if (GitUrlSecurity.RedactText(value) != value)
                throw new InvalidOperationException("Credential-bearing entries are read-only. Edit them with Git.");
            return svc.SetAsync(repo, entry.Key, value, global);
        }, entry.SaveState, () => { entry.CaptureBaseline(value); UpdateBaseline(global, entry.Key, value); });
    }
    [RelayCommand]
    private Task UnsetEntryAsync(GitConfigEntryViewModel? entry)
    {
        if (entry == null || entry.IsReadOnly) return Task.CompletedTask;
        bool global = UseGlobalScope; Guid? repo = ScopeRepositoryId;
        return RunMutationAsync(svc => svc.UnsetAsync(repo, entry.Key, global), entry.SaveState, () =>
        {
            // The entry is removed from whichever list holds its scope now: the visible one or the
            // draft.
            if (global == UseGlobalScope) Entries.Remove(entry);
            else if (_drafts.TryGetValue(global, out var d)) d.Entries.Remove(entry);
            UpdateBaseline(global, entry.Key, "");
        });
    }

    /// <summary>
    /// When a coordinator is set, it runs the write, tracks the state and calls back on success or
    /// failure, and its error text is copied here. Without one, the write runs directly and the
    /// status becomes "Saved.". A thrown exception runs the failure callback and shows its message.
    /// </summary>
    private async Task RunMutationAsync(Func<IGitConfigService, Task> mutate, SettingsSaveState state, Action? committed = null, Action? failed = null)
    {
        bool global = UseGlobalScope;
        IsBusy = true; ErrorMessage = null; StatusMessage = null;
        try
        {
            if (Commits != null)
            {
                await Commits.CommitAsync(state, async () =>
                {
                    // Recorded inside the callback, so the scope is noted only when the
                    // coordinator actually runs the write.
                    _saveScopes[state] = global;
                    using var scope = _scopeFactory.CreateScope();
                    await mutate(scope.ServiceProvider.GetRequiredService<IGitConfigService>());
                }, SettingsRefresh.None, () => { committed?.Invoke(); NotifyChanges(); }, failed);
                ErrorMessage = state.ErrorMessage;
                return;
            }
            _saveScopes[state] = global;
            using var scope2 = _scopeFactory.CreateScope();
            await mutate(scope2.ServiceProvider.GetRequiredService<IGitConfigService>());
            committed?.Invoke();
            NotifyChanges();
            StatusMessage = "Saved.";
        }
        catch (Exception ex) { failed?.Invoke(); ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Gives the scope this state last saved to, or else the scope whose list holds the entry with
    /// this state, or null when neither is known.
    /// </summary>
    public bool? EntrySaveScope(SettingsSaveState state)
    {
        if (_saveScopes.TryGetValue(state, out var scope)) return scope;
        if (Entries.Any(entry => ReferenceEquals(entry.SaveState, state))) return UseGlobalScope;
        foreach (var draft in _drafts)
            if (draft.Value.Entries.Any(entry => ReferenceEquals(entry.SaveState, state))) return draft.Key;
        return null;
    }
    /// <summary>
    /// Sets the pull-strategy or line-ending value for the given scope without triggering another
    /// save. Any key other than pull.rebase is treated as core.autocrlf.
    /// </summary>
    private void RestoreSelection(bool global, string key, string value)
    {
        if (global == UseGlobalScope)
        {
            _hydrating = true;
            try
            {
                if (key == "pull.rebase") PullRebase = value;
                else CoreAutoCrlf = value;
            }
            finally { _hydrating = false; }
        }
        else if (_drafts.TryGetValue(global, out var d)) _drafts[global] = d with
        {
            Current = key == "pull.rebase" ? d.Current with { PullRebase = value } : d.Current with { Autocrlf = value }
        };
        NotifyChanges();
    }
    private void UpsertEntry(bool global, string key, string value)
    {
        // For the visible scope, the search uses a copy, while new entries go into Entries itself
        // so CollectionChanged fires; a hidden scope with no draft is skipped.
        var entries = global == UseGlobalScope ? Entries.ToList()
            : _drafts.TryGetValue(global, out var d) ? d.Entries : null;
        if (entries == null || HiddenKeys.Contains(key)) return;
        var existing = entries.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        // An existing entry always gets the new baseline, but its text is replaced only when the
        // user has no pending edit, so typing is not overwritten.
        if (existing != null)
        {
            var hasPending = existing.HasPendingTextChanges;
            existing.CaptureBaseline(value);
            if (!hasPending) existing.Value = value;
        }
        else if (!string.IsNullOrWhiteSpace(value))
        {
            existing = new GitConfigEntryViewModel(key, value);
            existing.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
            if (global == UseGlobalScope) Entries.Add(existing);
            else entries.Add(existing);
        }
        NotifyChanges();
    }
    /// <summary>
    /// A field follows the new baseline only if it still equaled the old one. Example: baseline
    /// "false", current "false", saved "true" gives both "true"; with current "merges", the field
    /// stays "merges".
    /// </summary>
    private void UpdateBaseline(bool global, string key, string value)
    {
        if (global == UseGlobalScope)
        {
            bool unchanged = IsUnchanged(CurrentValues(), _baseline, key);
            _baseline = WithValue(_baseline, key, value);
            if (unchanged)
            {
                _hydrating = true;
                try
                {
                    if (key == "pull.rebase") PullRebase = value;
                    else if (key == "core.autocrlf") CoreAutoCrlf = value;
                    else if (key == "credential.helper") CredentialHelper = value;
                }
                finally { _hydrating = false; }
            }
        }
        else if (_drafts.TryGetValue(global, out var d))
        {
            _drafts[global] = d with { Current = IsUnchanged(d.Current, d.Baseline, key) ? WithValue(d.Current, key, value) : d.Current, Baseline = WithValue(d.Baseline, key, value) };
        }
        NotifyChanges();
    }
    /// <summary>
    /// Keys other than the three curated ones return the tuple unchanged.
    /// </summary>
    internal static (string PullRebase, string Autocrlf, string CredentialHelper) WithValue((string PullRebase, string Autocrlf, string CredentialHelper) values, string key, string value) => key switch
    {
        "pull.rebase" => (value, values.Autocrlf, values.CredentialHelper),
        "core.autocrlf" => (values.PullRebase, value, values.CredentialHelper),
        "credential.helper" => (values.PullRebase, values.Autocrlf, value),
        _ => values
    };
    /// <summary>
    /// Unknown keys count as changed, so UpdateBaseline never copies them into the current values.
    /// </summary>
    internal static bool IsUnchanged((string PullRebase, string Autocrlf, string CredentialHelper) current, (string PullRebase, string Autocrlf, string CredentialHelper) baseline, string key) => key switch
    {
        "pull.rebase" => current.PullRebase == baseline.PullRebase,
        "core.autocrlf" => current.Autocrlf == baseline.Autocrlf,
        "credential.helper" => current.CredentialHelper == baseline.CredentialHelper,
        _ => false
    };
    /// <summary>
    /// Replaces the visible list with fresh entry view models and hooks each one so its edits
    /// refresh HasPendingTextChanges.
    /// </summary>
    private void PopulateEntries(IReadOnlyList<(string Key, string Value)> entries)
    {
        Entries.Clear();
        foreach (var (key, value) in entries)
        {
            if (HiddenKeys.Contains(key)) continue;
            var vm = new GitConfigEntryViewModel(key, value);
            vm.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
            Entries.Add(vm);
        }
        OnPropertyChanged(nameof(IsCredentialHelperReadOnly));
        OnPropertyChanged(nameof(CanSaveCredentialHelper));
    }

    /// <summary>
    /// Resets text edits in both scopes; curated dropdown values are kept, but the credential
    /// helper goes back to its baseline.
    /// </summary>
    public void DiscardTextChanges()
    {
        CredentialHelper = _baseline.CredentialHelper; NewKey = NewValue = "";
        foreach (var e in Entries) e.DiscardTextChanges();
        foreach (var global in _drafts.Keys.ToList())
        {
            var d = _drafts[global];
            foreach (var e in d.Entries) e.DiscardTextChanges();
            _drafts[global] = d with { Current = (d.Current.PullRebase, d.Current.Autocrlf, d.Baseline.CredentialHelper), NewKey = "", NewValue = "" };
        }
        NotifyChanges();
    }
    /// <summary>
    /// Affects only the visible scope's custom-key fields and entries.
    /// </summary>
    [RelayCommand] private void DiscardAdvanced() { NewKey = NewValue = ""; foreach (var e in Entries) e.DiscardTextChanges(); NotifyChanges(); }
    [RelayCommand] private void Close() => RequestClose?.Invoke();
    private (string PullRebase, string Autocrlf, string CredentialHelper) CurrentValues() => (PullRebase, CoreAutoCrlf, CredentialHelper);
    private void CaptureBaseline() { _baseline = CurrentValues(); NotifyChanges(); }
    private void NotifyChanges()
    {
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(HasPendingTextChanges));
        OnPropertyChanged(nameof(IsCredentialHelperReadOnly));
        OnPropertyChanged(nameof(CanSaveCredentialHelper));
    }
    partial void OnPullRebaseChanged(string value) => AutoCurated("pull.rebase", value, _baseline.PullRebase);
    partial void OnCoreAutoCrlfChanged(string value) => AutoCurated("core.autocrlf", value, _baseline.Autocrlf);
    /// <summary>
    /// Runs before the flag changes, so UseGlobalScope still names the scope being left; the
    /// snapshot is stored under that scope.
    /// </summary>
    partial void OnUseGlobalScopeChanging(bool value) { if (_loaded) _drafts[UseGlobalScope] = new(CurrentValues(), _baseline, NewKey, NewValue, Entries.ToList()); }
    partial void OnUseGlobalScopeChanged(bool value)
    {
        // A known scope is restored from its draft without a reload. Otherwise _loaded is cleared
        // so edits cannot auto-save before the new scope is loaded.
        if (_drafts.TryGetValue(value, out var d))
        {
            // The fields are set with _hydrating raised so restoring values does not trigger
            // auto-saves.
            _hydrating = true; PullRebase = d.Current.PullRebase; CoreAutoCrlf = d.Current.Autocrlf; CredentialHelper = d.Current.CredentialHelper; _baseline = d.Baseline; NewKey = d.NewKey; NewValue = d.NewValue; Entries.Clear(); foreach (var e in d.Entries) Entries.Add(e); _hydrating = false; _loaded = true; NotifyChanges();
            return;
        }
        _loaded = false;
        _ = LoadAsync();
    }
}
