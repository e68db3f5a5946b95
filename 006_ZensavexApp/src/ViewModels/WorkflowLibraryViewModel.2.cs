using System.Collections.ObjectModel;
using System.ComponentModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The workflow library: the workflows listed from the library folder, each with its run
/// settings. Opening one is <see cref="OpenRequested"/>'s job, which the shell handles. Like the
/// Runs sidebar, it never parses a file; it asks <c>IWorkflowLibrary.ListAsync</c>.
/// </summary>
public sealed partial class WorkflowLibraryViewModel : ViewModelBase
{
    /// <summary>Null in design mode.</summary>
    private readonly IServiceScopeFactory? _scopeFactory;

    /// <summary>
    /// Bumped by every load. A load that finishes after a newer one started is a superseded
    /// read — a double-click loads twice, and a second, slower read could finish after the
    /// first and stamp the library with the older of the two. Checked after every await.
    /// </summary>
    private int _loadSeq;

    /// <summary>
    /// Bumped by every run-settings save. Carries across the <see cref="LoadAsync"/> /
    /// <see cref="RefreshQuietlyAsync"/> split: a quiet read that spans a write has its answer
    /// dropped.
    /// </summary>
    private int _settingsEpoch;
    private WorkflowRunsViewModel? _runs;

    public WorkflowLibraryViewModel()
    {
    }

    public WorkflowLibraryViewModel(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    /// <summary>
    /// Toasts for what a command finished with quietly. Null in design mode.
    /// </summary>
    public IToastService? Toasts { get; set; }

    /// <summary>
    /// The rows, in library order: by sort key, and by id within equal keys. The shell never
    /// edits the collection; the view binds it.
    /// </summary>
    public ObservableCollection<WorkflowRowViewModel> Rows { get; } = [];

    /// <summary>True while a load runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowList), nameof(ShowError))]
    private bool isLoading;

    /// <summary>
    /// True once <see cref="LoadAsync"/> has finished. The panel pairs this with
    /// <see cref="LoadError"/> to say what an empty list means.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowList), nameof(ShowError))]
    private bool hasLoaded;

    /// <summary>
    /// Set when the listing itself failed — the folder could not be created or enumerated. Not
    /// set for a workflow that will not open: one damaged file is a row, not a failed load.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowList), nameof(ShowError))]
    private string? loadError;

    // ---------- notifications ----------

    /// <summary>
    /// Asks the shell to open a workflow. The shell asks <c>IWorkflowSessionService</c>; this
    /// sidebar never opens a file.
    /// </summary>
    public event EventHandler<string>? OpenRequested;

    /// <summary>
    /// Raised for a workflow a delete took out of the library, or found already gone. Carries
    /// the id — the editor uses it to drop a tab it still held open for it.
    /// </summary>
    public event EventHandler<string>? WorkflowRemoved;

    /// <summary>
    /// Whether a workflow has edits that are not in the editor — supplied by the shell, which
    /// owns the session service. Drives the "unsaved" badge; it never saves anything.
    /// </summary>
    public Func<string, bool>? HasUnsavedEdits { get; set; }

    /// <summary>
    /// Sessions the editor holds, matched against a fresh listing: one entry for each path the
    /// listing does not contain, carrying that session's id and name. Such a session gets a
    /// row of its own, so an open workflow that is not on disk still shows. Supplied by the
    /// shell, which owns the session service.
    /// </summary>
    public Func<IReadOnlyList<WorkflowListEntry>, IReadOnlyList<(string Id, string Name)>>? SessionsMissingFrom { get; set; }

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    /// <summary>Still looking, and has never finished.</summary>
    public bool ShowLoading => IsLoading && !HasLoaded && LoadError is null;

    /// <summary>The listing failed.</summary>
    public bool ShowError => LoadError is not null;

    /// <summary>
    /// Loaded, and the library is empty. Distinct from <see cref="ShowError"/> on purpose: an
    /// empty list after a failed read is not "you have no workflows", and the panel must not
    /// say it is.
    /// </summary>
    public bool ShowEmpty => HasLoaded && LoadError is null && Rows.Count == 0;

    public bool ShowList => HasLoaded && LoadError is null && Rows.Count > 0;

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    /// <summary>
    /// Re-reads the library folder and the settings table, and rebuilds <see cref="Rows"/>.
    /// <para>
    /// On a failure the rows are cleared and <see cref="LoadError"/> is set, rather than
    /// leaving last time's rows on screen.
    /// </para>
    /// </summary>
    public async Task LoadAsync()
    {
        if (_scopeFactory is null) return; // design mode: keep the sample rows

        var seq = ++_loadSeq;
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var settings = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();

            var entries = await library.ListAsync().ConfigureAwait(true);

            var rows = new List<WorkflowRowViewModel>(entries.Count);
            foreach (var entry in entries)
            {
                // An unreadable file has nothing worth reading.
                var item = entry.State == WorkflowListState.Damaged
                    ? WorkflowRunSettings.Default
                    : await settings.GetRunSettingsAsync(entry.Id).ConfigureAwait(true);
                rows.Add(new WorkflowRowViewModel(entry, item));
            }

            // Checked after the awaits and before touching Rows, so a superseded load never
            // replaces the rows a newer load put up.
            if (seq != _loadSeq) return; // superseded while reading

            // Session-only rows are added after the listing, so an open workflow not on disk still
            // shows; with no callback the list is just the listing.
            var sessionOnly = SessionsMissingFrom?.Invoke(entries) ?? [];
            foreach (var (id, name) in sessionOnly)
            {
                var item = await settings.GetRunSettingsAsync(id).ConfigureAwait(true);
                rows.Add(MissingRow(id, name, item));
            }

            // Settings reads for session-only rows await again, so the sequence is checked a
            // second time before the rows are replaced.
            if (seq != _loadSeq) return;

            ReplaceRows(rows);
            LoadError = null;
            HasLoaded = true;
        }
        catch (Exception)
        {
            // A superseded load's failure is not this panel's state any more; clearing rows here
            // would wipe the newer load's result.
            if (seq != _loadSeq) return;
            Rows.Clear();
            // The exception could carry an absolute path (the workflows folder), which never
            // belongs on a surface a user can read.
            LoadError = "Couldn't load workflows. Zensavex could not read the library folder or its settings.";
        }
        finally
        {
            // Only the newest load owns the loading flag; an older one finishing must not clear it
            // while a newer load still runs.
            if (seq == _loadSeq)
            {
                IsLoading = false;
                // The rows can change without HasLoaded or LoadError changing.
                OnPropertyChanged(nameof(ShowEmpty));
                // ShowLoading, ShowError and the rest already notify through the flags; these two
                // also depend on Rows.Count.
                OnPropertyChanged(nameof(ShowList));
            }
        }
    }

    /// <summary>
    /// <see cref="LoadAsync"/>, but without the loading state, and only replacing the rows
    /// when the listing differs from what is shown.
    /// <para>
    /// Rows already shown keep the settings their switches show; only rows that are new are
    /// read from the settings table.
    /// </para>
    /// </summary>
    public async Task RefreshQuietlyAsync()
    {
        if (_scopeFactory is null) return; // design mode: keep the sample rows
        // Runs only over a settled, successful listing; a refresh during a full load or after a
        // failure would hide the loading or error state.
        if (!HasLoaded || IsLoading || LoadError is not null) return;
        // A row is mid-save: a read now could put its switch back to the value it had before
        // the write landed.
        if (Rows.Any(r => r.IsSavingRunSettings)) return;

        // A quiet refresh bumps the same sequence as a full load, so whichever starts later wins
        // and the other drops its result.
        var seq = ++_loadSeq;
        // Captured before any await; if a run-settings save starts while the listing is read, the
        // epoch no longer matches and the result is dropped.
        var epoch = _settingsEpoch;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var entries = await library.ListAsync().ConfigureAwait(true);
            if (seq != _loadSeq || epoch != _settingsEpoch) return;

            // Grouping keeps only the first row per id, since the library can list one id more
            // than once; a plain ToDictionary would throw on the duplicate key.
            var shown = Rows
                .GroupBy(r => r.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var missing = SessionsMissingFrom?.Invoke(entries) ?? [];

            // The rows shown already match the listing and the session-only rows: nothing to do.
            var existing = Rows.Where(r => !r.IsMissing).Select(r => r.Entry).ToHashSet();
            // The listing matches when the counts agree, every listed entry is already shown as an
            // on-disk row, and every session-only id is already shown as a missing row. Example: 3
            // entries plus 1 missing against 4 rows, all matched, returns without touching the
            // collection or any settings.
            if (entries.Count + missing.Count == Rows.Count
                && entries.All(existing.Contains)
                && missing.All(m => shown.TryGetValue(m.Id, out var r) && r.IsMissing))
            {
                return;
            }

            var service = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
            // Capacity covers the listing only; session-only rows grow the list past it.
            var rows = new List<WorkflowRowViewModel>(entries.Count);
            foreach (var entry in entries)
            {
                // A row already shown keeps the value its switches show.
                var item = shown.TryGetValue(entry.Id, out var existing2)
                    ? new WorkflowRunSettings(existing2.StartPolicy, existing2.Background)
                    : entry.State == WorkflowListState.Damaged
                        ? WorkflowRunSettings.Default
                        : await service.GetRunSettingsAsync(entry.Id).ConfigureAwait(true);
                rows.Add(new WorkflowRowViewModel(entry, item));
            }
            foreach (var (id, name) in missing)
            {
                var item = shown.TryGetValue(id, out var existing2)
                    ? new WorkflowRunSettings(existing2.StartPolicy, existing2.Background)
                    : await service.GetRunSettingsAsync(id).ConfigureAwait(true);
                rows.Add(MissingRow(id, name, item));
            }

            // Checked again because settings reads for new rows may have awaited since the first
            // check.
            if (seq != _loadSeq || epoch != _settingsEpoch) return;
            ReplaceRows(rows);
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowList));
        }
        catch (Exception)
        {
            // A failed quiet refresh keeps what is showing.
        }
    }

    /// <summary>
    /// A row for a workflow that exists only as the open editor holds it.
    /// </summary>
    private static WorkflowRowViewModel MissingRow(string id, string name, WorkflowRunSettings settings) =>
        new(new WorkflowListEntry(id, WorkflowListState.Enabled, name, null, 0, 0, 0), settings) { IsMissing = true };

    /// <summary>
    /// The run settings the first row with this id shows, or null when no row with this id
    /// has run settings.
    /// </summary>
    public WorkflowRunSettings? RunSettingsOf(string id)
    {
        var row = Rows.FirstOrDefault(r => r.Id == id && r.HasRunSettings);
        // A fresh settings value is returned, so callers cannot change the row through it.
        return row is null ? null : new WorkflowRunSettings(row.StartPolicy, row.Background);
    }

    /// <summary>
    /// Puts a row's switches where a save says they are, without a write and without reading
    /// a settings file. Rows that are saving settings of their own are left alone.
    /// </summary>
    public void ApplyRunSettings(string id, WorkflowRunSettings settings)
    {
        // Every row under the id: the library can list one id more than once, and a switch the
        // panel wrote belongs on each.
        foreach (var row in Rows.Where(r => r.Id == id && r.HasRunSettings && !r.IsSavingRunSettings))
        {
            // Both fields move inside one Apply call on the row.
            row.Apply(() =>
            {
                row.StartPolicy = settings.Start;
                row.Background = settings.Background;
            });
        }
    }

    /// <summary>
    /// Recomputes each row's unsaved flag from <see cref="HasUnsavedEdits"/>. Called by the
    /// shell whenever edits or saves happen, so the badge never lags the strip above it.
    /// </summary>
    public void RefreshUnsaved()
    {
        foreach (var row in Rows)
            row.IsUnsaved = HasUnsavedEdits?.Invoke(row.Id) ?? false;
    }

    /// <summary>
    /// Replaces <see cref="Rows"/> with <paramref name="rows"/> ordered by sort key, then by id
    /// — one ordering rule for Refresh and the per-row commands that reload the library.
    /// </summary>
    private void ReplaceRows(List<WorkflowRowViewModel> rows)
    {
        Rows.Clear();
        // Sort key compares case-insensitively and id ordinally as a tie-break, so equal keys
        // still land in a fixed order across reloads.
        foreach (var row in rows
                     .OrderBy(r => r.SortKey, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.Id, StringComparer.Ordinal))
        {
            // Rows are rebuilt on each load, so the callback is wired again on every row that
            // enters the collection.
            row.BackgroundChanged = SetBackgroundAsync;
            row.IsUnsaved = HasUnsavedEdits?.Invoke(row.Id) ?? false;
            Rows.Add(row);
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    /// <summary>
    /// Asks the shell to open a workflow. Nothing here opens a file.
    /// </summary>
    [RelayCommand]
    private void Open(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanOpen) return;
        OpenRequested?.Invoke(this, row.Id);
    }

    /// <summary>
    /// Shows the create dialog; when it created a workflow, reloads the library and asks the
    /// shell to open the new one.
    /// </summary>
    [RelayCommand]
    private async Task CreateAsync()
    {
        if (_scopeFactory is null) return; // design mode

        var dialog = new CreateWorkflowDialogViewModel(_scopeFactory);
        using (var scope = _scopeFactory.CreateScope())
        {
            var dialogs = scope.ServiceProvider.GetService<IDialogService>();
            // A missing dialog service, a cancelled dialog or a false result all end here without
            // loading.
            if (dialogs is null || !await dialogs.ShowDialogAsync<bool>(dialog)) return;
        }
        var createdId = dialog.CreatedId;
        // The dialog can close with true yet no id; then there is nothing to open.
        if (createdId is null) return;

        // New → Open directly: the user's explicit action is the open.
        await LoadAsync();
        // Raised after the reload so the new workflow already has its row when the shell opens it.
        OpenRequested?.Invoke(this, createdId);
    }

    /// <summary>
    /// The per-row toggle between the two start policies. Moves the switch first and saves;
    /// a failed save puts it back and says so.
    /// </summary>
    [RelayCommand]
    private async Task ToggleStartPolicyAsync(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanChangeRunSettings || _scopeFactory is null) return;

        var before = row.StartPolicy;
        var next = before == WorkflowStartPolicy.Attended
            ? WorkflowStartPolicy.AnyLaunch
            : WorkflowStartPolicy.Attended;

        // Bumped before the switch moves, so a quiet refresh that read settings before this save
        // sees a changed epoch and drops its answer instead of stamping the old value back.
        _settingsEpoch++;
        // The switch moves before the save; a failure below moves it back to the value captured
        // above.
        row.Apply(() => { row.StartPolicy = next; });
        // While this flag is set, quiet refreshes skip and ApplyRunSettings leaves this row alone.
        row.IsSavingRunSettings = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
            await service.SetStartPolicyAsync(row.Id, next);
        }
        catch (Exception)
        {
            row.Apply(() => { row.StartPolicy = before; });
            await ShowErrorAsync("Couldn't change when runs start", "Zensavex could not save the setting. Nothing changed.");
        }
        finally
        {
            // Cleared in finally so a failed save does not leave the row blocking every later
            // quiet refresh.
            row.IsSavingRunSettings = false;
        }
    }

    /// <summary>
    /// Called by a row when its Background switch moves, with the new value. Saves it; a
    /// failed save puts the switch back and says so.
    /// </summary>
    private async Task SetBackgroundAsync(WorkflowRowViewModel row, bool background)
    {
        if (_scopeFactory is null) return;

        // Bumped before the write for the same reason as the start-policy toggle: a quiet refresh
        // spanning this save must not land.
        _settingsEpoch++;
        row.IsSavingRunSettings = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
            await service.SetBackgroundAsync(row.Id, background);
        }
        catch (Exception)
        {
            // The switch already moved before this call, so the value before the change is the
            // opposite of the one being saved.
            row.Apply(() => { row.Background = !background; });
            await ShowErrorAsync("Couldn't change Background", "Zensavex could not save the setting. Nothing changed.");
        }
        finally
        {
            row.IsSavingRunSettings = false;
        }
    }

    /// <summary>
    /// Duplicates a row's workflow into a new workflow.
    /// </summary>
    [RelayCommand]
    private async Task DuplicateAsync(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanDuplicate || _scopeFactory is null) return;

        // A dirty source is duplicated from what is on disk, not from the editor; the toast
        // says so.
        var unsaved = HasUnsavedEdits?.Invoke(row.Id) ?? false;

        WorkflowCreationResult result;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
            result = await service.DuplicateAsync(row.Id);
        }
        catch (Exception)
        {
            // A thrown copy is folded into a refusal so one path reports both failures.
            result = WorkflowCreationResult.Refused(
                "Zensavex could not copy the workflow. Nothing was created.");
        }

        if (result.Id is not { } newId)
        {
            await ShowErrorAsync(
                $"Couldn't duplicate {row.Name}",
                result.Refusal ?? "Nothing was created.");
            return;
        }

        // Reload first, so the toast can name the new row.
        await LoadAsync();

        // Falls back to the id when the reload failed or did not list the new row.
        var createdName = Rows.FirstOrDefault(r => r.Id == newId)?.Name ?? newId;
        Toasts?.Show(unsaved
            ? $"Duplicated as “{createdName}”. Unsaved edits were not copied."
            : $"Duplicated as “{createdName}”");
    }

    /// <summary>
    /// Opens the workflow file in the OS default editor.
    /// </summary>
    [RelayCommand]
    private async Task OpenInDefaultEditorAsync(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanOpenInEditor || _scopeFactory is null) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var opener = scope.ServiceProvider.GetRequiredService<IFilesystemOpener>();
            await opener.OpenFileAsync(library.GetPath(row.Id));
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the file", "Zensavex could not open the workflow in your default editor.");
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        if (_scopeFactory is null) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var opener = scope.ServiceProvider.GetRequiredService<IFilesystemOpener>();
            library.EnsureFolder();
            await opener.OpenFolderAsync(library.WorkflowsFolder);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the folder", "Zensavex could not open the workflow library folder.");
        }
    }

    /// <summary>
    /// Asks before removing a workflow, through <see cref="IConfirmDialogService"/>.
    /// Cancelling leaves everything as it was.
    /// <para>
    /// The removal itself belongs to the Application service
    /// (<c>IWorkflowRemovalService</c>), which resolves the files itself — this handler never
    /// learns a path.
    /// </para>
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanDelete || _scopeFactory is null) return;

        // One scope across asking, deleting and reporting.
        using var scope = _scopeFactory.CreateScope();
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        // Without a confirm dialog nothing is deleted.
        if (confirm is null) return;
        if (!await confirm.ConfirmDeleteWorkflowAsync(row.Name, row.Id, HasUnsavedEdits?.Invoke(row.Id) ?? false))
            return;

        WorkflowRemovalResult result;
        try
        {
            var service = scope.ServiceProvider.GetRequiredService<IWorkflowRemovalService>();
            result = await service.RemoveAsync(row.Id);
        }
        catch (Exception)
        {
            result = new WorkflowRemovalResult(WorkflowRemovalOutcome.Failed, null,
                "Zensavex couldn't move the workflow to the trash. Nothing was deleted.");
        }

        if (!result.IsRemoved)
        {
            await ShowErrorAsync($"Couldn't delete {row.Name}", result.Reason ?? "Nothing was deleted.");
            return;
        }

        // Raised for both a removal and an already-gone workflow, so the editor drops its tab
        // either way.
        WorkflowRemoved?.Invoke(this, row.Id);

        if (result.Outcome == WorkflowRemovalOutcome.Removed)
        {
            var recycleBin = scope.ServiceProvider.GetService<IRecycleBin>();
            // Copied to a local so the toast action captures the path rather than the result.
            var trashed = result.TrashedPath;
            Toasts?.Show(
                $"Moved {row.Name} to the {FileManagerLabels.TrashName}.",
                recycleBin is null ? null : FileManagerLabels.ShowInTrash,
                recycleBin is null
                    ? null
                    : () => _ = recycleBin.ShowInTrashAsync(trashed));
        }
        else
        {
            Toasts?.Show($"{row.Name} was already gone from the folder.");
        }

        // Reloaded last, after the toast, so the removed row leaves the list.
        await LoadAsync();
    }

    /// <summary>
    /// Shows a specific error through the shared dialog service (kind = Error, body copy) —
    /// no per-error command plumbing, and no inline error strip above the list.
    /// </summary>
    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            // Only reached from commands that return early when the scope factory is null.
            using var scope = _scopeFactory!.CreateScope();
            var dialogs = scope.ServiceProvider.GetService<IDialogService>();
            if (dialogs is not null)
            {
                await dialogs.ShowDialogAsync(new ErrorDialogViewModel(title, message));
                return;
            }

            ErrorMessage = message; // dialog service unavailable: fallback to the shared property
        }
        catch (Exception)
        {
            ErrorMessage = message;
        }
    }

    // ------------------------------------------------------------------
    // Run now, and the runs sidebar it sits above
    // ------------------------------------------------------------------

    /// <summary>
    /// The runs section shown beneath the rows. The shell detaches it while the runs service
    /// is down. Null in design mode.
    /// </summary>
    public WorkflowRunsViewModel? Runs
    {
        get => _runs;
        set
        {
            // Same instance: no rehook, which would otherwise subscribe the handler twice.
            if (ReferenceEquals(_runs, value)) return;
            // Unhooks the old runs panel so it no longer drives this view model's command state.
            if (_runs is not null) _runs.PropertyChanged -= OnRunsPropertyChanged;
            _runs = value;
            if (_runs is not null) _runs.PropertyChanged += OnRunsPropertyChanged;
            OnPropertyChanged(nameof(Runs));
            OnPropertyChanged(nameof(HasRuns));
            NotifyRunsSection();
            // The run-now gate reads Runs, so its buttons must re-evaluate when the panel is
            // swapped or detached.
            RunNowCommand.NotifyCanExecuteChanged();
        }
    }

    public bool HasRuns => _runs is not null;

    /// <summary>Shown when there are runs, or when the list of workflows is showing.</summary>
    public bool ShowRunsSection => _runs is not null && (ShowList || !_runs.IsEmpty);

    internal void NotifyRunsSection() => OnPropertyChanged(nameof(ShowRunsSection));

    // ------------------------------------------------------------------
    // Run-row actions: run now / show runs of
    // ------------------------------------------------------------------

    /// <summary>
    /// Asks the shell to start a run of this workflow.
    /// </summary>
    public event EventHandler<string>? RunNowRequested;

    /// <summary>
    /// "Show runs of" — asks the shell to switch the runs panel's filter to this workflow.
    /// </summary>
    public event EventHandler<string>? RunsFilterRequested;

    /// <summary>True when the workflow is enabled, is on disk, and the runs service can start
    /// a run.</summary>
    private bool CanRunNow(WorkflowRowViewModel? row) =>
        row is { State: WorkflowListState.Enabled, IsMissing: false } && Runs is { CanStart: true };

    /// <summary>
    /// Asks the shell to start a run of this workflow.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunNow))]
    private void RunNow(WorkflowRowViewModel? row)
    {
        // Re-checked because a command can be invoked directly without its CanExecute gate.
        if (row is null || !CanRunNow(row)) return;
        RunNowRequested?.Invoke(this, row.Id);
    }

    /// <summary>"Show runs of this workflow" — open the runs panel filtered to it.</summary>
    [RelayCommand]
    private void ShowRunsOf(WorkflowRowViewModel? row)
    {
        if (row is null) return;
        RunsFilterRequested?.Invoke(this, row.Id);
    }

    private void OnRunsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Service up/down: the gate changes without any row moving, so re-evaluate the
        // command the panel's buttons ride on.
        if (e.PropertyName == nameof(WorkflowRunsViewModel.CanStart))
            RunNowCommand.NotifyCanExecuteChanged();
        // Whether the runs section shows depends on the runs panel being empty.
        if (e.PropertyName == nameof(WorkflowRunsViewModel.IsEmpty)) NotifyRunsSection();
    }

    /// <summary>
    /// Raised when the user clicks <b>Suggest…</b> (or <b>Continue setup</b>); the shell takes
    /// it from there.
    /// </summary>
    public event EventHandler? SuggestRequested;

    /// <summary>
    /// Request to edit this listed workflow with AI (persistent button in the row UI / '⋯' menu).
    /// </summary>
    public event EventHandler<string>? EditWithAssistantRequested;

    // ------------------------------------------------------------------
    // Setup in progress
    // ------------------------------------------------------------------

    /// <summary>
    /// True while a workflow setup with the assistant is in progress. Set by the shell; it
    /// changes the labels below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuggestLabel), nameof(EmptySuggestLabel))]
    private bool hasSetupInProgress;

    // Labels for the sidebar's Suggest button and for the panel's empty-state lead.
    public string SuggestLabel => HasSetupInProgress ? "Continue setup" : "Suggest…";
    /// <summary>
    /// Both labels notify through HasSetupInProgress.
    /// </summary>
    public string EmptySuggestLabel => HasSetupInProgress
        ? "Continue the workflow setup"
        : "Suggest a workflow from my history";

    /// <summary>Clicked <b>Suggest…</b>, or — while a setup is in progress — <b>Continue setup</b>.</summary>
    [RelayCommand]
    private void Suggest() => SuggestRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>"Edit with assistant" — ask the shell to edit this workflow with AI; nothing
    /// else happens here.
    /// </summary>
    [RelayCommand]
    private void EditWithAssistant(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanEditWithAssistant) return;
        EditWithAssistantRequested?.Invoke(this, row.Id);
    }
}
