using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class TaskAutomationSettingsViewModel : ViewModelBase, IClosableViewModel
{
    private static readonly (IssueStatusSurface Surface, string Label)[] SurfaceRows =
        [
            (IssueStatusSurface.WorkspaceCreation, "When a workspace starts from the task"),
            (IssueStatusSurface.PullRequestCreation, "When a PR is created from its workspace"),
        ];
    private bool _suppressAutosave;
    private bool _loaded;
    /// <summary>True once the first load has finished; the integrations page reconciles after that instead of loading again.</summary>
    public bool HasLoaded => _loaded;
    public SettingsCommitCoordinator? Commits { get; set; }

    // True while any inbox type box holds text that was typed but not yet added.
    public bool HasPendingTextChanges => InboxFilterRows.Any(row => row.HasPendingType);

    // Throws pending type-box text away rather than leaving it to be
    // committed by a later save.
    public void DiscardTextChanges()
    {
        foreach (var row in InboxFilterRows)
            row.NewTypeText = null;
    }

    private readonly IServiceScopeFactory _scopeFactory;

    public TaskAutomationSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public ObservableCollection<TaskAutomationSettingsRow> Rows { get; } = [];
    public ObservableCollection<TaskAutomationAccountGroup> AccountGroups { get; } = [];
    public ObservableCollection<InboxTypeFilterRow> InboxFilterRows { get; } = [];

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private string? inboxFiltersError;

    public bool HasRows => Rows.Count > 0;

    public bool HasNoRows => Rows.Count == 0;

    // Compares the pane's current values against the snapshot taken after the
    // last load or save.
    private IReadOnlyList<(
            Guid AccountId,
            IssueStatusSurface Surface,
            IssueStatusPromptMode Mode,
            string RememberedStatus
        )> _baseline = [];

    private IReadOnlyDictionary<Guid, string> _filterBaseline =
        new Dictionary<Guid, string>();

    public bool HasUnsavedChanges =>
        !_baseline.SequenceEqual(CurrentValues())
        || InboxFilterRows.Any(row => IsFilterDirty(row) || row.HasPendingType);

    public Action? RequestClose { get; set; }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // The loaded flag is cleared during the reload so that change events raised by new rows
        // cannot autosave.
        var previouslyLoaded = _loaded;
        await RunGuardedAsync(async () =>
        {
            _loaded = false;
            using var scope = _scopeFactory.CreateScope();
            var accounts = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
            var statuses = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
            var issues = scope.ServiceProvider.GetRequiredService<IIssueService>();
            // The Inbox filters are fetched best-effort, so their failure
            // does not block the status rows.
            Dictionary<Guid, IssueTypeFilterInfo>? filters;
            // The filters are read before any rows are built, so a failure yields a null map and
            // no filter rows at all rather than partial ones.
            try
            {
                filters = (await issues.ListIssueTypeFiltersAsync())
                    .ToDictionary(f => f.AccountId);
                InboxFiltersError = null;
            }
            catch (Exception)
            {
                filters = null;
                InboxFiltersError =
                    "Couldn't load the Inbox filters. Close Settings and open it again to retry.";
            }
            var rows = new List<TaskAutomationSettingsRow>();
            var filterRows = new List<InboxTypeFilterRow>();
            var accountList = (await accounts.ListAsync())
                .OrderBy(a => a.Provider)
                .ThenBy(a => a.DisplayName)
                .ToArray();
            foreach (var account in accountList)
            {
                var accountLabel = $"{account.Provider}: {account.DisplayName}";
                foreach (var (surface, surfaceLabel) in SurfaceRows)
                {
                    var decision = await statuses.GetDecisionAsync(surface, account.Id);
                    rows.Add(
                        new TaskAutomationSettingsRow(
                            account.Id,
                            surface,
                            accountLabel,
                            surfaceLabel,
                            decision
                        )
                    );
                }

                if (filters != null)
                    filterRows.Add(
                        new InboxTypeFilterRow(
                            account.Provider,
                            account.Id,
                            accountLabel,
                            filters.GetValueOrDefault(account.Id)
                        )
                    );
            }

            Rows.Clear();
            foreach (var row in rows)
            {
                // Recompute the dirty flag whenever this row's dropdowns change.
                row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasUnsavedChanges));
                // The lambda captures this specific row, so each autosave writes only the row that
                // changed.
                row.SaveRequested = () =>
                {
                    // Autosave once loaded, but never during the load itself.
                    if (_loaded && !_suppressAutosave && Commits != null)
                        _ = SaveStatusRowAsync(row);
                };
                Rows.Add(row);
            }

            InboxFilterRows.Clear();
            foreach (var row in filterRows)
            {
                WatchFilterRow(row);
                InboxFilterRows.Add(row);
            }
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(HasNoRows));
            // The baseline is taken after the rows are in place, so a fresh load reports no
            // unsaved changes.
            CaptureBaseline();

            // The account-grouped view: shared account header, status rows,
            // then the Inbox type filter beneath them.
            AccountGroups.Clear();
            foreach (var account in accountList)
            {
                AccountGroups.Add(
                    new TaskAutomationAccountGroup(
                        account.Id,
                        $"{account.Provider}: {account.DisplayName}",
                        account.Provider,
                        Rows.Where(s => s.AccountId == account.Id).ToArray(),
                        InboxFilterRows.FirstOrDefault(t => t.AccountId == account.Id)
                    )
                );
            }
            // Set last, so that autosave is only enabled once every collection and baseline is
            // consistent.
            _loaded = true;
        });

        // A failed load keeps the earlier loaded state.
        if (ErrorMessage != null)
            _loaded = previouslyLoaded;
    }

    // The manual Save click: writes every row and tells the user it succeeded.
    [RelayCommand]
    public Task SaveAsync()
    {
        StatusMessage = null;

        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var statuses = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
            foreach (var row in Rows)
            {
                await statuses.SetDecisionAsync(row.Surface, row.AccountId, row.ToDecision());
            }

            var issues = scope.ServiceProvider.GetRequiredService<IIssueService>();
            // Pending type-box text is committed before the dirty rows are written.
            foreach (var row in InboxFilterRows)
                row.CommitPendingType();
            // ToList copies the dirty set up front, because the per-row writes happen while the
            // baseline is still old.
            foreach (var row in InboxFilterRows.Where(IsFilterDirty).ToList())
            {
                await issues.SetIssueTypeFilterAsync(
                    row.AccountId,
                    row.HiddenTypeNames(),
                    row.HideSubtasks
                );
            }
            // The baseline is re-captured only after every write succeeds; a failure part-way
            // leaves the page dirty.
            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private IReadOnlyList<(
        Guid AccountId,
        IssueStatusSurface Surface,
        IssueStatusPromptMode Mode,
        string RememberedStatus
    )> CurrentValues() =>
        Rows.Select(row => (
                row.AccountId,
                row.Surface,
                row.SelectedMode.Mode,
                row.RememberedStatus
            ))
            .ToArray();

    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        _filterBaseline = InboxFilterRows.ToDictionary(
            row => row.AccountId,
            row => row.Snapshot()
        );
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// An account with no baseline entry counts as dirty, so it is written on the next save.
    /// </summary>
    private bool IsFilterDirty(InboxTypeFilterRow row) =>
        !(_filterBaseline.TryGetValue(row.AccountId, out var snapshot)
        && snapshot == row.Snapshot());

    private void WatchFilterRow(InboxTypeFilterRow row)
    {
        void Changed(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasUnsavedChanges));
            OnPropertyChanged(nameof(HasPendingTextChanges));
            // Only checkbox changes autosave; text edits in the type box only update the dirty and
            // pending flags.
            if (_loaded && !_suppressAutosave && Commits != null
                && e.PropertyName is nameof(InboxTypeChoice.IsHidden)
                                  or nameof(InboxTypeFilterRow.HideSubtasks))
            {
                _ = SaveFilterRowAsync(row);
            }
        }
        // Adding a typed type goes through the same autosave path, passing the new name along.
        row.PersistAddedTypeAsync = name => SaveFilterRowAsync(row, name);
        row.PropertyChanged += Changed;
        foreach (var type in row.Types)
            type.PropertyChanged += Changed;
        // Only Add actions are hooked, so removed choices keep their handler attached.
        row.Types.CollectionChanged += (_, args) =>
        {
            // A refreshed type set adds new toggles; their checkbox changes
            // must flow into the same dirty detection and autosave.
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
                && args.NewItems != null)
            {
                foreach (InboxTypeChoice choice in args.NewItems)
                    choice.PropertyChanged += Changed;
            }
            OnPropertyChanged(nameof(HasUnsavedChanges));
        };
    }

    // One status decision per change; a failed save returns the row to its
    // last saved decision.
    private async Task SaveStatusRowAsync(TaskAutomationSettingsRow row)
    {
        if (Commits == null)
            return;
        var submitted = row.ToDecision();
        // Ask mode carries no remembered status, so it is cleared before sending and before it
        // reaches the baseline.
        if (submitted.Mode == IssueStatusPromptMode.Ask)
            submitted = submitted with { RememberedStatus = null };
        await Commits.CommitAsync(
            row.SaveState,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var statuses = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
                await statuses.SetDecisionAsync(row.Surface, row.AccountId, submitted);
            },
            SettingsRefresh.None,
            onCommitted: () =>
            {
                // Only this row's entry in the baseline moves to the submitted values, so other
                // rows' unsaved edits stay dirty.
                _baseline = _baseline
                    .Select(value =>
                        value.AccountId == row.AccountId && value.Surface == row.Surface
                            ? (row.AccountId, row.Surface, submitted.Mode, submitted.RememberedStatus)
                            : value
                    )
                    .ToArray();
                row.ApplyDecision(submitted);
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onFailed: () =>
            {
                var saved = _baseline.FirstOrDefault(value =>
                    value.AccountId == row.AccountId && value.Surface == row.Surface
                );
                // A default tuple with an empty AccountId means the row has no baseline entry, and
                // the row is left unchanged.
                if (saved.AccountId != Guid.Empty)
                    row.ApplyDecision(
                        new IssueStatusPromptDecision(saved.Mode, saved.RememberedStatus)
                    );
            }
        );
    }

    // One Account-scoped filter replacement per change, mirroring the issue
    // status autosave; a failed save returns the row to its baseline.
    // `addedType` is the type just typed into the box (committed on the same
    // save); the baseline is re-read at apply time so two saves in flight
    // cannot overwrite each other's snapshot with their own payload.
    private async Task SaveFilterRowAsync(InboxTypeFilterRow row, string? addedType = null)
    {
        // Without a commit coordinator nothing is persisted; a typed type is still added locally
        // so the box behaves the same.
        if (Commits == null)
        {
            if (addedType != null)
            {
                row.ApplyAddedType(addedType);
                row.NewTypeText = null;
            }
            return;
        }
        // What the user had typed when this save was scheduled; only clear the
        // box at apply if it still matches, so text typed while the save was
        // pending is not discarded.
        var submittedText = row.NewTypeText;
        if (addedType != null)
        {
            // Adopt the account's existing spelling ("bug" typed vs "Bug"
            // reported) so the add dedupes instead of creating a second,
            // differently cased entry.
            addedType = row.Types.FirstOrDefault(
                    choice => string.Equals(
                        choice.Name,
                        addedType,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                ?.Name
                ?? addedType;
        }
        // Merging, deduping and sorting case-insensitively yields a stable payload. For example
        // hidden {"epic", "Bug"} plus added "bug" becomes ["Bug", "epic"].
        var hidden = row.HiddenTypeNames()
            .Concat(addedType == null ? [] : [addedType])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Captured now so that the save writes the values from scheduling time even if the user
        // toggles again while it is in flight.
        var hideSubtasks = row.HideSubtasks;
        await Commits.CommitAsync(
            row.SaveState,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var issues = scope.ServiceProvider.GetRequiredService<IIssueService>();
                await issues.SetIssueTypeFilterAsync(row.AccountId, hidden, hideSubtasks);
            },
            SettingsRefresh.Inbox,
            onCommitted: () =>
            {
                // Re-read the baseline so the saved row doesn't show as a
                // phantom dirty row (and an enabled Save that re-submits the
                // same change).
                var updated = _filterBaseline.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value
                );
                // This string must match the format of row.Snapshot() for IsFilterDirty to see the
                // row as clean again; revert parses the same layout.
                updated[row.AccountId] =
                    $"{hideSubtasks}|{string.Join("\n", hidden)}";
                _filterBaseline = updated;
                // Syncing the checkboxes to the payload raises IsHidden and HideSubtasks changes,
                // which would otherwise trigger a second, redundant autosave.
                _suppressAutosave = true;
                try
                {
                    if (addedType != null)
                    {
                        row.ApplyAddedType(addedType);
                        // Text typed after this save was scheduled differs from submittedText and
                        // is kept in the box.
                        if (row.NewTypeText == submittedText)
                            row.NewTypeText = null;
                    }
                    // The applied payload is authoritative: sync checkbox states to it.
                    var hiddenSet = new HashSet<string>(
                        hidden,
                        StringComparer.OrdinalIgnoreCase
                    );
                    row.HideSubtasks = hideSubtasks;
                    foreach (var type in row.Types)
                        type.IsHidden = hiddenSet.Contains(type.Name);
                }
                finally
                {
                    _suppressAutosave = false;
                }
                OnPropertyChanged(nameof(HasUnsavedChanges));
                OnPropertyChanged(nameof(HasPendingTextChanges));
            },
            onFailed: () =>
            {
                // A missing baseline entry means there is no saved state to return to, so the
                // checkboxes are left as the user set them.
                if (!_filterBaseline.TryGetValue(row.AccountId, out var snapshot))
                    return;
                // The snapshot is "HideSubtasks|names" with names joined by newlines, matching the
                // string written at apply; the flag is the part before the first '|'. For example
                // "True|Bug\nEpic" restores subtasks hidden with Bug and Epic hidden.
                var separator = snapshot.IndexOf('|');
                var hiddenSet = new HashSet<string>(
                    snapshot[(separator + 1)..].Split(
                        '\n',
                        StringSplitOptions.RemoveEmptyEntries
                    ),
                    StringComparer.OrdinalIgnoreCase
                );
                // Restoring the checkboxes fires the row's change handlers; suppression stops
                // those writes from scheduling another autosave of the reverted state.
                _suppressAutosave = true;
                try
                {
                    row.HideSubtasks = bool.Parse(snapshot[..separator]);
                    foreach (var type in row.Types)
                        type.IsHidden = hiddenSet.Contains(type.Name);
                }
                finally
                {
                    _suppressAutosave = false;
                }
            }
        );
    }

    [RelayCommand]
    public Task RetryInboxFiltersAsync() => RunGuardedAsync(ReconcileAccountsAsync);

    // Reloads the page and keeps the in-progress rows of every account still present.
    public async Task ReconcileAccountsAsync()
    {
        // Snapshots are taken before LoadAsync replaces the collections and baselines.
        var oldStatusRows = Rows.ToDictionary(row => (row.AccountId, row.Surface));
        var oldFilterRows = InboxFilterRows.ToDictionary(row => row.AccountId);
        var oldBaseline = _baseline;
        var oldFilterBaseline = _filterBaseline;

        await LoadAsync();
        // Throwing lets the enclosing RunGuardedAsync report the failure instead of merging drafts
        // into a half-loaded page.
        if (ErrorMessage != null)
            throw new InvalidOperationException(ErrorMessage);
        for (var index = 0; index < Rows.Count; index++)
        {
            if (oldStatusRows.TryGetValue(
                    (Rows[index].AccountId, Rows[index].Surface),
                    out var draft
                ))
                Rows[index] = draft;
        }
        // When the filters failed, LoadAsync left InboxFilterRows empty; the earlier rows are
        // re-added in account order so the still-present accounts keep their filters.
        if (InboxFiltersError != null)
        {
            // The inbox filters failed to load; keep each still-present
            // account's earlier filter row.
            foreach (var group in AccountGroups)
            {
                if (oldFilterRows.TryGetValue(group.AccountId, out var draftFilter))
                    InboxFilterRows.Add(draftFilter);
            }
        }
        else
        {
            for (var index = 0; index < InboxFilterRows.Count; index++)
            {
                if (oldFilterRows.TryGetValue(
                        InboxFilterRows[index].AccountId,
                        out var draftFilter
                    ))
                    InboxFilterRows[index] = draftFilter;
            }
        }
        // Surviving status rows keep their old baseline, so unsaved drafts still count as dirty
        // after the reload.
        _baseline = _baseline.Select(value =>
        {
            var previous = oldBaseline.FirstOrDefault(old =>
                old.AccountId == value.AccountId && old.Surface == value.Surface
            );
            return previous.AccountId != Guid.Empty ? previous : value;
        }).ToArray();
        // Only surviving rows compare to old snapshots; newly arrived rows
        // start from fresh clean baselines.
        _filterBaseline = InboxFilterRows.ToDictionary(
            row => row.AccountId,
            row => oldFilterBaseline.GetValueOrDefault(row.AccountId) ?? _filterBaseline.GetValueOrDefault(row.AccountId) ?? row.Snapshot()
        );
        // Groups were built from the freshly loaded rows, so they are rebuilt to point at the
        // restored draft rows.
        for (var index = 0; index < AccountGroups.Count; index++)
        {
            var group = AccountGroups[index];
            AccountGroups[index] = group with
            {
                StatusRows = Rows.Where(row => row.AccountId == group.AccountId).ToArray(),
                InboxFilter = InboxFilterRows.FirstOrDefault(row => row.AccountId == group.AccountId),
            };
        }
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }
}
