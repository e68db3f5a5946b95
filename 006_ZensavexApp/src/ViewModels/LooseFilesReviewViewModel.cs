using System.Collections.ObjectModel;
using System.ComponentModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using AppLogger = Serilog.Log;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A session's loose files, and the buttons that bring them back to its folder.
///
/// Only ticked files may be chosen, and everything here follows from the exact files the service
/// checked: how many files the committed write will cover, the warning naming this folder, and what
/// each row will look like afterwards. The committed call does its own check first, and if the
/// folder changed in between the write is refused and the files are looked at again before
/// anything is written.
///
/// One set per open session detail page, on its files tab: it belongs to that view, not to the
/// folder, so navigating away drops it along with its diff.
/// </summary>
public sealed partial class LooseFilesReviewViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Guid _sessionId;
    private readonly HashSet<LooseFileRowViewModel> _watched = [];
    private bool _applyRunning;
    private bool _batchingSelection;
    private bool _detached;

    /// <summary>The file whose diff is shown.</summary>
    [ObservableProperty]
    private LooseFileRowViewModel? selectedFile;

    /// <summary>Why the session's loose files can't be read, or null when they can.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBlocked), nameof(HasNoFiles))]
    private string? blockReason;

    /// <summary>Why applying to this folder is refused as a whole, or null when it isn't.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasApplyBlock))]
    private string? applyBlockMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoFiles))]
    private bool hasLoaded;

    [ObservableProperty]
    private bool isCheckingApply;

    [ObservableProperty]
    private bool isApplying;

    // One review per open session page; the loose-file diff surface lives with the review so it
    // belongs to the open session page and goes away with it.
    public ObservableCollection<LooseFileRowViewModel> Files { get; } = [];

    public LooseFilesReviewViewModel(IServiceScopeFactory scopeFactory, Guid sessionId,
        FolderSessionNodeViewModel? session = null)
    {
        _scopeFactory = scopeFactory;
        _sessionId = sessionId;
        Session = session;
        Diff = new LooseFileDiffViewModel(scopeFactory, sessionId);
        Files.CollectionChanged += OnFilesChanged;

        if (session is not null)
        {
            session.PropertyChanged += OnSessionPropertyChanged;
        }
    }

    /// <summary>The session these files belong to, for naming its folder and checking it is free of work.</summary>
    public FolderSessionNodeViewModel? Session { get; }

    /// <summary>The toasts the page shows, so Apply says where its files went.</summary>
    internal IToastService? Toasts { get; set; }

    /// <summary>
    /// Raised when an apply changed the session's record: the page re-snapshots, and the left pane
    /// gets a second opinion, instead of waiting on the watcher.
    /// </summary>
    public event EventHandler? ReloadRequested;

    /// <summary>
    /// One loose file's change: its bytes beside their original on the diff tab. It is its own
    /// surface, not a viewer target, and goes away with the session's page.
    /// </summary>
    public LooseFileDiffViewModel Diff { get; }

    /// <summary>True once the folder can't be read. <see cref="Files"/> is then empty, and empty is wrong to say.</summary>
    public bool IsBlocked => BlockReason is not null;

    /// <summary>True while applying to this folder is refused as a whole.</summary>
    public bool HasApplyBlock => ApplyBlockMessage is not null;

    /// <summary>True once the folder provably has no loose files.</summary>
    public bool HasNoFiles => HasLoaded && !IsBlocked && Files.Count == 0;

    /// <summary>How many changed files the user has to choose between.</summary>
    public int ConflictCount => Files.Count(static f => f.Change.Conflict is FolderChangeConflict.Conflict);

    /// <summary>The one-line count of loose files, for the tab's heading.</summary>
    public string SummaryText
    {
        get
        {
            // This gives "1 changed file" for one file and the plural otherwise, zero included ("0
            // changed files").
            var count = Files.Count == 1 ? $"{Files.Count} changed file" : $"{Files.Count} changed files";
            // Only ModifiedOverApplied rows count as changed in the user's folder.
            return ConflictCount > 0 ? $"{count} · {ConflictCount} changed in your folder" : count;
        }
    }

    /// <summary>The folder's display name, for sentences.</summary>
    public string FolderName => Session?.Folder?.DisplayName ?? "your folder";

    /// <summary>Full folder path, shown on Apply confirmations with the display name in parentheses.</summary>
    private string FolderPath => Session?.Folder?.CanonicalPath ?? string.Empty;

    /// The Select-all header's state: checked, unchecked, or indeterminate.
    public bool? SelectAllState
    {
        get
        {
            var any = false;
            var allChecked = false;
            var anyUnchecked = false;

            foreach (var file in Files)
            {
                // Rows that can't be selected are ignored, so they never make the header look
                // partly ticked.
                if (!file.CanSelect)
                {
                    continue;
                }

                any = true;
                if (file.IsChecked)
                {
                    allChecked = true;
                }
                else
                {
                    anyUnchecked = true;
                }
            }

            // A false state is returned when no selectable row is ticked, or when none can be
            // selected at all. For example, 3 selectable rows with 2 ticked give null, 3 ticked
            // give true, and 0 ticked give false.
            if (!any || !allChecked)
            {
                return false;
            }

            return anyUnchecked ? null : true;
        }
    }

    /// The header checkbox is only drawn when there is something to select.
    public bool HasSelectableFiles => Files.Any(static f => f.CanSelect);

    public int SelectedCount => Files.Count(static f => f.IsChecked);

    /// <summary>Ticked forceable conflicts not yet marked to overwrite · the set Force overwrite all means.</summary>
    private IEnumerable<LooseFileRowViewModel> UnforcedConflicts =>
        Files.Where(static f => f.IsChecked && f.CanForce && !f.ForceOverwrite);

    /// <summary>How many the force-all would act on, for its label.</summary>
    public int ForceableConflictCount => UnforcedConflicts.Count();

    public bool HasForceableConflicts => ForceableConflictCount > 0;

    /// <summary>The force-all's own label, saying how many it would mark.</summary>
    public string ForceAllLabel => ForceableConflictCount == 1
        ? "Force overwrite 1 conflict…"
        : $"Force overwrite all {ForceableConflictCount} conflicts…";

    /// <summary>The Apply button's label, saying how many ticked files go to which folder.</summary>
    public string ApplyLabel => SelectedCount == 0
        ? $"Apply files to {FolderName}…"
        : $"Apply {Count(SelectedCount, "file")} to {FolderName}…";

    /// Select or clear every checkbox the user can change. Rows that can't be selected are left
    /// unticked. The set's change notifications are handled once, after the loop, rather than for
    /// every row.
    [RelayCommand]
    private void ToggleSelectAll()
    {
        // Anything short of fully ticked, including the mixed state, ticks everything. Only a
        // fully ticked header clears the rows.
        var check = SelectAllState != true;

        // While this flag is set, row handlers skip their notifications. The one RaiseSelection
        // after the loop replaces one per row.
        _batchingSelection = true;
        try
        {
            foreach (var file in Files)
            {
                // A row that can't be selected is unticked here even when it was ticked before.
                file.IsChecked = check && file.CanSelect;
            }
        }
        finally
        {
            _batchingSelection = false;
        }

        RaiseSelection();
    }

    // Apply. Only files ticked apply; they apply as they are on screen, because the checks say
    // what would be lost and the diff shows it. What is below is this surface's share of it: the
    // preflight that names the folder, the warning, the per-row facts, and the conflicts the user
    // has not chosen on. The apply service re-checks all of it when the write is made, and a
    // folder that changed in between stops that write and both are checked again.

    /// <summary>What checking or applying the files is doing right now.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasApplyProgress))]
    private string? applyProgressText;

    public bool HasApplyProgress => ApplyProgressText is not null;

    public bool CanApply => ApplyHeldBackReason is null;

    public string ApplyTooltip =>
        ApplyHeldBackReason ?? $"Copy the {Count(SelectedCount, "ticked file")} over the originals in {FolderName}";

    /// <summary>The reason Apply is held back right now, or null when the list says apply.</summary>
    private string? ApplyHeldBackReason
    {
        get
        {
            // Running work comes first, so during a check or write the tooltip reads "Applying…"
            // rather than any other reason.
            if (IsCheckingApply || IsApplying)
            {
                return "Applying…";
            }

            if (SessionHoldsApplyBack() is { } wait)
            {
                return wait;
            }

            if (IsBlocked)
            {
                return BlockReason;
            }

            if (HasApplyBlock)
            {
                return ApplyBlockMessage;
            }

            // Zero ticked files is the last reason, and it is the only one that can be cleared by
            // the user's ticks alone.
            return SelectedCount == 0 ? "Tick the files to apply." : null;
        }
    }


    /// <summary>
    /// Why the session's record has to wait before its files can be applied, or null when it doesn't:
    /// the agent may still be writing, another bring-back may be running or unfinished, or the
    /// session may be being removed or prepared.
    /// </summary>
    private string? SessionHoldsApplyBack()
    {
        if (_detached)
        {
            return "This review was closed.";
        }

        if (Session?.IsAgentWorking == true)
        {
            return "Wait for the agent to finish its turn";
        }

        if (Session?.IsApplying == true)
        {
            return "Changes from this session are being brought back. Wait for that to finish.";
        }

        // Recovery is tested before removal and preparation, so only one reason is shown when more
        // than one applies.
        return Session?.NeedsRecovery == true
            ? "Bringing changes back from this session didn't finish. Recover it on its folder's page first."
            : Session?.IsBeingRemoved == true
                ? "This session is being removed."
                : Session?.IsPreparing == true ? "This session is still being prepared." : null;
    }

    /// <summary>
    /// Ticks every forceable conflict among the ticked rows after the same confirmation a single force
    /// row uses, so force-all never runs before its named prompt. Only ticked conflicts
    /// that can be forced are touched, and a cancelled or nothing-to-do click writes nothing.
    /// </summary>
    [RelayCommand]
    private async Task ForceOverwriteAllConflictsAsync()
    {
        var targets = UnforcedConflicts.ToList();
        // Once detached, nothing is prompted. With no targets, nothing is prompted either, so an
        // empty click never opens a dialog.
        if (targets.Count == 0 || _detached)
        {
            return;
        }

        // Own scope: the surface's is fixed at construction, and the prompt lives only for the click.
        using (var scope = _scopeFactory.CreateScope())
        {
            // Without a confirm service nothing is marked. Forcing never happens unprompted.
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is not { } confirm)
            {
                return;
            }

            if (!await confirm.ConfirmForceOverwriteGroupAsync(FolderName, targets.Select(static r => r.DisplayPath).ToList()))
            {
                return;
            }
        }

        // Rows are marked only after a yes. The list was fixed before the prompt, so a row ticked
        // while the dialog was open is not marked.
        foreach (var row in targets)
        {
            row.ForceOverwrite = true;
        }
    }

    /// The set behind the work back to the folder: every ticked file, kept or conflicting.
    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplySelectedAsync()
    {
        // _applyRunning covers the whole run, dialogs included, so a second click during any await
        // returns at once instead of starting a second apply.
        if (_detached || _applyRunning || !CanApply)
        {
            return;
        }

        // CanSelect is tested again so that a row that became unselectable while still ticked is
        // never sent.
        var chosen = Files.Where(static f => f.IsChecked && f.CanSelect).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        _applyRunning = true;
        try
        {
            await RunApplyAsync(chosen);
        }
        finally
        {
            _applyRunning = false;
            RaiseApplyState();
        }
    }

    /// <summary>
    /// The set behind the whole section: check the current files, ask about exactly what would
    /// change, bring what was agreed, then refresh the record.
    /// </summary>
    private async Task RunApplyAsync(IReadOnlyList<LooseFileRowViewModel> rows)
    {
        var folder = FolderName;

        // The check runs before the wait signal is read, so the signal reflects the session as it
        // is after the check's await.
        var (preflight, problem) = await CheckAsync(rows);

        // The wait signal is checked before the folder's state: a file the agent is midway through
        // writing must be reported as the agent still working rather than as changed by you.
        if (SessionHoldsApplyBack() is { } wait)
        {
            if (!_detached)
            {
                await ShowErrorAsync("Can't apply files now", wait);
            }

            return;
        }

        if (preflight is null)
        {
            await ShowErrorAsync(
                "Couldn't check the files",
                problem ?? "Zensavex couldn't check the files. Nothing was changed.");
            return;
        }

        if (preflight.BatchBlock is { } folderBlock)
        {
            ApplyBlockMessage = folderBlock.Message;
            await ShowErrorAsync("Can't apply files", folderBlock.Message);
            return;
        }

        // Items are paired with rows by position below, so a preflight that answered for more or
        // fewer files than were ticked can't be matched up. It is refused before any pairing is
        // tried.
        if (preflight.Items.Count != rows.Count)
        {
            // A row the check didn't cover is a file the user can't be warned about. Write nothing.
            await ShowErrorAsync(
                "Couldn't check the files",
                "Zensavex couldn't check every ticked file. Nothing was changed.");
            return;
        }

        var chosen = new List<Chosen>(rows.Count);
        var forcedOver = 0;
        var unchanged = 0;

        // This relies on the preflight returning its items in the same order as the selections it
        // was given. Row i and item i must be the same file.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var item = preflight.Items[i];
            var verdict = item.Verdict;

            // Files the session side changed, that couldn't be checked, or that can't be brought
            // back are counted rather than skipped quietly. Any one of them stops the whole apply
            // below.
            if (item.UnsupportedReason is not null || verdict.Status is
                    FolderChangeConflict.NotApplicable or FolderChangeConflict.NotChecked
                    or FolderChangeConflict.Blocked)
            {
                unchanged++;
                continue;
            }

            switch (verdict.Status)
            {
                case FolderChangeConflict.Safe:
                    chosen.Add(new Chosen(row, item, Forced: false, Writes: true));
                    break;

                case FolderChangeConflict.Conflict:
                    // A conflict is written only when the user ticked Force overwrite and the
                    // fresh verdict still allows forcing. A forced row whose verdict no longer
                    // allows it counts as unforced.
                    if (row.ForceOverwrite && verdict.CanForce)
                    {
                        chosen.Add(new Chosen(row, item, Forced: true, Writes: true));
                    }
                    else
                    {
                        // This counts conflicts that won't be forced, not files forced over. Any
                        // non-zero count stops the apply.
                        forcedOver++;
                    }

                    break;

                // Every other status still goes into the request, with Writes false. It is left
                // out of the prompt's list and counted on the prompt's last argument instead.
                default:
                    chosen.Add(new Chosen(row, item, Forced: false, Writes: false));
                    break;
            }
        }

        // Nothing is written when even one ticked file is unforced or can't be brought back. The
        // user re-reviews the whole set rather than getting a partial apply.
        if (forcedOver > 0 || unchanged > 0)
        {
            // The list, or its badges, may no longer match these files. Check Loose Files again
            // rather than write from a review that is out of date.
            ReloadRequested?.Invoke(this, EventArgs.Empty);

            // Unforced conflicts are reported ahead of blocked files when both occur, so only one
            // dialog is shown.
            if (forcedOver > 0)
            {
                await ShowErrorAsync("Files changed in your folder", UnforcedConflictText(forcedOver, folder));
            }
            else
            {
                await ShowErrorAsync("Can't apply files", BlockedText(unchanged, folder));
            }

            return;
        }

        // The prompt lists only the files that will be written. Each badge comes from the kind the
        // check just found, and falls back to the row's badge when the check gave no kind.
        var prompt = new LooseFilesApplyPrompt(
            folder,
            FolderPath,
            chosen
                .Where(static c => c.Writes)
                .Select(static c => new LooseApplyPromptItem(
                    c.Item.Kind is { } kind ? LooseApplyFacts.BadgeFor(kind) : c.Row.KindBadge,
                    c.Row.DisplayPath, EffectOf(c.Item), c.Forced))
                .ToList(),
            chosen.Count(static c => !c.Writes));

        // Scoped to the dialog: the surface's scope is fixed at construction.
        using (var scope = _scopeFactory.CreateScope())
        {
            // Without a confirm service the apply stops here, before anything is written.
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is not { } confirm)
            {
                return;
            }

            if (!await confirm.ConfirmApplyLooseFilesAsync(prompt))
            {
                return;
            }
        }

        // The wait signal is re-read here, after the dialog: work on the session may have started
        // while the dialog was open.
        if (SessionHoldsApplyBack() is { } waitAfter)
        {
            if (!_detached)
            {
                await ShowErrorAsync("Can't apply files now", waitAfter);
            }

            return;
        }

        var request = new LooseApplyRequest(
            _sessionId,
            chosen
                .Select(c => new LooseApplyRequestItem(
                    new LooseApplySelection(c.Row.RelativePath, c.Row.OriginalPath, c.Item.Session),
                    c.Item.Verdict.Status,
                    c.Forced,
                    c.Item.Kind))
                .ToList());

        LooseApplyResult? result = null;
        string? failure = null;

        IsApplying = true;
        ApplyProgressText = "Applying…";

        // Once this method finishes, only this progress's callback can still be queued; a
        // last-instant report then must not put its text back, so the gate closes before the
        // view is reset.
        var progressGate = new object();
        // Progress posts its callback to the captured context, so a report can still arrive after
        // ApplyAsync has returned. This flag is what stops it.
        var reporting = true;

        var progress = new Progress<LooseApplyProgress>(p =>
        {
            lock (progressGate)
            {
                // IsApplying and _detached are also checked, so a late report never brings the
                // progress text back once the view has been reset or closed.
                if (reporting && IsApplying && !_detached)
                {
                    ApplyProgressText = ProgressText(p);
                }
            }
        });

        try
        {
            using var scope = _scopeFactory.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>()
                .ApplyAsync(request, progress);
        }
        catch (Exception ex)
        {
            // The exception's message is kept for the dialog, and the result stays null.
            AppLogger.Warning(ex, "Applying the loose files of folder session {SessionId} failed", _sessionId);
            failure = ex.Message;
        }
        finally
        {
            // Closing the gate together with the reset keeps any later report from changing the text.
            lock (progressGate)
            {
                reporting = false;
                IsApplying = false;
                ApplyProgressText = null;
            }
        }

        // A reload is requested on every outcome, failure included, because even a rolled-back or
        // half-finished write may have changed the session's record.
        ReloadRequested?.Invoke(this, EventArgs.Empty);

        if (result is null)
        {
            await ShowErrorAsync(
                "Couldn't apply the files",
                failure ?? "Something went wrong. Nothing was changed.");
            return;
        }

        switch (result.Outcome)
        {
            case LooseApplyOutcome.Applied:
                // Only a full Applied result clears the ticks. Stopped, rolled back or unfinished
                // applies leave the selection so the user can try again.
                foreach (var (row, _, _, _) in chosen)
                {
                    row.IsChecked = false;
                }

                // The files that were actually brought back, counted the way the table counts its
                // Done rows — re-applying what the folder already said is a done file too.
                var applied = result.Applied + result.AlreadyApplied;

                // If the service reports zero, the toast falls back to the number of chosen rows.
                // For example, 0 applied plus 0 already applied over 3 chosen rows reads "Applied
                // 3 files".
                Toasts?.Show($"Applied {Count(applied > 0 ? applied : chosen.Count, "file")} to {folder}");
                break;

            // Stopped means nothing was written. StoppedText prefers the folder's refusal, then
            // the number of files that changed since the prompt was confirmed, then the service's
            // own message.
            case LooseApplyOutcome.StoppedBeforeWriting:
                await ShowErrorAsync("Nothing was changed", StoppedText(result));
                break;

            case LooseApplyOutcome.RolledBack:
                await ShowErrorAsync(
                    "Couldn't apply the files",
                    string.IsNullOrEmpty(result.FailureMessage)
                        ? $"{folder} is as it was: Zensavex put back every file it had changed."
                        : result.FailureMessage);
                break;

            case LooseApplyOutcome.NeedsRecovery:
                await ShowErrorAsync(
                    "Applying didn't finish",
                    $"Zensavex couldn't finish applying the files or undo it, so {folder} may be partly updated. " +
                    $"Backups of everything it replaced are kept. Open {folder}'s page to finish applying or roll back.");
                break;
        }
    }

    /// <summary>Checks the files as they are now, and says why it couldn't where it can't.</summary>
    private async Task<(LooseApplyPreflight? Preflight, string? Problem)> CheckAsync(
        IReadOnlyList<LooseFileRowViewModel> rows)
    {
        IsCheckingApply = true;
        ApplyProgressText = "Checking the files…";

        try
        {
            // Selections go out with no session value here. The session value the check returns is
            // what the apply request carries later.
            using var scope = _scopeFactory.CreateScope();

            var selections = rows
                .Select(r => new LooseApplySelection(r.RelativePath, r.OriginalPath, null))
                .ToList();

            var preflight = await scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>()
                .PreflightAsync(_sessionId, selections, LooseHashing.Always);

            return (preflight, null);
        }
        catch (Exception ex)
        {
            AppLogger.Warning(ex, "Checking the loose files of folder session {SessionId} before applying them failed", _sessionId);
            return (null, ex.Message);
        }
        finally
        {
            // The flag and the text are reset in finally, so a failed check can't leave Apply held
            // back as "Applying…".
            IsCheckingApply = false;
            ApplyProgressText = null;
        }
    }

    /// <summary>
    /// Deletes and renames win over content. Otherwise a file the folder still has becomes Modify.
    /// A null SourceNow counts the same as absent and gives Create.
    /// </summary>
    private static LooseApplyEffect EffectOf(LooseApplyPreflightItem item) => (item.Kind, item.SourceNow?.IsAbsent == false) switch
    {
        (FolderChangeKind.Delete, _) => LooseApplyEffect.Delete,
        (FolderChangeKind.Rename, _) => LooseApplyEffect.Rename,
        (_, true) => LooseApplyEffect.Replace,
        _ => LooseApplyEffect.Create,
    };

    private static string ProgressText(LooseApplyProgress progress) => progress.Phase switch
    {
        LooseApplyPhase.Checking => "Checking the files…",
        LooseApplyPhase.SavingRecoveryCopies => $"Saving backups {progress.Done} of {progress.Total}…",
        LooseApplyPhase.Writing => $"Applying {progress.Done} of {progress.Total}…",
        LooseApplyPhase.RollingBack => "Putting back what was written…",
        _ => "Applying…",
    };

    internal static string UnforcedConflictText(int count, string folder) =>
        count == 1
            ? $"1 of the ticked files changed in {folder} after the session started. Review it, then tick Force " +
              "overwrite to replace it, or untick it to leave it as it is. Nothing was changed."
            : $"{count} of the ticked files changed in {folder} after the session started. Review them, then tick Force " +
              "overwrite to replace them, or untick them to leave them as they are. Nothing was changed.";

    internal static string BlockedText(int count, string folder) =>
        count == 1
            ? $"1 of the ticked files can't be brought back to {folder} as it is now. Its badge says why. Nothing was changed."
            : $"{count} of the ticked files can't be brought back to {folder} as they are now. Their badges say why. Nothing was changed.";

    private static string StoppedText(LooseApplyResult result)
    {
        if (result.BatchBlock is { } block)
        {
            return block.Message;
        }

        var changed = result.Unexpected.Count;
        return changed > 0
            ? changed == 1
                ? "1 file changed since you confirmed. Review it, then apply again."
                : $"{changed} files changed since you confirmed. Review them, then apply again."
            : result.FailureMessage ?? "Zensavex stopped before writing anything. Review the files, then apply again.";
    }

    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            if (scope.ServiceProvider.GetService<IDialogService>() is { } dialog)
            {
                await dialog.ShowDialogAsync(new ErrorDialogViewModel(title, message));
            }
            else
            {
                // With no dialog service, the message still reaches the user through ErrorMessage.
                ErrorMessage = message;
            }
        }
        catch (Exception ex)
        {
            // The message still has to reach the user when the dialog can't be shown.
            AppLogger.Warning(ex, "Showing an error about the loose files of folder session {SessionId} failed", _sessionId);
            ErrorMessage = message;
        }
    }

    internal void Apply(FolderChangeGroup group, LooseBatchBlock? batchBlock)
    {
        // The block reason is set on every update, so a folder that can be read again clears it.
        BlockReason = group.Health is FolderGroupHealth.Blocked
            ? group.BlockedReason ?? "Zensavex can't read this session's loose files. Your folder is unchanged."
            : null;
        // "Applying the work back to the folder" · each group update carries the folder's current
        // refusal, or none.
        ApplyBlockMessage = batchBlock?.Message;

        // Key-based, not index-based: a reorder or reconcile must repair identity through the table's
        // move/remove/insert operations rather than block-copy positions. A row that disappeared and
        // later returned with the same key is a different identity, so its selection and force choice
        // belong to the earlier identity and are not resurrected.
        var existing = Files.ToDictionary(static f => f.Key);
        var desired = new List<LooseFileRowViewModel>(group.Changes.Count);
        var changedSelected = false;

        foreach (var change in group.Changes)
        {
            // An existing row is updated in place, so its tick and force choice survive a new
            // snapshot of the same file.
            if (existing.TryGetValue(change.Key, out var row))
            {
                if (row.Update(change) && ReferenceEquals(row, SelectedFile))
                {
                    changedSelected = true;
                }
            }
            else
            {
                // New identity.
                row = new LooseFileRowViewModel(change);
            }

            desired.Add(row);
        }

        // Files is brought into line with desired through moves, removals and inserts.
        // OnFilesChanged then keeps the row subscriptions in step.
        NodeReconciler.ReconcileByKey(Files, desired, static r => r.Key);

        // A selected file that is gone is cleared, which also clears the diff through
        // OnSelectedFileChanged. Only a surviving, changed selection reloads the diff.
        if (SelectedFile is { } sel && !Files.Contains(sel))
        {
            SelectedFile = null;
        }
        else if (changedSelected)
        {
            // The selected file changed in place; refresh the diff once for the selected change
            // rather than once per group update.
            Diff.ReloadAsync();
        }

        HasLoaded = true;
        RaiseCounts();
    }


    /// <summary>The view went away: stop watching the session and hold every apply back.</summary>
    internal void Detach()
    {
        // Once detached, the ticks stay as they are, but SessionHoldsApplyBack refuses every apply
        // from now on.
        _detached = true;
        if (Session is not null)
        {
            Session.PropertyChanged -= OnSessionPropertyChanged;
        }
    }

    private void OnFilesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The table's move and reset operations can re-Add the same row instance, and release it when
        // the snapshot no longer names it, so the HashSet is the source of truth for which rows are
        // watched — a plain Add/Remove of the item indexes can't keep that straight.
        switch (e.Action)
        {
            // A Reset carries no OldItems, so every watched row is unsubscribed and the current
            // Files are watched again.
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                foreach (var row in _watched)
                {
                    row.PropertyChanged -= OnRowPropertyChanged;
                }
                _watched.Clear();
                foreach (var row in Files)
                {
                    Watch(row);
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                // A move neither adds nor removes rows, so the subscriptions stay as they are.
                break;

            default:
                if (e.OldItems is not null)
                {
                    foreach (LooseFileRowViewModel row in e.OldItems)
                    {
                        // A row is unsubscribed only when it was watched. Together with Watch,
                        // this keeps each row subscribed at most once, even when the table re-adds
                        // the same instance.
                        if (_watched.Remove(row))
                        {
                            row.PropertyChanged -= OnRowPropertyChanged;
                        }
                    }
                }

                if (e.NewItems is not null)
                {
                    foreach (LooseFileRowViewModel row in e.NewItems)
                    {
                        Watch(row);
                    }
                }

                break;
        }

        RaiseCounts();
    }

    private void Watch(LooseFileRowViewModel row)
    {
        if (_watched.Add(row))
        {
            row.PropertyChanged += OnRowPropertyChanged;
        }
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This is set only during ToggleSelectAll, which raises once when it ends.
        if (_batchingSelection)
        {
            return;
        }

        if (e.PropertyName is nameof(LooseFileRowViewModel.IsChecked)
            or nameof(LooseFileRowViewModel.ForceOverwrite) or nameof(LooseFileRowViewModel.Change))
        {
            RaiseSelection();
        }
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any of these can change whether Apply is held back, and Folder changes the name shown in
        // the labels.
        if (e.PropertyName is nameof(FolderSessionNodeViewModel.IsAgentWorking)
            or nameof(FolderSessionNodeViewModel.IsApplying) or nameof(FolderSessionNodeViewModel.NeedsRecovery)
            or nameof(FolderSessionNodeViewModel.IsBeingRemoved)
            or nameof(FolderSessionNodeViewModel.IsPreparing) or nameof(FolderSessionNodeViewModel.Folder))
        {
            OnPropertyChanged(nameof(FolderName));
            OnPropertyChanged(nameof(ApplyLabel));
            OnPropertyChanged(nameof(ForceAllLabel));
            RaiseApplyState();
        }
    }

    partial void OnSelectedFileChanged(LooseFileRowViewModel? value)
    {
        Diff.LoadAsync(value);
    }

    partial void OnBlockReasonChanged(string? value)
    {
        RaiseApplyState();
    }

    partial void OnApplyBlockMessageChanged(string? value)
    {
        RaiseApplyState();
    }

    partial void OnIsCheckingApplyChanged(bool value)
    {
        RaiseApplyState();
    }

    partial void OnIsApplyingChanged(bool value)
    {
        RaiseApplyState();
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(HasNoFiles));
        OnPropertyChanged(nameof(ConflictCount));
        OnPropertyChanged(nameof(SummaryText));
        RaiseSelection();
    }

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(SelectAllState));
        OnPropertyChanged(nameof(HasSelectableFiles));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ForceableConflictCount));
        OnPropertyChanged(nameof(HasForceableConflicts));
        OnPropertyChanged(nameof(ForceAllLabel));
        OnPropertyChanged(nameof(ApplyLabel));
        RaiseApplyState();
    }

    private void RaiseApplyState()
    {
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(ApplyTooltip));
        ApplySelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The plural only adds "s". For example, 1 gives "1 file" and 0 gives "0 files".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    /// A chosen row as the apply call takes it, plus whether it is being forced over.
    private sealed record Chosen(LooseFileRowViewModel Row, LooseApplyPreflightItem Item, bool Forced, bool Writes);
}
