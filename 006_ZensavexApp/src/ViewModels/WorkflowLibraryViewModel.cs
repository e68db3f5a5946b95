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
/// A user's workflows (FR-017/019): name, state, last run, next occurrence — open, create blank,
/// import, and the per-row management verbs (FR-006a): run at login (start policy), Background,
/// duplicate, open in the OS default editor, open the containing folder, and move to Trash.
/// </summary>
/// <remarks>
/// The library is disk, so this reads the library service inside a scope per call.
/// </remarks>
public sealed partial class WorkflowLibraryViewModel : ViewModelBase
{
    /// <summary>The file-filter patterns offered by the import picker (data-model §3.1).</summary>
    public static readonly IReadOnlyList<string> ImportPatterns =
        new[] { "*.workflow.yaml", "*.yaml", "*.yml" };

    /// <summary>The name a blank workflow starts with — the trigger is first (FR-004), so a trigger
    /// kind opens on top of a name the user can see and rename on the Automation page.</summary>
    public const string BlankWorkflowName = "Untitled workflow";

    /// <summary>The import dialog's title.</summary>
    public const string ImportPickerTitle = "Import workflow file";

    /// <summary>The import dialog's file-type description.</summary>
    public const string ImportFileTypeName = "Workflow files";

    // Cached so a change of the setup-banner inputs re-reads the bound ShowSetupBanner/Visible
    // bindings without a per-save reflection lookup.
    private static readonly System.ComponentModel.PropertyChangedEventArgs ShowSetupBannerChanged =
        new(nameof(ShowSetupBanner));

    // Cached so a change of the header's action visibility re-reads its binding without allocating
    // a fresh args object per notification (REV-033).
    private static readonly System.ComponentModel.PropertyChangedEventArgs ShowHeaderActionsChanged =
        new(nameof(ShowHeaderActions));

    /// <summary>Cached so a change of the workflow count re-reads its bound Text — the header eyebrow
    /// and the footer status both show it (REV-044).</summary>
    private static readonly System.ComponentModel.PropertyChangedEventArgs WorkflowCountTextChanged =
        new(nameof(WorkflowCountText));

    /// <summary>Cached so a change of the list column's visibility re-reads its Grid binding
    /// without allocating per notification (REV-076).</summary>
    private static readonly System.ComponentModel.PropertyChangedEventArgs ShowListColumnChanged =
        new(nameof(ShowListColumn));

    /// <summary>
    /// Null only through the parameterless constructor; every command and load below returns early
    /// when it is null, so that instance never reads, writes or opens a dialog.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;

    /// <summary>Bumped by every collection, so a collect that lost the race to a newer one — every row
    /// command collects, and refresh clicks can overlap — is discarded rather than replacing the newer
    /// rows (REV-068). REV-094: increments happen on the UI thread — commands and loads are single-threaded.</summary>
    private int _loadSeq;

    /// <summary>Bumped by every run-settings command, so a Background reload that queued before the
    /// command wrote sees the epoch change on the dispatcher and discards its collect (REV-056).
    /// Read/written on the one UI thread.</summary>
    private int _settingsEpoch;

    /// <summary>
    /// Leaves the scope factory null, which turns every load and command into a no-op.
    /// </summary>
    public WorkflowLibraryViewModel() { }

    /// <summary>
    /// Creates the workflow-library view model, given a scope factory (for reads, writes and dialogs).
    /// </summary>
    public WorkflowLibraryViewModel(IServiceScopeFactory scopeFactory)
    {
        // Each operation opens and disposes its own scope from this factory, so services resolved
        // for one call never outlive it.
        _scopeFactory = scopeFactory;
    }

    /// <summary>The transient notices of the app — the copy toast (REV-108/112); wired by the
    /// shell.</summary>
    public IToastService? Toasts { get; set; }

    /// <summary>
    /// The workflow rows — enabled → paused → archived (research.md §R14). Non-empty after
    /// <see cref="LoadAsync"/>; empty means none have been captured yet and the page shows the
    /// import and blank affordances (FR-020).
    /// </summary>
    public ObservableCollection<WorkflowRowViewModel> Rows { get; } = new();

    /// <summary>
    /// Given the listing, names the workflows whose session is missing (FR-006) — each gets a missing
    /// row after the listed ones.
    /// </summary>
    public System.Func<IReadOnlyList<WorkflowListEntry>, IReadOnlyList<(string Id, string Name)>>?
        SessionsMissingFrom { get; set; }

    /// <summary>Whether the rows are being collected (FR-035).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowList), nameof(ShowError))]
    private bool isLoading;

    /// <summary>Whether the rows have ever been collected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowList), nameof(ShowError))]
    private bool hasLoaded;

    /// <summary>The reason the rows could not be loaded, or <see langword="null"/> (FR-035).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowList), nameof(ShowError))]
    private string? loadError;

    /// <summary>Whether a workflow is being created or imported.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateBlankCommand), nameof(ImportCommand))]
    private bool isCreating;

    /// <summary>Whether the page should show the placeholder while the rows are loading (FR-035).</summary>
    public bool ShowLoading => IsLoading && !HasLoaded && LoadError is null;

    /// <summary>Whether the page should show the failure pane rather than rows or the empty state
    /// (FR-035).</summary>
    public bool ShowError => LoadError is not null;

    /// <summary>
    /// Whether the collection succeeded and there are no workflow rows yet — the calm empty state with
    /// the two primary offers: import and create blank (FR-020). Distinct from <see cref="ShowLoading"/>
    /// (not collected yet) and <see cref="ShowError"/> (collection failed).
    /// </summary>
    public bool ShowEmpty => HasLoaded && LoadError is null && Rows.Count == 0;

    // --- Source-driven cold start (screens/cold-start.md) -----------------------------------

    /// <summary>Whether the collection succeeded and there are workflow rows to show.</summary>
    public bool ShowList => HasLoaded && LoadError is null && Rows.Count > 0;

    /// <summary>The cold-start card the shell provides, shown above or below the templates
    /// (screens/cold-start.md); <see langword="null"/> hides it.</summary>
    public ViewModelBase? StartCard
    {
        // The card instance the shell supplied; which slot it shows in is decided by
        // TemplatesFirst, not here.
        get => _startCard;
        set
        {
            // An unchanged card raises nothing, including the two slot properties below.
            if (!SetProperty(ref _startCard, value))
            {
                return;
            }

            // TemplatesFirst picks the order; this is the card in hand, whichever slot it took.
            OnPropertyChanged(nameof(StartCardAbove));
            // Both slots are raised because the card moves between them as a pair: one holds it
            // and the other is null.
            OnPropertyChanged(nameof(StartCardBelow));
        }
    }

    /// <summary>The card above the templates, when the templates do not come first.</summary>
    public ViewModelBase? StartCardAbove => TemplatesFirst ? null : StartCard;

    /// <summary>The card below the templates, when the templates come first (REV-124).</summary>
    public ViewModelBase? StartCardBelow => TemplatesFirst ? StartCard : null;

    /// <summary>The eyebrow over the start cards.</summary>
    public string StartTemplatesEyebrow => TemplatesFirst ? "START FROM" : "OR START FROM";

    /// <summary>Whether any source declares a template.</summary>
    public bool HasSourceTemplates => SourceTemplates.Count > 0;

    /// <summary>Whether the cards come first — a machine with no marker open and no library, the landing
    /// a first run is for (REV-124). Set by the shell from the same cold-start decision the card
    /// itself was built on.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartCardAbove), nameof(StartCardBelow),
        nameof(StartTemplatesEyebrow))]
    private bool templatesFirst;

    /// <summary>The cards that lead the cold start — built-ins first (REV-152), then the read ones
    /// (REV-134), then the blank card.</summary>
    public IReadOnlyList<WorkflowTemplateChoice> StartCards
    {
        get
        {
            // Capacity is one for the blank card plus both template lists, so the list never
            // grows. With 3 built-ins and 2 source templates it holds 6 cards.
            var all = new List<WorkflowTemplateChoice>(1 + BuiltInTemplates.Count + SourceTemplates.Count);
            foreach (var builtIn in BuiltInTemplates) { all.Add(builtIn); }
            foreach (var read in SourceTemplates) { all.Add(read); }
            // The blank card always comes last, so the list is never empty even when no template
            // exists.
            all.Add(WorkflowTemplateChoice.Blank);
            return all;
        }
    }

    /// <summary>The templates the sources declare (data-model §1), as start cards.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceTemplates), nameof(StartCards))]
    private IReadOnlyList<WorkflowTemplateChoice> sourceTemplates = Array.Empty<WorkflowTemplateChoice>();

    /// <summary>
    /// The built-in templates (research.md §R15) — one card per <see cref="WorkflowBuiltInTemplates"/>
    /// entry, leading the cold start (REV-152).
    /// </summary>
    public IReadOnlyList<WorkflowTemplateChoice> BuiltInTemplates { get; } =
        WorkflowBuiltInTemplates.All.Select(WorkflowTemplateChoice.BuiltIn).ToList();

    private ViewModelBase? _startCard;

    /// <summary>The marked setup session has an open draft (workflow create, §2.13).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSetupBanner))]
    private bool hasSetupInProgress;

    /// <summary>The resume banner's caption — draft name, open-question count, analyzer
    /// naming. Empty hides the slot (REV-120/121).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSetupBannerCaption))]
    private string? setupBannerCaption;

    /// <summary>Whether the setup section shows — an open draft, with the library listing present.</summary>
    public bool ShowSetupBanner => HasSetupInProgress && ShowList;

    /// <summary>
    /// The resume banner's caption — never blank: the draft's name (or that there is none yet), an
    /// open question if any, and the analyzer (REV-120/121).
    /// </summary>
    public static string SetupCaption(string? draftName, bool hasOpenQuestion, string? analyzer) =>
        string.Join(" · ", CaptionParts(draftName, hasOpenQuestion, analyzer));

    /// <summary>The caption's facts in reveal order, dropping unknowns (REV-136) — the draft, the
    /// open-question count, the chosen service; always at least the draft (REV-121).</summary>
    private static IEnumerable<string> CaptionParts(
        string? draftName, bool hasOpenQuestion, string? analyzer)
    {
        // A null or whitespace draft name still yields a part, so the joined caption is never
        // empty. For example, ("  Inbox ", true, null) gives "Draft “Inbox” · 1 open question".
        yield return string.IsNullOrWhiteSpace(draftName)
            ? "No draft yet" : $"Draft “{draftName.Trim()}”";
        if (hasOpenQuestion)
        {
            // The wording is fixed at one because only a flag is passed, not a count.
            yield return "1 open question";
        }
        if (!string.IsNullOrWhiteSpace(analyzer))
        {
            yield return analyzer.Trim();
        }
    }

    /// <summary>Whether the caption slot shows.</summary>
    public bool HasSetupBannerCaption =>
        !string.IsNullOrWhiteSpace(SetupBannerCaption);

    /// <summary>Reads the library. Safe to call repeatedly; a stale collection never overwrites a fresh
    /// one (the sequence number), since every row command collects and the Refresh button can fire
    /// while one settles (REV-086).
    /// </summary>
    public async Task LoadAsync()
    {
        // Returning here leaves IsLoading, HasLoaded and LoadError untouched, so the page keeps
        // whatever state it already had.
        if (_scopeFactory is null)
        {
            return;
        }

        // Taken before the first await, so any collection that starts later makes this one stale.
        // Every later write is guarded by comparing against it.
        var seq = ++_loadSeq;

        // Raised on every call, but ShowLoading only shows the placeholder before the first
        // successful load, so a reload over existing rows does not flash it.
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var automation = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();

            // Settings are read one workflow at a time, in listing order, inside the same scope as
            // the listing.
            var entries = await service.ListAsync();

            var rows = new List<WorkflowRowViewModel>(entries.Count);
            foreach (var entry in entries)
            {
                // An archived workflow's settings are never read (REV-096).
                var settings = entry.State != WorkflowListState.Ok
                    ? WorkflowRunSettings.Default
                    : await automation.GetRunSettingsAsync(entry.Id);
                // Rows are built off-screen and only swapped in by ReplaceRows, so a stale or
                // failed collection never shows a half-built list.
                rows.Add(new WorkflowRowViewModel(entry, settings));
            }

            // First staleness check, made before the missing-session callback runs, so the
            // callback never runs for a superseded listing.
            if (seq != _loadSeq)
            {
                return; // a newer collection already produced the closer-to-true state.
            }

            // Missing sessions are collected only over a successful listing (REV-035).
            var missing = SessionsMissingFrom?.Invoke(entries) ?? [];
            // Missing rows take their settings from the automation service even though the
            // workflow is absent from the listing; a throw here fails the whole load.
            foreach (var (id, name) in missing)
            {
                var settings = await automation.GetRunSettingsAsync(id);
                rows.Add(MissingRow(id, name, settings));
            }

            // Checked again because the settings reads for missing rows await and may let a newer
            // collection start.
            if (seq != _loadSeq)
            {
                return;
            }

            // Rows are swapped before clearing LoadError and setting HasLoaded, so the Show*
            // properties raised by those setters already see the new count.
            ReplaceRows(rows);
            LoadError = null;
            HasLoaded = true;
        }
        catch (Exception)
        {
            // A superseded call's exception is dropped, so it cannot clear rows or set an error
            // over a newer result.
            if (seq != _loadSeq)
            {
                return; // a superseded collection's failure cannot clobber a step built from fresh rows.
            }

            // The failure pane replaces the rows, so the count is cleared and its text re-raised.
            // ShowError then depends only on LoadError.
            Rows.Clear();
            // Clearing the collection does not raise WorkflowCountText on its own, so it is raised
            // here.
            OnPropertyChanged(WorkflowCountTextChanged);

            // FR-035 — the page shows an error pane with a Retry, distinct from the empty state.
            LoadError = "Couldn't load workflows. Zensavex could not read the library folder or its settings.";
        }
        finally
        {
            // Only the latest call clears IsLoading; an older one finishing first would otherwise
            // drop the flag while the newer collection is still running.
            if (seq == _loadSeq)
            {
                // ShowEmpty and ShowList also ride on the row count, so they are raised explicitly.
                IsLoading = false;
                // These depend on Rows.Count, which IsLoading's generated notifications do not
                // reflect when only the count changed.
                OnPropertyChanged(nameof(ShowEmpty));
                OnPropertyChanged(nameof(ShowList));
            }
        }

        // Templates are refreshed after, and only by the call that still wins.
        if (seq == _loadSeq)
        {
            // Runs after the finally block, so template refresh failures cannot affect the row
            // state; the method itself swallows its errors.
            await RefreshSourceTemplatesAsync();
        }
    }

    /// <summary>
    /// Refreshes the rows in place from a fresh listing, leaving the placeholder untouched (REV-083) — a
    /// settings save under "Run at login" is short and frequent, and flashing the hosting column's
    /// loading pane for it is the wrong cost. A failure keeps the last rows: a background collection
    /// failing must not surface the page's error pane while the shown rows are good.
    /// </summary>
    public async Task RefreshQuietlyAsync()
    {
        // Skipped before the first load, during a full load, on the error pane, or while any row
        // is saving. In those cases no sequence number is taken, so a running LoadAsync is not
        // made stale by this call.
        if (_scopeFactory is null || !HasLoaded || IsLoading || LoadError is not null
            || Rows.Any(r => r.IsSavingRunSettings))
        {
            // Cold start runs LoadAsync; and a listing read while a settings save is in flight
            // could paint a box ticked before its write landed (REV-114).
            return;
        }

        // Shares the counter with LoadAsync, so a full load started after this one makes this
        // collect stale, and this one makes any earlier collect stale.
        var seq = ++_loadSeq;

        // A save landing mid-collect must win the race over a listing read before the write —
        // the epoch catches it (REV-056).
        var epoch = _settingsEpoch;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var entries = await library.ListAsync();
            // Checked before the comparison below, so a stale listing is not even compared against
            // the shown rows.
            if (seq != _loadSeq || epoch != _settingsEpoch)
            {
                return;
            }

            // Grouped before building the dictionary because duplicate ids in Rows would make
            // ToDictionary throw; the first row for an id wins.
            var shown = Rows.GroupBy(r => r.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Unlike LoadAsync, the callback here runs before the staleness check at the end, so a
            // collect that is later discarded still invokes it.
            var missing = SessionsMissingFrom?.Invoke(entries) ?? [];

            // The entries of the shown live rows — a listing equal to them, with the same missing
            // rows, changed nothing visible.
            var current = Rows.Where(r => !r.IsMissing).Select(r => r.Entry).ToHashSet();
            // A count match plus every new entry being present plus every missing id already shown
            // as missing means the visible set is unchanged. For example, 4 entries plus 1 missing
            // against 5 shown rows, with all present, returns early.
            if (entries.Count + missing.Count == Rows.Count
                && entries.All(current.Contains)
                && missing.All(m => shown.TryGetValue(m.Id, out var row) && row.IsMissing))
            {
                // Nothing visible changed, so there is nothing worth reading and painting; a
                // genuine add, remove, rename or state change alters the count or the set and
                // falls through to the full rebuild.
                return;
            }

            // Resolved only after the no-change check, so the common no-change refresh never
            // touches the automation service.
            var automation = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();

            var rows = new List<WorkflowRowViewModel>(entries.Count);
            foreach (var entry in entries)
            {
                // A row already shown keeps its settings, so the settings reads run only for
                // genuinely new entries.
                WorkflowRunSettings settings;
                // Matched by id, so a renamed or re-stated workflow keeps its row's current
                // settings rather than re-reading them. A row with a save just finished keeps what
                // it displays.
                if (shown.TryGetValue(entry.Id, out var existing))
                {
                    // Rebuilt from the row's displayed values, which include optimistic edits that
                    // have already landed.
                    settings = new WorkflowRunSettings(existing.StartPolicy, existing.Background);
                }
                else
                {
                    // Same rule as LoadAsync: archived entries get the default settings without a
                    // read.
                    settings = entry.State != WorkflowListState.Ok
                        ? WorkflowRunSettings.Default
                        : await automation.GetRunSettingsAsync(entry.Id);
                }

                rows.Add(new WorkflowRowViewModel(entry, settings));
            }

            foreach (var (id, name) in missing)
            {
                // A missing row already shown keeps its settings; only a newly missing id costs a
                // read.
                var settings = shown.TryGetValue(id, out var existing)
                    ? new WorkflowRunSettings(existing.StartPolicy, existing.Background)
                    : await automation.GetRunSettingsAsync(id);
                rows.Add(MissingRow(id, name, settings));
            }

            // Checked again because the settings reads await; a save or newer collect in the
            // meantime discards these rows.
            if (seq != _loadSeq || epoch != _settingsEpoch)
            {
                return;
            }

            // Reached only when a visible change happened (REV-057).
            ReplaceRows(rows);

            // The empty state rides on the count, which this path can change (REV-099).
            OnPropertyChanged(nameof(ShowEmpty));
            // ReplaceRows raises only the count text, so the visibilities that depend on the count
            // are raised here.
            OnPropertyChanged(nameof(ShowList));
        }
        catch (Exception)
        {
            // Background is best-effort — a transient read failure keeps the last rows.
        }
    }

    private static WorkflowRowViewModel MissingRow(string id, string name, WorkflowRunSettings settings) =>
        new(new WorkflowListEntry(id, WorkflowListState.Ok, name, null, 0, 0, 0, null, null), settings)
        {
            IsMissing = true, // the workflow session sign (FR-006).
        };

    /// <summary>
    /// The settings a shown row currently has for a workflow, or <see langword="null"/> when no row
    /// with settings shows it (REV-117).
    /// </summary>
    public WorkflowRunSettings? RunSettingsOf(string id) =>
        Rows.FirstOrDefault(r => r.Id == id && r.HasRunSettings) is { } row
            ? new WorkflowRunSettings(row.StartPolicy, row.Background)
            : null;

    /// <summary>
    /// Restores a workflow's rows to a known settings pair (REV-090) — rows with a save in flight
    /// are left alone (REV-132).
    /// </summary>
    public void ApplyRunSettings(string id, WorkflowRunSettings settings)
    {
        // Every row with this id is updated, since a workflow can appear more than once. A row
        // mid-save is skipped so a restore cannot overwrite the value its in-flight write is
        // saving.
        foreach (var row in Rows.Where(r => r.Id == id && r.HasRunSettings && !r.IsSavingRunSettings))
        {
            // Both fields are set inside a single Apply call on the row.
            row.Apply(() =>
            {
                row.StartPolicy = settings.Start;
                row.Background = settings.Background;
            });
        }
    }

    /// <summary>
    /// Recomputes each row's unsaved-edits cue from <see cref="HasUnsavedEdits"/> (REV-112). The
    /// shell calls this after a marker-changing save.
    /// </summary>
    public void RefreshUnsaved()
    {
        // With no subscriber every row is marked saved, matching the treatment of designs as
        // absent.
        foreach (var row in Rows)
        {
            row.IsUnsaved = HasUnsavedEdits?.Invoke(row.Id) ?? false;
        }
    }

    /// <summary>
    /// Replaces the rows with a freshly sorted collection — by sort key, then by id — wiring each
    /// row's Background save and unsaved-edits cue.
    /// </summary>
    private void ReplaceRows(List<WorkflowRowViewModel> rows)
    {
        // The sort key is case-insensitive; the ordinal id tiebreak makes the order stable between
        // collects, so equal keys do not swap places on reload.
        var ordered = rows.OrderBy(r => r.SortKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Id, StringComparer.Ordinal).ToList();

        // Clearing and re-adding raises one Reset followed by one Add per row, not a single
        // batched change.
        Rows.Clear();
        foreach (var row in ordered)
        {
            // Manage commands write through the page (optimistic UI, reload for truth). REV-090 —
            // assigned on every collect.
            row.BackgroundChanged = SetBackgroundAsync;
            row.IsUnsaved = HasUnsavedEdits?.Invoke(row.Id) ?? false;
            // Only the first row has no divider, because Rows is still empty when it is added.
            row.HasDividerAbove = Rows.Count > 0;
            Rows.Add(row);
        }

        // The header eyebrow and the footer status read the count (REV-044).
        OnPropertyChanged(WorkflowCountTextChanged);
        // New row objects start unpressed, so the run-history filter's pressed state is copied
        // onto them again.
        MirrorRunsFilter();
    }

    /// <summary>Refreshes the list of workflows.</summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>Opens the row's workflow for editing (FR-018).</summary>
    [RelayCommand]
    private void Open(WorkflowRowViewModel? row)
    {
        // A null row or one that cannot be opened raises nothing.
        if (row is null || !row.CanOpen)
        {
            return;
        }

        OpenRequested?.Invoke(this, row.Id);
    }

    /// <summary>Fires when a workflow row asks to be opened for editing (FR-018).</summary>
    public event EventHandler<string>? OpenRequested;

    /// <summary>
    /// Fires when a workflow has been removed from the library, before the rows are reloaded.
    /// </summary>
    public event EventHandler<string>? WorkflowRemoved;

    // --- Creation (screens/workflow-library.md "Handlers" Create/Import — TC-W16/W17, WF 4.1) ------

    /// <summary>
    /// Whether any locally saved design exists for a workflow row — the page's single predicate for
    /// every "that's what you'd lose" confirmation and offer (REV-084). Null means no shell subscribed,
    /// so designs are treated as absent.
    /// </summary>
    public Func<string, bool>? HasUnsavedEdits { get; set; }

    /// <summary>
    /// Header actions also show on the error pane so Refresh and the other actions stay reachable
    /// after a failed load.
    /// </summary>
    public bool ShowHeaderActions => ShowList || ShowError;

    /// <summary>
    /// Singular only for exactly one row; zero reads "0 workflows".
    /// </summary>
    public string WorkflowCountText => Rows.Count == 1 ? "1 workflow" : $"{Rows.Count} workflows";

    /// <summary>Re-raises the header-action, list-column and setup-banner visibilities whenever
    /// ShowList, ShowError or ShowLoading change (REV-099).</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call runs first so bindings see the source change before the visibilities
        // derived from it.
        base.OnPropertyChanged(e);
        // The three derived visibilities have no notify attributes, so they are raised here
        // whenever one of their inputs is raised. That includes the explicit ShowList and
        // ShowEmpty raises after a count change.
        if (e.PropertyName is nameof(ShowList) or nameof(ShowError) or nameof(ShowLoading))
        {
            OnPropertyChanged(ShowHeaderActionsChanged);
            OnPropertyChanged(ShowListColumnChanged);
            OnPropertyChanged(ShowSetupBannerChanged);
        }
    }

    /// <summary>The list column's visibility (REV-076) — recomputed with ShowList, so
    /// the page binds no per-call expression.</summary>
    public bool ShowListColumn => !ShowLoading && (ShowList || ShowError || ShowRunsSection);

    /// <summary>Creates a workflow with no steps and opens it in the editor (FR-002) — the blank start
    /// for quick automations (acceptance script §3.1). The workflow lands with a first name, so the
    /// user sees its identity before deciding the trigger (FR-004).</summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private Task CreateBlankAsync() => CreateAsync(
        service => service.CreateBlankAsync(BlankWorkflowName),
        "Couldn't create the workflow");

    /// <summary>
    /// Creates a workflow from one source template (FR-024), named after it, and opens it in the
    /// editor; when nothing was created the reason is shown (FR-012).
    /// </summary>
    private Task CreateFromSourceAsync(WorkflowTemplateChoice choice) =>
        CreateAsync(
            service => service.CreateFromTemplateAsync(choice.Source!, choice.Id, choice.Name),
            $"Couldn't create {choice.Name}");

    /// <summary>Asks for a definition file and imports it as a new workflow (FR-016).</summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task ImportAsync()
    {
        // Checked here as well as in CanCreate, so a direct call while a creation runs also
        // returns.
        if (_scopeFactory is null || IsCreating)
        {
            return;
        }

        // The flag is held while the picker is open, disabling Create and Import so a second
        // dialog cannot open.
        IsCreating = true;
        string? path;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFilePicker>();
            path = await picker.PickFileAsync(ImportPickerTitle, ImportFileTypeName, ImportPatterns, null);
        }
        catch (Exception)
        {
            // Cleared before the error dialog so the create buttons re-enable while the message
            // shows.
            IsCreating = false;
            await ShowErrorAsync("Couldn't import a file", "Zensavex could not open the file picker.");
            return;
        }

        // The create path below takes the creating flag itself.
        IsCreating = false;
        // A cancelled picker yields null or empty, and nothing is created or shown.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        await CreateAsync(
            service => service.ImportAsync(path),
            "Couldn't import the file");
    }

    /// <summary>
    /// The shared create path: the service creates the workflow, the library reloads, and the result
    /// opens in the editor — or the reason is shown without creating anything (FR-012).
    /// </summary>
    private async Task CreateAsync(
        Func<IWorkflowLibraryService, Task<WorkflowCreationResult>> create, string failureTitle)
    {
        // Guards re-entry even for callers that bypass the command's CanExecute, such as the start
        // cards.
        if (_scopeFactory is null || IsCreating)
        {
            return;
        }

        IsCreating = true;
        try
        {
            WorkflowCreationResult result;
            // A thrown exception becomes a refusal, so failures follow the same path as a service
            // refusal: one dialog and no reload.
            try
            {
                using var scope = _scopeFactory.CreateScope();
                result = await create(scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>());
            }
            catch (Exception)
            {
                result = WorkflowCreationResult.Refused("Zensavex could not create the workflow. Nothing was created.");
            }

            // A null id is the sole sign of failure; the fallback text covers a refusal that
            // carries no reason.
            if (result.Id is null)
            {
                await ShowErrorAsync(failureTitle, result.Refusal ?? "Nothing was created.");
                return;
            }

            // Reloaded before the open request, so the new row is listed by the time the editor
            // opens it.
            await LoadAsync();
            OpenRequested?.Invoke(this, result.Id);
        }
        finally
        {
            // Cleared in finally so a throw from the reload or from an open handler cannot leave
            // Create and Import disabled.
            IsCreating = false;
        }
    }

    /// <summary>Whether a creation can start now — not while another is in flight (data-model §6).</summary>
    private bool CanCreate() => !IsCreating;

    // --- Management — the rest of §3.2 (FR-006a, screens/workflow-library.md "Management") ----------

    /// <summary>
    /// Inverts the row's "Run at login" toggle (FR-006d) — the same contract as Background: write
    /// through the manage verb, revert the display on failure (REV-048).
    /// </summary>
    [RelayCommand]
    private async Task ToggleStartPolicyAsync(WorkflowRowViewModel? row)
    {
        // A row whose settings cannot change, or a null row, does nothing.
        if (row is null || !row.CanChangeRunSettings || _scopeFactory is null)
        {
            return;
        }

        // Kept so a failed write can restore exactly what was shown before.
        var before = row.StartPolicy;
        // Any policy other than OnLogin toggles to OnLogin; OnLogin toggles to Manual.
        var next = before == WorkflowStartPolicy.Auto ? WorkflowStartPolicy.Ask : WorkflowStartPolicy.Auto;
        // Bumped before the display changes, so a quiet refresh already reading discards a listing
        // taken before this write.
        _settingsEpoch++;
        row.Apply(() => row.StartPolicy = next);
        // Set after the optimistic change so quiet refresh and ApplyRunSettings leave the row
        // alone until the write settles.
        row.IsSavingRunSettings = true;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>()
                .SetStartPolicyAsync(row.Id, next);
        }
        catch (Exception)
        {
            // The revert writes the captured value, not the inverse of the current one.
            row.Apply(() => row.StartPolicy = before);
            await ShowErrorAsync("Couldn't change when runs start",
                "Zensavex could not save the setting. Nothing changed.");
        }
        finally
        {
            // Cleared even on failure, so quiet refreshes resume for this row.
            row.IsSavingRunSettings = false;
        }
    }

    /// <summary>
    /// Saves a row's Background setting (REV-075) — wired to each row; on failure the display is
    /// reverted and the reason shown.
    /// </summary>
    private async Task SetBackgroundAsync(WorkflowRowViewModel row, bool background)
    {
        // Nothing is written and nothing is reverted; the row keeps the value the user toggled.
        if (_scopeFactory is null)
        {
            return;
        }

        // The row already shows the new value when this is called, so only the epoch and the
        // saving flag are set before the write.
        _settingsEpoch++;
        row.IsSavingRunSettings = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>()
                .SetBackgroundAsync(row.Id, background);
        }
        catch (Exception)
        {
            // Reverts to the inverse of the requested value, on the assumption that the row held
            // that value before the toggle.
            row.Apply(() => row.Background = !background);
            await ShowErrorAsync("Couldn't change Background", "Zensavex could not save the setting. Nothing changed.");
        }
        finally
        {
            row.IsSavingRunSettings = false;
        }
    }

    /// <summary>
    /// Duplicates the row's workflow (FR-006a) and names the copy in a toast.
    /// </summary>
    [RelayCommand]
    private async Task DuplicateAsync(WorkflowRowViewModel? row)
    {
        if (row is null || !row.CanDuplicate || _scopeFactory is null)
        {
            return;
        }

        // Captured before the create: the copy is decoded FROM disk, so edits held only in the
        // designer never travel (REV-089) — the toast must not promise they did.
        var unsaved = HasUnsavedEdits?.Invoke(row.Id) ?? false;
        WorkflowCreationResult result;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>().DuplicateAsync(row.Id);
        }
        catch (Exception)
        {
            // A thrown exception becomes a refusal, so the failure dialog is the same whether the
            // service refused or failed.
            result = WorkflowCreationResult.Refused("Zensavex could not copy the workflow. Nothing was created.");
        }

        if (result.Id is null)
        {
            await ShowErrorAsync($"Couldn't duplicate {row.Name}", result.Refusal ?? "Nothing was created.");
            return;
        }

        // Reloaded first, so the copy's row names it; its id is the fallback.
        await LoadAsync();
        // The copy's row is looked up by id after the reload, so its displayed name comes from the
        // fresh listing.
        var copyName = Rows.FirstOrDefault(r => r.Id == result.Id)?.Name ?? result.Id;
        // The toast is skipped when no shell wired Toasts.
        Toasts?.Show(unsaved
            ? $"Duplicated as “{copyName}”. Unsaved edits were not copied."
            : $"Duplicated as “{copyName}”");
    }

    /// <summary>
    /// Opens the definition in the OS default editor (FR-006a, FR-018a).
    /// </summary>
    [RelayCommand]
    private async Task OpenInDefaultEditorAsync(WorkflowRowViewModel? row)
    {
        // A row that cannot open in an editor, or a null row, does nothing.
        if (row is null || !row.CanOpenInEditor || _scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The path is resolved inside the try, so a lookup failure shows the same dialog as a
            // launch failure.
            var path = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>().GetPath(row.Id);
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFileAsync(path);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the file", "Zensavex could not open the workflow in your default editor.");
        }
    }

    /// <summary>
    /// Opens the workflow library folder, creating it first (FR-003).
    /// </summary>
    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            // The folder is created before opening it, so opening works on a machine with no
            // library yet.
            library.EnsureFolder();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFolderAsync(library.WorkflowsFolder);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the folder",
                "Zensavex could not open the workflow library folder.");
        }
    }

    /// <summary>
    /// Moves the workflow to the Trash through the removal service, confirmed first (FR-006a).
    /// Unsaved edits widen the confirmation's wording, never block (FR-007b). The toast offers to
    /// show the file in the trash, or says plainly that it was already gone (REV-104).
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync(WorkflowRowViewModel? row)
    {
        // A row that cannot be deleted, or a null row, does nothing.
        if (row is null || !row.CanDelete || _scopeFactory is null)
        {
            return;
        }

        // One scope serves the confirmation, the removal and the toast's trash action (REV-122).
        using var scope = _scopeFactory.CreateScope();
        // With no confirmation service registered, nothing is deleted.
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        // The unsaved-edits flag only changes the dialog's wording; deletion still proceeds once
        // confirmed.
        if (confirm is null || !await confirm.ConfirmDeleteWorkflowAsync(
                row.Name, row.Id, HasUnsavedEdits?.Invoke(row.Id) ?? false))
        {
            return;
        }

        WorkflowRemovalResult result;
        try
        {
            result = await scope.ServiceProvider.GetRequiredService<IWorkflowRemovalService>().RemoveAsync(row.Id);
        }
        catch (Exception)
        {
            // An exception is recorded as TrashFailed with no trashed path, so it is reported like
            // any other failed removal.
            result = new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Failed, null, "Zensavex couldn't move the workflow to the trash. " +
                "Nothing was deleted.");
        }

        // A result that is not removed shows an error and skips both the listener event and the
        // reload.
        if (!result.IsRemoved)
        {
            await ShowErrorAsync($"Couldn't delete {row.Name}", result.Reason ?? "Nothing was deleted.");
            return;
        }

        // Listeners hear of the removal before the reload (REV-090).
        WorkflowRemoved?.Invoke(this, row.Id);

        // Any removed outcome other than Removed means the file had already gone from the folder.
        if (result.Outcome == WorkflowRemovalOutcome.Trashed)
        {
            // Offer to show the file in the trash when a recycle bin is available.
            var recycleBin = scope.ServiceProvider.GetService<IRecycleBin>();
            // Copied into a local so the toast's action captures this path rather than the result
            // object.
            var trashed = result.TrashedPath;
            // The action and its label are both null when no recycle bin is registered, so the
            // toast offers nothing it cannot perform.
            Toasts?.Show($"Moved {row.Name} to the {FileManagerLabels.TrashName}.",
                recycleBin is null ? null : FileManagerLabels.ShowInTrash,
                recycleBin is null ? null
                    : () => _ = recycleBin.ShowInTrashAsync(trashed));
        }
        else
        {
            Toasts?.Show($"{row.Name} was already gone from the folder.");
        }

        // The reload runs after the toast, so the message names the row while it is still shown.
        await LoadAsync();
    }

    /// <summary>
    /// Shows a failure in the shared ViewModel-first dialog (REV-006), falling back to
    /// <c>ErrorMessage</c> when no dialog host is installed or the dialog fails. Never rethrows.
    /// </summary>
    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            // Assumes the scope factory is set; every caller has already checked it, and a throw
            // here lands in the fallback below.
            using var scope = _scopeFactory!.CreateScope();
            var dialog = scope.ServiceProvider.GetService<IDialogService>();
            if (dialog is not null)
            {
                await dialog.ShowDialogAsync(new ErrorDialogViewModel(title, message));
                return;
            }

            // The title is dropped in the fallback; only the message reaches ErrorMessage.
            ErrorMessage = message;
        }
        catch (Exception)
        {
            // Any dialog failure ends in the same fallback, so callers awaiting this never see an
            // exception.
            ErrorMessage = message;
        }
    }

    // --- Run history (workflow-run-history.md Ask carry-in) --------------------------------

    private WorkflowRunsViewModel? _runs;

    /// <summary>
    /// The run history beside or below the definitions (FR-005d, FR-006c) — hosting assigns it; the
    /// shell shares one instance with the page's shortcut so a single load serves both.
    /// </summary>
    public WorkflowRunsViewModel? Runs
    {
        get => _runs;
        set
        {
            // Assigning the same instance again returns early, so the handler is never attached
            // twice.
            if (ReferenceEquals(_runs, value))
            {
                return;
            }

            if (_runs is not null)
            {
                // Detached from the old instance so it stops driving this page after being
                // replaced.
                _runs.PropertyChanged -= OnRunsPropertyChanged;
            }

            _runs = value;
            if (_runs is not null)
            {
                _runs.PropertyChanged += OnRunsPropertyChanged;
            }

            // Raised for every run-related binding because nothing else re-reads them when the
            // instance changes.
            OnPropertyChanged(nameof(Runs));
            OnPropertyChanged(nameof(HasRuns));
            // Raised because the runs section's visibility depends on which instance is assigned.
            NotifyRunsSection();
            // CanRunNow depends on the assigned instance, so the command's state is re-checked.
            RunNowCommand.NotifyCanExecuteChanged();
            // The new instance may already be filtered, so the rows' pressed state is updated to
            // match.
            MirrorRunsFilter();
        }
    }

    /// <summary>Whether the history is on this page at all (REV-037).</summary>
    public bool HasRuns => _runs is not null;

    /// <summary>Whether the history shares the page — hidden when it has nothing to say and the
    /// library is empty (screens/workflow-library.md "Empty state").</summary>
    public bool ShowRunsSection => _runs is not null && (ShowList || !_runs.IsEmpty);

    /// <summary>
    /// Raised together because ShowListColumn includes ShowRunsSection.
    /// </summary>
    internal void NotifyRunsSection()
    {
        OnPropertyChanged(nameof(ShowRunsSection));
        OnPropertyChanged(nameof(ShowListColumn));
    }

    /// <summary>
    /// Fires when the page's "Run now" asks the shell to run a workflow through its one
    /// starter (FR-006c).
    /// </summary>
    public event EventHandler<string>? RunNowRequested;

    /// <summary>
    /// Requires an enabled, present row and a runs instance that allows a start. A null row or no
    /// runs instance yields false.
    /// </summary>
    private bool CanRunNow(WorkflowRowViewModel? row) =>
        row?.State == WorkflowListState.Ok && !row.IsMissing && _runs?.CanStart == true;

    /// <summary>
    /// "Run now" — asks the shell to run the row's workflow (FR-007/G4): only an enabled, present
    /// row, and only while the run history allows a start.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunNow))]
    private void RunNow(WorkflowRowViewModel? row)
    {
        // Checked again at execution time because CanExecute may be stale by then.
        if (row is null || !CanRunNow(row))
        {
            return;
        }

        RunNowRequested?.Invoke(this, row.Id);
    }

    /// <summary>
    /// A row's "Recent runs" button (REV-015) — clears the run history's scope when it is already on
    /// that workflow, otherwise asks the host to scope it to that workflow.
    /// </summary>
    [RelayCommand]
    private void ShowRunsOf(WorkflowRowViewModel? row)
    {
        // A null row does nothing.
        if (row is null)
        {
            return;
        }

        // Pressing the row clears it again (REV-008).
        if (_runs is not null && _runs.IsFilteredTo(row.Id))
        {
            _runs.FilterTo(null);
        }
        else
        {
            RunsFilterRequested?.Invoke(this, row.Id);
        }
    }

    /// <summary>Fires when a row asks the host to scope the run history to its workflow.</summary>
    public event EventHandler<string>? RunsFilterRequested;

    /// <summary>Mirrors the runs scope onto the rows' pressed state (REV-008).</summary>
    private void MirrorRunsFilter()
    {
        foreach (var row in Rows)
        {
            // False for every row when no runs instance is assigned.
            row.IsShowingRuns = _runs?.IsFilteredTo(row.Id) == true;
        }
    }

    private void OnRunsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three property names trigger anything; every other change from the runs
        // instance is ignored.
        if (e.PropertyName == nameof(WorkflowRunsViewModel.CanStart))
        {
            RunNowCommand.NotifyCanExecuteChanged();
        }

        if (e.PropertyName == nameof(WorkflowRunsViewModel.IsEmpty))
        {
            NotifyRunsSection();
        }

        if (e.PropertyName == nameof(WorkflowRunsViewModel.FilterWorkflowId))
        {
            MirrorRunsFilter();
        }
    }

    // --- AI recipe editing (screens/workflow-library.md "Handlers" EditWithAssistant — §2.9, WF 9.1) -----

    /// <summary>
    /// Fires when the user picks "Edit with assistant" on a row (setup flow v2, §2.9): the shell
    /// routes the carried workflow id to a setup draft that edits the chosen workflow.
    /// </summary>
    public event EventHandler<string>? EditWithAssistantRequested;

    /// <summary>
    /// Requests the assistant editing path for the row's workflow (FR-013) — only for a row that
    /// allows it. No-op with no subscriber, so the command never throws.
    /// </summary>
    [RelayCommand]
    private void EditWithAssistant(WorkflowRowViewModel? row)
    {
        // A row that does not allow assistant editing, or a null row, raises nothing.
        if (row is null || !row.CanEditWithAssistant)
        {
            return;
        }

        EditWithAssistantRequested?.Invoke(this, row.Id);
    }

    // --- Drafted-template cold start (screens/cold-start.md, WF 4.1) ------------------------

    /// <summary>Bumped by every templates collection, so one that lost the race to a newer one never
    /// replaces its cards (REV-068/094: UI thread only).</summary>
    private int _templatesSeq;
    /// <summary>
    /// Each of these three callbacks has a setter that re-raises its command's CanExecute, so
    /// buttons follow the shell's wiring.
    /// </summary>
    private System.Func<Task>? _suggestFromHistory;
    private System.Func<WorkflowTemplateChoice, Task>? _startTemplate;
    private System.Func<Task>? _continueSetup;

    /// <summary>The history suggestion's action (REV-014, template-source-requests.md §3.1) — set
    /// by the shell while a suggestion can be requested.</summary>
    public System.Func<Task>? SuggestFromHistory
    {
        get => _suggestFromHistory;
        set
        {
            // Replaced with no equality check, so assigning the same value still re-raises
            // CanExecute.
            _suggestFromHistory = value;
            SuggestFromHistoryCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The start cards' creation verb for built-ins — set by the shell (REV-095).</summary>
    public System.Func<WorkflowTemplateChoice, Task>? StartTemplate
    {
        get => _startTemplate;
        set
        {
            _startTemplate = value;
            StartTemplateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The resume banner's action — set by the shell while there is something to return to
    /// (REV-027).</summary>
    public System.Func<Task>? ContinueSetup
    {
        get => _continueSetup;
        set
        {
            _continueSetup = value;
            ContinueSetupCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The command is enabled only while the shell provides an action.
    /// </summary>
    private bool CanSuggestFromHistory() => _suggestFromHistory is not null;

    /// <summary>The user asked for the history suggestion (REV-014, template-source-requests.md §3.1).</summary>
    [RelayCommand(CanExecute = nameof(CanSuggestFromHistory))]
    private Task SuggestFromHistoryAsync() => _suggestFromHistory?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// The command is enabled only while the shell provides an action.
    /// </summary>
    private bool CanContinueSetup() => _continueSetup is not null;

    [RelayCommand(CanExecute = nameof(CanContinueSetup))]
    private Task ContinueSetupAsync() => _continueSetup?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Source and blank choices are always allowed; a built-in needs the shell's StartTemplate.
    /// </summary>
    private bool CanStartTemplate(WorkflowTemplateChoice? choice) =>
        choice is not null && (!choice.IsBuiltIn || _startTemplate is not null);

    /// <summary>Creates the chosen start — a built-in through the shell's <see cref="StartTemplate"/>,
    /// a source template onto the library, otherwise a blank workflow.</summary>
    [RelayCommand(CanExecute = nameof(CanStartTemplate))]
    private async Task StartTemplateAsync(WorkflowTemplateChoice? choice)
    {
        // Checked again at execution time because the callback may have been cleared after
        // CanExecute was evaluated.
        if (choice is null || !CanStartTemplate(choice))
        {
            return;
        }

        switch (choice.Kind)
        {
            case WorkflowTemplateKind.BuiltIn:
                // Safe to call because CanStartTemplate just required the callback for built-ins;
                // it is read again, not captured.
                await _startTemplate!(choice);
                break;
            case WorkflowTemplateKind.Source:
                await CreateFromSourceAsync(choice);
                break;
            // Any kind other than BuiltIn or Source goes through the blank path, which shares the
            // creating guard.
            default:
                await CreateBlankAsync();
                break;
        }
    }

    /// <summary>
    /// Re-reads the templates the sources declare (screens/cold-start.md), replacing the cards only
    /// when they changed.
    /// </summary>
    public async Task RefreshSourceTemplatesAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        // Only the latest templates call may replace the cards.
        var seq = ++_templatesSeq;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            var entries = await library.ListTemplatesAsync();
            var cards = entries.Select(WorkflowTemplateChoice.FromSource).ToList();
            // Checked before the comparison, so a stale read never touches SourceTemplates.
            if (seq != _templatesSeq)
            {
                return; // a newer collection carries the closer-to-true declarations.
            }

            // Compared with SequenceEqual, using the choices' own equality. Assigning only on
            // change avoids rebuilding the start cards on every load.
            if (!cards.SequenceEqual(SourceTemplates))
            {
                SourceTemplates = cards;
            }
        }
        catch (Exception)
        {
            // Declarations are an offer, not data (configuration.md §7.1) — a read failure keeps the
            // last cards rather than taking the library page's columns down with it.
        }
    }
}
