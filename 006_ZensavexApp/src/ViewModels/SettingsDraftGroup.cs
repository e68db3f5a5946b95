using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A group of settings edited as a draft: its Save and Revert commands, Enter
/// and Escape handling, and the derived state those depend on.
/// </summary>
public abstract class SettingsDraftGroup : ObservableObject {
    protected SettingsDraftGroup() {
        // CanExecute reads the derived properties live. NotifyDraftChanged is what makes the
        // buttons re-query them.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave);
        RevertCommand = new RelayCommand(Revert, () => CanRevert);

        // A write starting or finishing changes what Save and Revert allow.
        State.PropertyChanged += (_, change) => {
            // The derived flags are computed properties, so a change in State raises nothing on
            // this group without this relay.
            if (change.PropertyName == nameof(SettingsSaveState.IsSaving)) NotifyDraftChanged();
        };
    }

    public SettingsSaveState State { get; } = new();
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand RevertCommand { get; }
    public abstract bool IsDirty { get; }
    public abstract string? ValidationMessage { get; }
    public bool IsInvalid => ValidationMessage != null;
    public bool IsSaving => State.IsSaving;
    public bool CanSave => IsDirty && !IsInvalid && !IsSaving;
    public bool CanRevert => IsDirty && !IsSaving;

    protected abstract Task SaveAsync();

    protected abstract void Revert();

    public bool HandleEnter() {
        if (!IsDirty) return false;

        // The key counts as handled whenever the draft is dirty, even when Save is refused. An
        // invalid or in-flight draft still swallows Enter.
        if (CanSave && SaveCommand.CanExecute(null)) SaveCommand.Execute(null);

        return true;
    }

    public bool HandleEscape() {
        if (!IsDirty) return false;

        if (RevertCommand.CanExecute(null)) RevertCommand.Execute(null);

        return true;
    }

    public void NotifyDraftChanged() {
        foreach (var property in DerivedProperties) OnPropertyChanged(property);

        SaveCommand.NotifyCanExecuteChanged();
        RevertCommand.NotifyCanExecuteChanged();
    }

    private static readonly string[] DerivedProperties = [
        nameof(IsDirty), nameof(ValidationMessage), nameof(IsInvalid),
        nameof(IsSaving), nameof(CanSave), nameof(CanRevert)];

    /// <summary>
    /// Hooks a source view model so the group's derived properties and
    /// commands refresh when it changes, without saving it.
    /// </summary>
    public void Track(INotifyPropertyChanged source, params string[] properties) {
        var names = properties.ToHashSet(StringComparer.Ordinal);

        source.PropertyChanged += (_, change) => {
            // A null or empty name means every property may have changed, so it always refreshes.
            if (string.IsNullOrEmpty(change.PropertyName) || names.Contains(change.PropertyName)) {
                NotifyDraftChanged();
            }
        };
    }
}

/// <summary>
/// One draft value appraised against its confirmed baseline: computed dirty,
/// validation and effective state rather than events tracking them, so the
/// header and its Apply settle on the same moment of the same read.
/// </summary>
public sealed class SettingsDraftGroup<T> : SettingsDraftGroup {
    private readonly Func<T> _read;
    private readonly Action<T> _write;
    private readonly Func<T, Task> _persist;

    /// <summary>The queue this group writes through, shared with its siblings.</summary>
    public Func<SettingsCommitCoordinator?>? Coordinator { get; init; }

    /// <summary>What a commit from this group refreshes once written.</summary>
    public SettingsRefresh Refresh { get; init; }

    /// <summary>
    /// Called with the submitted value once a commit from this group is
    /// written and the baseline updated.
    /// </summary>
    public Action<T>? Committed { get; init; }

    /// <summary>The queue used when no shared coordinator is given.</summary>
    private SettingsCommitCoordinator? _ownQueue;

    private T _baseline;

    public SettingsDraftGroup(Func<T> read, Action<T> write, Func<T, Task> persist) {
        _read = read;
        _write = write;
        _persist = persist;
        // read is called during construction, so the controls must already be readable by then.
        _baseline = read();
    }

    /// <summary>The confirmed value the draft is appraised against.</summary>
    public T Baseline {
        get => _baseline;
        // The Comparer decides equality here. A baseline equal to the current one raises no
        // PropertyChanged.
        private set => SetProperty(ref _baseline, value, Comparer);
    }

    /// <summary>
    /// Compares draft and confirmed baseline, both normalised, and decides
    /// whether a new baseline counts as a change.
    /// </summary>
    public IEqualityComparer<T> Comparer { get; init; } = EqualityComparer<T>.Default;

    public override bool IsDirty => !Unchanged(_read());

    /// <summary>
    /// The draft's reason to refuse, or null when it is valid. Normalised
    /// first, so it appraises what Save sends.
    /// </summary>
    public Func<T, string?>? Validate { get; init; }

    public override string? ValidationMessage {
        get {
            var draft = _read();

            // An unchanged draft is never reported invalid. A stored value that fails Validate
            // does not block the screen until it is edited.
            return Unchanged(draft) ? null : Validate?.Invoke(Submission(draft));
        }
    }

    /// <summary>
    /// Accepts <paramref name="confirmed" /> as the baseline and writes it into
    /// the controls: the initial read or a clean reload.
    /// </summary>
    public void Load(T confirmed) {
        Baseline = confirmed;
        _write(confirmed);
        NotifyDraftChanged();
    }

    /// <summary>
    /// Replaces the confirmed baseline, rewriting the controls only when they
    /// held no edit.
    /// </summary>
    public void Rebase(T confirmed) {
        // Taken before the baseline moves, because IsDirty compares against the baseline.
        var clean = !IsDirty;

        Baseline = confirmed;

        if (clean) _write(confirmed);

        NotifyDraftChanged();
    }

    protected override async Task SaveAsync() {
        if (!CanSave) return;

        // The raw and normalised values are captured before queueing. Edits typed while the write
        // waits do not change what is persisted or what OnCommitted compares.
        var typed = _read();
        var submitted = Submission(typed);

        // The shared queue when there is one, else this group's own.
        var ownQueue = Coordinator?.Invoke() ?? (_ownQueue ??= new SettingsCommitCoordinator());

        await ownQueue.CommitAsync(
            State,
            () => _persist(submitted),
            Refresh,
            onCommitted: () => OnCommitted(typed, submitted));
    }

    private void OnCommitted(T typed, T submitted) {
        // Kept so an edit that only restates the old value can still be replaced by the new one.
        var old = Baseline;

        Baseline = submitted;

        // The controls take the written value when they still hold the edit
        // that was saved, or an edit equal to the old baseline once normalised;
        // else they stay put.
        var reread = _read();

        // For example, if the user typed "a " and Normalize trims it, "a" is written, and the
        // controls still holding "a " take "a". A different edit made meanwhile is left as it is.
        if (Comparer.Equals(reread, typed) || Comparer.Equals(Submission(reread), Submission(old))) {
            _write(submitted);
        }

        Committed?.Invoke(submitted);
        NotifyDraftChanged();
    }

    // Notifies even when no control raises a change, so the commands re-query.
    protected override void Revert() {
        _write(Baseline);
        NotifyDraftChanged();
    }

    /// <summary>
    /// Both sides are normalised. A draft that differs from the baseline only in what Normalize
    /// removes counts as unchanged.
    /// </summary>
    private bool Unchanged(T draft) => Comparer.Equals(Submission(draft), Submission(Baseline));

    /// <summary>
    /// What the write persists and the comparisons appraise: the draft with
    /// the view model's on-the-way-down normalisation applied, so a value the
    /// save does not store stays clean. Without it the draft is used as it is.
    /// </summary>
    public Func<T, T>? Normalize { get; init; }

    private T Submission(T value) => Normalize is null ? value : Normalize(value);
}
