using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.CodeHosts;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.Onboarding;
using Zensavex.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// The project list: find local work on this computer, choose a folder, or clone a repository, and either take the first
/// one (setup) or keep adding until the dialog closes (Add more projects).
/// </summary>
/// <remarks>
/// Checks run on two lanes: the list's rows share <see cref="ListCheckSlots"/> slots, and a folder chosen through the
/// picker has a slot of its own, so Choose folder… still answers while the list is checking.
/// </remarks>
public sealed partial class OnboardingProjectViewModel : OnboardingScreenViewModel
{
    /// <summary>How long a check is waited on before the row says so.</summary>
    internal static readonly TimeSpan DefaultStuckAfter = TimeSpan.FromSeconds(8);

    /// <summary>Checks that may run at once on the list's lane.</summary>
    internal const int ListCheckSlots = 2;

    /// <summary>The sentence at the point of the find button.</summary>
    public const string FindDisclosure =
        "Looks at the folders you’ve used with Claude Code and Codex on this computer — folder names and dates only, not your prompts. Nothing is uploaded.";

    /// <summary>The title of the zero-result card.</summary>
    public const string NothingFoundTitle = "Zensavex couldn’t find recent projects";

    /// <summary>The body of the zero-result card.</summary>
    public const string NothingFoundText =
        "Claude Code and Codex history on this computer lists no project folders, or Zensavex couldn’t read all of it. Choose a folder or clone a repository instead.";

    /// <summary>The effect line shown when continuing adds a repository.</summary>
    public const string FetchSentence =
        "Zensavex keeps added repositories up to date with git fetch every few minutes; your branches and files are never changed.";

    /// <summary>The effect line shown when continuing adds a plain folder.</summary>
    public const string FolderSentence =
        "Agents work right in it, as they would in a terminal there: their edits change its files.";

    /// <summary>The footer hint while nothing is being checked.</summary>
    public const string ChecklistHint = "The Getting started checklist keeps your place.";

    /// <summary>The footer hint while the selected row is checking.</summary>
    public const string CheckingHint = "Zensavex checks only the folder you pick. Choose a folder… still works meanwhile.";

    /// <summary>The banner over the locked list.</summary>
    public const string StuckTitle = "Zensavex is still waiting on a slow or network drive";

    /// <summary>How the chooser's folder is named in the stuck banner.</summary>
    public const string ChosenFolderName = "the folder you chose";

    /// <summary>The sentence beside the start-without-a-project choice.</summary>
    public const string NoProjectSentence = "Start without a project — ask a question, draft a script.";

    /// <summary>
    /// This prefix marks a folder refusal that a retry will not change; IsRetryable matches it
    /// ordinally.
    /// </summary>
    private const string ProbeRefusalLead = "The selected folder is ";

    private readonly IServiceScopeFactory _scopes;
    private readonly IFolderPicker _folderPicker;
    private readonly IDialogService _dialogs;
    private readonly IFilesystemOpener _opener;
    private readonly Func<Task> _refreshHostAsync;
    private readonly bool _canStartWithoutProject;

    /// <summary>
    /// This is the setup pick counter. A check is the latest only while its number equals this
    /// value, so every increment retires older checks.
    /// </summary>
    private long _latestPickSeq;
    private CancellationTokenSource? _pickCancellation;
    /// <summary>
    /// This lane is shared by the list's rows and starts with all ListCheckSlots free.
    /// </summary>
    private readonly SemaphoreSlim _listSlots = new(ListCheckSlots, ListCheckSlots);
    /// <summary>
    /// This is the chooser's own single slot, kept apart so Choose folder… is never queued behind
    /// list rows.
    /// </summary>
    private readonly SemaphoreSlim _chooserSlot = new(1, 1);
    /// <summary>
    /// Checks add and remove themselves from continuations that may run off the UI thread, so the
    /// list is only touched under this lock.
    /// </summary>
    private readonly object _checksLock = new();
    private readonly List<ActiveCheck> _activeChecks = new();
    /// <summary>
    /// This is the row that last took keyboard focus. It is cleared once the row leaves the list.
    /// </summary>
    private OnboardingProjectRowViewModel? _tabStopRow;
    /// <summary>
    /// True while the page itself changes a selection or tick. The row handlers then ignore the
    /// change.
    /// </summary>
    private bool _settingRows;
    /// <summary>
    /// Set by each Find so NothingFound reflects the last scan only.
    /// </summary>
    private int _lastFindCount;
    private AddRepositoryDialogViewModel? _openAddDialog;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FindRecentCommand))]
    private bool isFinding;

    [ObservableProperty]
    private bool hasSearched;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStillReading))]
    private string? stillReadingText;

    [ObservableProperty]
    private OnboardingProjectRowViewModel? selectedRow;

    [ObservableProperty]
    private bool isAdding;

    [ObservableProperty]
    private string? addError;

    [ObservableProperty]
    private bool addErrorRetryable;

    [ObservableProperty]
    private string? addErrorName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? notice;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(CloneCommand),
        nameof(RetryCloneCommand),
        nameof(EditCloneCommand),
        nameof(RetryCloneAddCommand),
        nameof(NoProjectCommand),
        nameof(CloneFromHostCommand),
        nameof(UseExistingRepositoryCommand),
        nameof(CloneAnyCommand))]
    private OnboardingCloneState cloneState;

    [ObservableProperty]
    private CloneRepositoryRequest? cloneRequest;

    [ObservableProperty]
    private string? cloneError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCloneAddCommand), nameof(ContinueCommand), nameof(NoProjectCommand))]
    private bool isRetryingCloneAdd;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChooseFolderCommand))]
    private bool isChooserSlotBusy;

    [ObservableProperty]
    private bool allSlotsStuck;

    [ObservableProperty]
    private string? stuckNames;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BulkSummaryText), nameof(HasBulkSummary), nameof(BulkAddedText), nameof(ShowListHeaderRow))]
    private int addedThisTimeCount;

    [ObservableProperty]
    private RemoteRepositoryPickerViewModel? picker;

    /// <summary>The clock the stuck timer runs on; tests can substitute it.</summary>
    internal TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>How long a check is waited on before it reads as stuck.</summary>
    internal TimeSpan StuckAfter { get; init; } = DefaultStuckAfter;

    // Once a check reads as stuck, its elapsed time is refreshed this often until it ends.
    internal TimeSpan StuckTick { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>The user's home folder, used to expand and shorten paths.</summary>
    internal string HomeDirectory { get; init; } = UserHome();

    /// <summary>Whether this dialog is shown on macOS.</summary>
    internal bool IsMac { get; init; } = OperatingSystem.IsMacOS();

    /// <summary>How a directory's existence is tested; tests can substitute it.</summary>
    internal Func<string, bool> DirectoryExists { get; init; } = Directory.Exists;

    /// <summary>The list, in the order the rows carry while their checks catch up.</summary>
    public ObservableCollection<OnboardingProjectRowViewModel> Rows { get; } = new();

    /// <summary>Completes once the code-host detail this page came on with has settled.</summary>
    internal Task ActivationTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Launches the page. <paramref name="refreshHostAsync"/> refreshes the sidebar/content once a project joins Zensavex.
    /// <paramref name="codeHostChoice"/> is read when the page activates, never here.
    /// </summary>
    internal OnboardingProjectViewModel(
        OnboardingDialogMode mode,
        IServiceScopeFactory scopes,
        IFolderPicker folderPicker,
        IDialogService dialogs,
        IFilesystemOpener opener,
        Func<Task> refreshHostAsync,
        bool canStartWithoutProject,
        Func<CodeHostChoice>? codeHostChoice = null)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentNullException.ThrowIfNull(folderPicker);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(refreshHostAsync);

        Mode = mode;
        _scopes = scopes;
        _folderPicker = folderPicker;
        _dialogs = dialogs;
        _opener = opener;
        _refreshHostAsync = refreshHostAsync;
        _canStartWithoutProject = canStartWithoutProject;
        // Without a choice function the page reads the default choice each time it activates.
        _codeHostChoice = codeHostChoice ?? (() => CodeHostChoice.Default);
        // Every change to Rows moves the tab stop and refreshes the derived properties.
        Rows.CollectionChanged += OnRowsChanged;
    }

    /// <summary>Why this page is open.</summary>
    public OnboardingDialogMode Mode { get; }

    /// <summary>True during first run; false when adding more projects.</summary>
    public bool IsSetupMode => Mode != OnboardingDialogMode.AddProjects;

    /// <summary>True when several rows can be ticked and added together.</summary>
    public bool IsMultiSelect => Mode == OnboardingDialogMode.AddProjects;

    /// <summary>The page title.</summary>
    public string Title => IsSetupMode ? "Pick a project to start with" : "Add more projects";

    /// <summary>The line under the title.</summary>
    public string Subtitle
    {
        get
        {
            if (!IsMultiSelect)
            {
                // Once a Find has run or anything is listed, the subtitle drops the note about
                // what is read.
                if (!ShowWaysIn || HasSearched)
                {
                    return "Your first agent works in it.";
                }

                return ShowRepositoryPanel
                    ? "Your first agent works in it. Zensavex checks local folders and agent history only when you choose them."
                    : "Your first agent works in it. Nothing is read until you choose one of these.";
            }

            return "Tick the ones you want in Zensavex. Each folder is checked when you tick it.";
        }
    }

    /// <summary>The way-in cards are the resting state until a row or a clone card exists.</summary>
    public bool ShowWaysIn => Rows.Count == 0 && CloneState == OnboardingCloneState.None;

    /// <summary>The toolbar appears as soon as there is something to act on.</summary>
    public bool ShowToolbar => !ShowWaysIn;

    /// <summary>Find ran and found nothing.</summary>
    public bool NothingFound => HasSearched && _lastFindCount == 0;

    /// <summary>The Find panel on the way-in area.</summary>
    public bool ShowFindPanel => ShowWaysIn && !NothingFound;

    /// <summary>The zero-result card, replacing the Find panel.</summary>
    public bool ShowNothingFound => ShowWaysIn && NothingFound;

    /// <summary>Whether some agent history was still unread.</summary>
    public bool HasStillReading => !string.IsNullOrEmpty(StillReadingText);

    /// <summary>Whether a transient note is shown.</summary>
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>First open only, where starting without a project is allowed.</summary>
    public bool ShowNoProject => _canStartWithoutProject && IsSetupMode;

    /// <summary>Rows that came from agent history.</summary>
    public int HistoryRowCount => Rows.Count(r => r.FromHistory);

    /// <summary>The list header shows once history rows exist.</summary>
    public bool ShowListHeader => HistoryRowCount > 0;

    /// <summary>The count row shows when either the source header or the bulk summary does.</summary>
    public bool ShowListHeaderRow => ShowListHeader || HasBulkSummary;

    /// <summary>Setup's source header.</summary>
    public bool ShowSetupListSource => IsSetupMode && ShowListHeader;

    /// <summary>Setup's rows.</summary>
    public bool ShowSetupRows => IsSetupMode && Rows.Count > 0;

    /// <summary>Add more projects' rows.</summary>
    public bool ShowBulkRows => IsMultiSelect && Rows.Count > 0;

    /// <summary>The count of history rows, in the singular when there is exactly one.</summary>
    public string ListCountText => HistoryRowCount == 1
        ? "1 recent project"
        : $"{HistoryRowCount} recent projects";

    /// <summary>Setup only: prompts a pick while history rows are listed and none is selected.</summary>
    public bool ShowPickHint => IsSetupMode && SelectedRow is null && HistoryRowCount > 0;

    /// <summary>True while a chosen row could not be added; <see cref="AddErrorRetryable"/> says whether retry can help.</summary>
    public bool HasAddError => AddError is not null;

    /// <summary>The message of the last add failure, with what to do about a retryable one.</summary>
    public string? AddErrorText => AddError is null
        ? null
        : AddErrorRetryable
            ? AddError + " Your pick and its check are kept: Retry only adds the same folder again."
            : AddError;

    /// <summary>The title of the add failure card.</summary>
    public string AddErrorTitle => "Couldn’t add " + (AddErrorName ?? "it") + ".";

    /// <summary>The banner over the locked rows once every slot is stuck.</summary>
    public bool ShowStuckBanner => AllSlotsStuck;

    /// <summary>Names the stuck checks.</summary>
    public string? StuckText => StuckNames is null
        ? null
        : StuckNames + " haven’t answered, so Zensavex can’t check another folder yet.";

    /// <summary>Whether the clone card takes the way-in area.</summary>
    public bool HasCloneCard => CloneState != OnboardingCloneState.None;

    /// <summary>Clone in flight.</summary>
    public bool IsCloneRunning => CloneState == OnboardingCloneState.Running;

    /// <summary>Clone failed.</summary>
    public bool IsCloneFailed => CloneState == OnboardingCloneState.Failed;

    /// <summary>Cloned but not added, so the primary action is retry.</summary>
    public bool IsClonedNotAdded => CloneState == OnboardingCloneState.ClonedNotAdded;

    /// <summary>The name of the repository being cloned.</summary>
    public string? CloneName => CloneRequest?.Name.Trim();

    /// <summary>Card title, or empty when no clone card is shown.</summary>
    public string CloneTitle => CloneState switch
    {
        OnboardingCloneState.Running => "Cloning " + CloneName,
        OnboardingCloneState.Failed => "Couldn’t clone " + CloneName,
        OnboardingCloneState.ClonedNotAdded => "Cloned " + CloneName + ". Zensavex couldn’t add it.",
        _ => ""
    };

    /// <summary>Why a failed clone left nothing here.</summary>
    public string CloneReason => CloneState switch
    {
        OnboardingCloneState.Failed => "Nothing was added, and your request is kept.",
        OnboardingCloneState.ClonedNotAdded => CloneName + " isn’t in your projects yet. The download is kept.",
        _ => ""
    };

    /// <summary>The repository address and destination in the request line.</summary>
    public string? CloneLine
    {
        get
        {
            var request = CloneRequest;
            if (request is null)
            {
                return null;
            }

            var destination = CloneDestination;
            // The line is null until a request exists. The destination is shortened against the
            // home folder for display.
            return destination is null ? null : request.Url + " → " + OnboardingProjectText.DisplayPath(destination, HomeDirectory);
        }
    }

    /// <summary>What to do while the running state shows.</summary>
    public string CloneRunningHint => "Once Zensavex adds " + CloneName + ", you can continue.";

    /// <summary>The main action while the download exists but was not added.</summary>
    public string CloneRetryAddText => "Retry adding " + CloneName;

    /// <summary>The card's reveal action, without the ellipsis.</summary>
    public string ShowInFileManagerText => FileManagerLabels.ShowInFileManager.TrimEnd('…');

    /// <summary>Where the clone goes, while a request exists.</summary>
    internal string? CloneDestination
    {
        get
        {
            var request = CloneRequest;
            return request is null
                ? null
                : Path.Combine(FullPath(request.ParentDirectory), request.Name.Trim());
        }
    }

    /// <summary>Whether the footer's primary button shows.</summary>
    public bool ShowPrimary => IsMultiSelect || !ShowWaysIn;

    /// <summary>The footer's primary button label.</summary>
    public string PrimaryText => IsMultiSelect ? BulkPrimaryText : SetupPrimaryText;

    /// <summary>Whether the primary action is a retry of a failed add.</summary>
    public bool IsRetryPrimary => IsMultiSelect
        ? PendingBulkRows().Count == 0 && RetryableBulkRows().Count > 0
        : HasAddError && AddErrorRetryable;

    /// <summary>What continuing will do: a repository line, a folder line, or nothing.</summary>
    public string? EffectLine
    {
        get
        {
            if (IsMultiSelect)
            {
                return FetchSentence;
            }

            var row = SelectedRow;
            // A non-retryable failure hides the effect line, since continuing cannot add the row.
            if (row is null || (HasAddError && !AddErrorRetryable))
            {
                return null;
            }

            if (row.WillAddRepository)
            {
                return FetchSentence;
            }

            return row.WillAddFolder ? FolderSentence : null;
        }
    }

    public bool HasEffectLine => EffectLine is not null;

    public bool ShowFetchLine => EffectLine == FetchSentence;

    public bool ShowFolderLine => EffectLine == FolderSentence;

    /// <summary>Setup's footer hint when there is no effect line.</summary>
    public string? FooterHint
    {
        get
        {
            if (!IsSetupMode || EffectLine is not null)
            {
                return null;
            }

            var row = SelectedRow;
            // The checking hint claims Choose folder… still works, so it shows only while the
            // chooser's slot is free.
            return row is not null && row.State == OnboardingProjectRowState.Checking && !IsChooserSlotBusy
                ? CheckingHint
                : ChecklistHint;
        }
    }

    public bool ShowFooterHint => FooterHint is not null;

    /// <summary>The secondary footer button label.</summary>
    public string FinishLaterText => IsSetupMode ? "Finish later" : "Done";

    /// <summary>The tally of what Add more projects did, or null before anything was added or failed.</summary>
    public string? BulkSummaryText
    {
        get
        {
            var failed = BulkFailedCount;
            if (!IsMultiSelect || (AddedThisTimeCount == 0 && failed == 0))
            {
                return null;
            }

            // For example, with 2 added and 1 failed, this reads "2 added this time · 1 failed".
            return failed != 0 ? BulkAddedText + " · " + BulkFailedText : BulkAddedText;
        }
    }

    public bool HasBulkSummary => BulkSummaryText is not null;

    public string BulkAddedText => $"{AddedThisTimeCount} added this time";

    public int BulkFailedCount => Rows.Count(r => r.HasAddError);

    public bool HasBulkFailed => BulkFailedCount > 0;

    public string BulkFailedText => $"{BulkFailedCount} failed";

    private string SetupPrimaryText
    {
        get
        {
            var row = SelectedRow;
            if (row is null)
            {
                return "Continue";
            }

            if (HasAddError && AddErrorRetryable)
            {
                return "Retry adding " + (AddErrorName ?? row.TargetName);
            }

            if (row.KnownTarget is not null)
            {
                return "Continue";
            }

            if (row.WillAddRepository)
            {
                return "Add " + row.TargetName + " and continue";
            }

            return row.WillAddFolder ? "Add folder and continue" : "Continue";
        }
    }

    private string BulkPrimaryText
    {
        get
        {
            var pending = PendingBulkRows().Count;
            if (pending > 0)
            {
                // Rows that have failed are left out of this count; they are offered as Retry only
                // once none is left.
                return pending == 1 ? "Add 1 project" : $"Add {pending} projects";
            }

            var retryable = RetryableBulkRows().Count;
            return retryable > 0 ? $"Retry {retryable}" : "Add projects";
        }
    }

    // ----- code host -----------------------------------------------------------------------------

    /// <summary>The code-host choice, read when the page activates.</summary>
    private readonly Func<CodeHostChoice> _codeHostChoice;

    private CancellationTokenSource? _accountsRead;
    private CodeHostAccountsRead _codeHostAccounts = CodeHostAccountsRead.None;
    private CodeHostChoice? _pickerChoice;

    /// <summary>Loads the code-host accounts and, when they offer one, the repository picker.</summary>
    public override Task ActivateAsync()
    {
        // ActivationTask is kept so callers can await the activation that is currently in flight.
        return ActivationTask = ActivateCodeHostAsync();
    }

    /// <summary>Lets go of the picker's pending requests when the page goes.</summary>
    public override void Deactivate()
    {
        _accountsRead?.Cancel();
        _accountsRead = null;
        Picker?.Deactivate();
    }

    /// <summary>
    /// One accounts read at a time: a new activation abandons the previous one, and a picker still holding the same
    /// choice without an accounts error is reactivated rather than rebuilt.
    /// </summary>
    private async Task ActivateCodeHostAsync()
    {
        var choice = _codeHostChoice();

        // No host, so no picker.
        if (choice is CodeHostChoice.LocalOnly)
        {
            SetPicker(null, choice);
            return;
        }

        var current = Picker;
        // A picker built for the same choice and without an accounts error is reused. Its state
        // and selection survive a reactivation.
        if (current is not null && Equals(_pickerChoice, choice) && !current.HasAccountsError)
        {
            await current.ActivateAsync();
            return;
        }

        // A newer activation cancels the older accounts read, so only the latest read sets
        // _codeHostAccounts.
        _accountsRead?.Cancel();
        var cts = _accountsRead = new CancellationTokenSource();

        CodeHostAccountsRead accounts;
        try
        {
            accounts = await CodeHostAccountsRead.ReadAsync(_scopes, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A newer activation's read is the one that counts.
            return;
        }

        // A read that finished without throwing may still belong to an abandoned activation. It is
        // dropped here.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        _codeHostAccounts = accounts;

        if (!accounts.OffersPicker)
        {
            SetPicker(null, choice);
            return;
        }

        var picker = new RemoteRepositoryPickerViewModel(
            _scopes,
            accounts,
            (choice as CodeHostChoice.Account)?.AccountId);

        var parent = DefaultCloneParent();
        // With no home folder the picker keeps its own parent directory.
        if (!string.IsNullOrEmpty(parent))
        {
            picker.ParentDirectory = parent;
        }

        SetPicker(picker, choice);
        await picker.ActivateAsync();
    }

    /// <summary>Swaps the picker, moving the change handler from the previous one to the new one.</summary>
    private void SetPicker(RemoteRepositoryPickerViewModel? picker, CodeHostChoice choice)
    {
        // The previous picker is deactivated and unsubscribed first, so its late property changes
        // cannot reach this page.
        if (Picker is { } previous)
        {
            previous.Deactivate();
            previous.PropertyChanged -= OnPickerChanged;
        }

        _pickerChoice = choice;
        Picker = picker;
        if (picker is not null)
        {
            picker.PropertyChanged += OnPickerChanged;
        }

        RaiseCodeHost();
    }

    /// <summary>Whether the repository picker panel shows in the way-in area.</summary>
    public bool ShowRepositoryPanel => Picker is not null && ShowWaysIn;

    /// <summary>The toolbar's clone button label.</summary>
    public string ToolbarCloneText => Picker is null ? "Clone from URL…" : "Clone…";

    /// <summary>Setup only: the picked repository is already in Zensavex.</summary>
    public bool ShowUseExisting => (Picker?.SelectedIsInZensavex ?? false) && IsSetupMode;

    /// <summary>The clone action, hidden while <see cref="ShowUseExisting"/> shows.</summary>
    public bool ShowCloneFromHost => !ShowUseExisting;

    private void OnPickerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RemoteRepositoryPickerViewModel.CanClone)
            or nameof(RemoteRepositoryPickerViewModel.SelectedIsInZensavex)
            or nameof(RemoteRepositoryPickerViewModel.CanOpenExisting)
            or nameof(RemoteRepositoryPickerViewModel.SelectedRow))
        {
            RaiseCodeHost();
        }
    }

    /// <summary>Notifies the properties and commands that depend on the picker.</summary>
    private void RaiseCodeHost()
    {
        OnPropertyChanged(nameof(ShowRepositoryPanel));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(ToolbarCloneText));
        OnPropertyChanged(nameof(ShowUseExisting));
        OnPropertyChanged(nameof(ShowCloneFromHost));
        CloneFromHostCommand.NotifyCanExecuteChanged();
        UseExistingRepositoryCommand.NotifyCanExecuteChanged();
    }

    private bool CanCloneFromHost() => Picker is { CanClone: true } && CanClone();

    /// <summary>Clones the picker's selection, reusing the page's clone card and its retry.</summary>
    [RelayCommand(CanExecute = nameof(CanCloneFromHost))]
    private async Task CloneFromHostAsync()
    {
        if (!CanCloneFromHost() || Picker?.BuildCloneRequest() is not { } request)
        {
            return;
        }

        await RunCloneAsync(request);
    }

    private bool CanUseExistingRepository()
    {
        return IsSetupMode
               && Picker is { CanOpenExisting: true } && !IsAdding && CloneState != OnboardingCloneState.Running;
    }

    /// <summary>Setup only: finishes the page with the repository the picker found already in Zensavex.</summary>
    [RelayCommand(CanExecute = nameof(CanUseExistingRepository))]
    private void UseExistingRepository()
    {
        if (!CanUseExistingRepository() || Picker?.SelectedRow is not { ExistingRepositoryId: { } id } row)
        {
            return;
        }

        Complete(new OnboardingScreenResult.ProjectChosen(new SetupTarget("repository", id, row.Name)));
    }

    private bool CanFind() => !IsFinding && !IsAdding;

    /// <summary>Asks both agents' histories which projects they have used, then lists what is found.</summary>
    [RelayCommand(CanExecute = nameof(CanFind))]
    private async Task FindRecentAsync()
    {
        IsFinding = true;
        Notice = null;
        try
        {
            ProjectDiscoveryResult result;
            using (var scope = _scopes.CreateScope())
            {
                // The discovery service is resolved in a scope of its own and is not given a
                // cancellation token. The scope is disposed before the rows change.
                result = await scope.ServiceProvider
                    .GetRequiredService<IProjectDiscoveryService>()
                    .FindRecentAsync(CancellationToken.None);
            }

            ApplyFindResult(result);
        }
        catch (Exception ex)
        {
            Log.Warning("Find recent projects failed ({ExceptionType})", ex.GetType().Name);
            // A failed Find is shown as an empty result, so the zero-result card appears instead
            // of an error.
            ApplyFindResult(ProjectDiscoveryResult.Empty);
        }
        finally
        {
            IsFinding = false;
        }
    }

    /// <summary>Lists what one scan found, keeping rows the user already worked with.</summary>
    private void ApplyFindResult(ProjectDiscoveryResult result)
    {
        // The count that NothingFound reads is the scan's own count, not the row count. Kept rows
        // do not hide the zero-result card's reason.
        _lastFindCount = result.Projects.Count;
        StillReadingText = StillReadingFor(result.StillReading);

        // Rows not from history, and history rows the user has already chosen, ticked or tried, survive a new Find.
        var keep = new List<OnboardingProjectRowViewModel>(Rows.Where(r =>
            !r.FromHistory || r.IsSelected || r.IsChecked || r.AddedThisTime || r.HasAddError || r.State != OnboardingProjectRowState.Idle));

        foreach (var project in result.Projects)
        {
            // A found project already present as a kept row is skipped, so one path never gets two
            // rows.
            if (keep.Any(r => OnboardingProjectText.SamePath(r.Path, project.Path)))
            {
                continue;
            }

            var row = new OnboardingProjectRowViewModel(
                this, project.Path, project.Name, project.LastUsedAt, project.Sources, fromHistory: true, viaChooser: false);
            // A project the history already knows as added is listed as added, and no check runs
            // for it. A repository id takes precedence over a folder id.
            if (project.AddedRepositoryId is { } repositoryId)
            {
                row.MarkListedAsAdded(new SetupTarget("repository", repositoryId, project.Name));
            }
            else if (project.AddedFolderId is { } folderId)
            {
                row.MarkListedAsAdded(new SetupTarget("folder", folderId, project.Name));
            }
            keep.Add(row);
        }

        // Stale rows are removed before the new ones are appended, through RemoveRow, so their
        // handlers and the selection are released.
        foreach (var row in Rows.Except(keep).ToList())
        {
            RemoveRow(row);
        }

        // New rows are appended after the kept ones, in the order the scan returned them.
        foreach (var row in keep.Where(r => !Rows.Contains(r)))
        {
            AddRow(row);
        }

        HasSearched = true;
        RaiseDerived();
        Log.Information(
            "Find recent projects listed {ProjectCount} projects (still reading {StillReadingCount})",
            result.Projects.Count,
            result.StillReading.Count);
    }

    /// <summary>The caption naming the histories that were still unread.</summary>
    private static string? StillReadingFor(IReadOnlySet<ProjectHistoryKind> stillReading)
    {
        var names = new List<string>();
        if (stillReading.Contains(ProjectHistoryKind.Claude))
        {
            names.Add("Claude Code");
        }

        if (stillReading.Contains(ProjectHistoryKind.Codex))
        {
            names.Add("Codex");
        }

        // For example, with both histories unread this reads "Still reading" followed by both
        // names joined, then "history…". With none unread it is null and the caption hides.
        return names.Count == 0 ? null : "Still reading " + OnboardingProjectText.JoinNames(names) + " history…";
    }

    private bool CanChooseFolder() => !IsChooserSlotBusy && !IsAdding;

    /// <summary>
    /// Opens the platform folder picker. The chosen folder becomes a row (or selects its existing one) and is checked.
    /// Cancel leaves the page unchanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChooseFolder))]
    private async Task ChooseFolderAsync()
    {
        Notice = null;

        string? picked;
        try
        {
            picked = await _folderPicker.PickFolderAsync("Choose a project folder");
        }
        catch (Exception ex)
        {
            // A picker that cannot open shows as a note on the page, not a crash.
            Log.Warning("The folder picker failed ({ExceptionType})", ex.GetType().Name);
            Notice = "Couldn’t open the folder picker: " + ex.Message;
            return;
        }

        // An empty or blank answer is the picker being cancelled, so the page is left unchanged.
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        // Surrounding spaces are trimmed so path matching in FindRow is not thrown off.
        UseChosenFolder(picked.Trim());
    }

    /// <summary>Uses the folder's own row when it has one, adds a row otherwise, and selects or ticks it.</summary>
    private void UseChosenFolder(string path)
    {
        var row = FindRow(path);
        if (row is null)
        {
            row = new OnboardingProjectRowViewModel(
                this, path, NameOf(path), lastUsedAt: null, Array.Empty<ProjectHistoryKind>(), fromHistory: false, viaChooser: true);
            // Chosen folders go to the top so the latest pick is visible without scrolling.
            AddRow(row, atTop: true);
        }

        if (IsMultiSelect)
        {
            // A row that cannot be ticked is still listed and found, but nothing further happens
            // to it.
            if (!row.IsTickable)
            {
                return;
            }

            // Re-picking retries a failed add, so the failure is cleared before the check starts.
            row.ClearAddFailure();
            SetTicked(row, ticked: true);
            // The chooser lane is used when it is free. While it is busy, a second chosen folder
            // queues on the list lane instead of waiting behind the first.
            StartCheck(row, chooser: !IsChooserSlotBusy);
        }
        else
        {
            Select(row);
            if (row.KnownTarget is null)
            {
                // A row already known needs no check; Continue can finish with it directly.
                StartCheck(row, chooser: !IsChooserSlotBusy);
            }
        }

        RaiseDerived();
    }

    private bool CanClone() => CloneState != OnboardingCloneState.Running && !IsAdding;

    /// <summary>Asks for a repository URL, name and parent folder, then clones it.</summary>
    [RelayCommand(CanExecute = nameof(CanClone))]
    private async Task CloneAsync()
    {
        var request = await AskCloneRequestAsync(null);
        if (request is not null)
        {
            await RunCloneAsync(request);
        }
    }

    /// <summary>Opens the add dialog on the picker when there is one, else on the URL form, then clones the answer.</summary>
    [RelayCommand(CanExecute = nameof(CanClone))]
    private async Task CloneAnyAsync()
    {
        var opening = Picker is not null ? AddRepositoryOpening.Auto : AddRepositoryOpening.CloneUrl;
        var request = await AskCloneRequestAsync(null, opening);
        if (request is not null)
        {
            await RunCloneAsync(request);
        }
    }

    /// <summary>The failed card's retry, the same request and destination.</summary>
    private bool CanRunFailedClone() => CloneState == OnboardingCloneState.Failed && !IsAdding;

    [RelayCommand(CanExecute = nameof(CanRunFailedClone))]
    private Task RetryCloneAsync()
    {
        var request = CloneRequest;
        return request is null || !CanRunFailedClone() ? Task.CompletedTask : RunCloneAsync(request);
    }

    /// <summary>Opens the add dialog seeded with the failed request, to change it before cloning again.</summary>
    [RelayCommand(CanExecute = nameof(CanRunFailedClone))]
    private async Task EditCloneAsync()
    {
        var request = CloneRequest;
        if (request is null || !CanRunFailedClone())
        {
            return;
        }

        var edited = await AskCloneRequestAsync(request);
        if (edited is not null)
        {
            await RunCloneAsync(edited);
        }
    }

    private async Task<CloneRepositoryRequest?> AskCloneRequestAsync(
        CloneRepositoryRequest? seed,
        AddRepositoryOpening opening = AddRepositoryOpening.CloneUrl)
    {
        // The dialog sees the same accounts this page read; local-only offers none.
        var accounts = _codeHostChoice() is CodeHostChoice.LocalOnly ? CodeHostAccountsRead.None : _codeHostAccounts;
        var accountId = (_codeHostChoice() as CodeHostChoice.Account)?.AccountId;
        var dialog = new AddRepositoryDialogViewModel(_scopes, accounts, opening, accountId)
        {
            ParentDirectory = seed?.ParentDirectory ?? DefaultCloneParent(),
            LocalPathUnavailable = AllSlotsStuck,
        };
        if (seed is not null)
        {
            dialog.Url = seed.Url;
            dialog.Name = seed.Name;
        }

        // The open dialog is remembered only while it is shown, so UpdateSlots can tell it when
        // every lane is stuck.
        _openAddDialog = dialog;
        bool confirmed;
        try
        {
            confirmed = await _dialogs.ShowDialogAsync<bool>(dialog);
        }
        finally
        {
            _openAddDialog = null;
        }

        if (!confirmed || dialog.Result is not { } result)
        {
            return null;
        }

        if (result.CloneRequest is { } request)
        {
            return request;
        }

        // Already in Zensavex: setup finishes with it, the add page just says so.
        if (result.ExistingRepositoryId is { } existingId)
        {
            // The name falls back to "the repository" when the dialog's picker has no selected
            // row.
            var name = dialog.Picker?.SelectedRow?.Name ?? "the repository";
            if (IsSetupMode)
            {
                Complete(new OnboardingScreenResult.ProjectChosen(new SetupTarget("repository", existingId, name)));
            }
            else
            {
                Notice = name + " is already in Zensavex.";
            }

            return null;
        }

        // A local path is handled like a folder picked with Choose folder….
        var path = result.LocalPath;
        // A local path goes through the same row, selection and check as Choose folder….
        if (!string.IsNullOrEmpty(path))
        {
            UseChosenFolder(path);
        }

        return null;
    }

    /// <summary>The default parent folder for clones: ~/code, or empty when there is no home folder.</summary>
    private string DefaultCloneParent()
    {
        var home = HomeDirectory;
        // For example, a home of /home/u gives /home/u/code. With no home, the dialog starts with
        // an empty parent.
        return string.IsNullOrEmpty(home) ? "" : Path.Combine(home, "code");
    }

    private async Task RunCloneAsync(CloneRepositoryRequest request)
    {
        // The request is kept before the clone starts, so the failed card can retry or edit the
        // same request.
        CloneRequest = request;
        CloneError = null;
        CloneState = OnboardingCloneState.Running;
        RaiseDerived();

        // CloneDestination is non-null here because CloneRequest was just set.
        var destination = CloneDestination!;
        // The clone's repository is looked for beside the checkout with ".git" appended. For
        // example, ~/code/app pairs with ~/code/app.git.
        var bare = destination + ".git";

        // What existed before, so a failed clone never offers to add a folder someone else made.
        var existedBefore = await Task.Run(() => DirectoryExists(destination) || DirectoryExists(bare));

        try
        {
            CloneRepositoryResult result;
            using (var scope = _scopes.CreateScope())
            {
                result = await scope.ServiceProvider
                    .GetRequiredService<IRepoService>()
                    .CloneRepositoryAsync(request, CancellationToken.None);
            }

            // The row takes the request's trimmed name, the same name the clone card showed.
            await OnClonedAsync(result.WorktreePath, new SetupTarget("repository", result.RepositoryId, request.Name.Trim()));
        }
        catch (Exception ex)
        {
            // Only a destination this attempt created is "cloned but not added".
            var clonedNotAdded = !existedBefore
                                 && await Task.Run(() => DirectoryExists(destination) && DirectoryExists(bare));

            Log.Warning(
                "Clone from setup failed ({ExceptionType}); cloned, not added: {ClonedNotAdded}",
                ex.GetType().Name,
                clonedNotAdded);
            CloneError = OnboardingProjectText.CloneErrorText(CloneFailureText.For(ex, request.Url));
            // ClonedNotAdded switches the primary action to retrying the add; Failed keeps the
            // request for Retry or Edit.
            CloneState = clonedNotAdded ? OnboardingCloneState.ClonedNotAdded : OnboardingCloneState.Failed;
            RaiseDerived();
        }
    }

    private bool CanRetryCloneAdd() => CloneState == OnboardingCloneState.ClonedNotAdded && !IsRetryingCloneAdd && !IsAdding;

    /// <summary>Adds the already downloaded clone again.</summary>
    [RelayCommand(CanExecute = nameof(CanRetryCloneAdd))]
    private async Task RetryCloneAddAsync()
    {
        var request = CloneRequest;
        if (request is null || !CanRetryCloneAdd())
        {
            return;
        }

        IsRetryingCloneAdd = true;
        try
        {
            RepositoryListItem row;
            using (var scope = _scopes.CreateScope())
            {
                row = await scope.ServiceProvider
                    .GetRequiredService<IRepoService>()
                    .AddLocalRepositoryAsync(CloneDestination + ".git", CancellationToken.None);
            }

            await OnClonedAsync(CloneDestination!, new SetupTarget("repository", row.Id, request.Name.Trim()));
        }
        catch (Exception ex)
        {
            Log.Warning("Adding the cloned repository failed again ({ExceptionType})", ex.GetType().Name);
            // A failed retry keeps the ClonedNotAdded card and only replaces its message.
            CloneError = OnboardingProjectText.CloneErrorText(ex.Message);
        }
        finally
        {
            IsRetryingCloneAdd = false;
        }
    }

    /// <summary>Points the platform file manager at the clone's destination.</summary>
    [RelayCommand]
    private async Task ShowCloneInFileManagerAsync()
    {
        var destination = CloneDestination;
        if (destination is null)
        {
            return;
        }

        try
        {
            await _opener.OpenFolderAsync(destination);
        }
        catch (Exception ex)
        {
            Log.Warning("Showing the clone failed ({ExceptionType})", ex.GetType().Name);
        }
    }

    /// <summary>Marks the checkout's row known, clears the clone card and refreshes the host.</summary>
    private async Task OnClonedAsync(string checkout, SetupTarget target)
    {
        var row = FindRow(checkout);
        if (row is null)
        {
            row = new OnboardingProjectRowViewModel(
                this, checkout, target.DisplayName, lastUsedAt: null, Array.Empty<ProjectHistoryKind>(), fromHistory: false, viaChooser: false);
            AddRow(row, atTop: true);
        }

        CloneState = OnboardingCloneState.None;
        CloneError = null;
        // The row is marked known before it is selected, so Select finds a known target and starts
        // no check.
        row.MarkKnown(target, "Cloned and added to Zensavex", addedThisTime: true);

        if (IsMultiSelect)
        {
            // In Add more projects the cloned row is already added, so it is unticked and counted
            // in the tally.
            SetTicked(row, ticked: false);
            AddedThisTimeCount++;
        }
        else if (!IsAdding)
        {
            Select(row);
        }

        RaiseDerived();
        // The host refresh is the last step and its failure is only logged, so a sidebar error
        // never undoes the add.
        await RefreshHostQuietlyAsync();
    }

    private bool CanChooseNoProject() => ShowNoProject
                                         && !IsAdding
                                         && CloneState != OnboardingCloneState.Running
                                         && !IsRetryingCloneAdd;

    /// <summary>First open only: finishes setup without a project.</summary>
    [RelayCommand(CanExecute = nameof(CanChooseNoProject))]
    private void NoProject()
    {
        // The guard is repeated because a command can still be invoked after its state changed,
        // before CanExecute was re-read.
        if (!CanChooseNoProject())
        {
            return;
        }

        Complete(new OnboardingScreenResult.ProjectChosen(SetupTarget.NoProject));
    }

    /// <summary>A row's selection changed. In setup, selecting a row makes it the pick and checks it when needed.</summary>
    internal void OnRowSelectionChanged(OnboardingProjectRowViewModel row, bool selected)
    {
        // Selection changes made through Set are the page's own, so they must not start another
        // pick or check.
        if (_settingRows || IsMultiSelect)
        {
            return;
        }

        if (!selected)
        {
            return;
        }

        // The view may already have selected the row, so the selection is undone rather than left
        // out of step with SelectedRow.
        if (IsAdding)
        {
            // No new pick while an add runs.
            Set(() => row.IsSelected = false);
            return;
        }

        Select(row);
        if (row.KnownTarget is null)
        {
            // Only rows that came from the folder picker may use the chooser's slot, and only
            // while it is free. Otherwise they queue on the list lane.
            StartCheck(row, chooser: row.ViaChooser && !IsChooserSlotBusy);
        }

        RaiseDerived();
    }

    /// <summary>An add row's tick changed. Ticking starts its check; unticking cancels it.</summary>
    internal void OnRowTickChanged(OnboardingProjectRowViewModel row, bool ticked)
    {
        if (_settingRows || !IsMultiSelect)
        {
            return;
        }

        if (ticked)
        {
            if (!row.IsTickable)
            {
                // A row that cannot be ticked is set back through Set, so the reverting change
                // does not re-enter this handler.
                Set(() => row.IsChecked = false);
                return;
            }

            // A re-tick is a retry, so the old failure is cleared before the new check.
            row.ClearAddFailure();
            StartCheck(row, chooser: false);
        }
        else
        {
            // Bumping the row's sequence makes any running check fail IsLatest. Its result is then
            // dropped even if it finishes before the cancellation is observed.
            row.Seq++;
            row.CheckCancellation?.Cancel();
            row.ResetToIdle();
        }

        RaiseDerived();
    }

    /// <summary>A row's state, target or failure changed: recompute the derived properties.</summary>
    internal void OnRowChanged() => RaiseDerived();

    /// <summary>Moves the list's roving tab stop to <paramref name="row"/>.</summary>
    internal void MoveTabStop(OnboardingProjectRowViewModel row)
    {
        _tabStopRow = row;
        UpdateTabStop();
    }

    private void UpdateTabStop()
    {
        // Ticked rows in Add more projects keep their own tab order, so no roving stop is managed.
        if (IsMultiSelect)
        {
            return;
        }

        var rows = Rows.ToArray();
        if (_tabStopRow is not null && !rows.Contains(_tabStopRow))
        {
            _tabStopRow = null;
        }

        // The stop falls back from the focused row to the pick and then to the first row. An empty
        // list sets no stop.
        var stop = _tabStopRow ?? SelectedRow ?? rows.FirstOrDefault();
        foreach (var row in rows)
        {
            row.IsTabStop = ReferenceEquals(row, stop);
        }
    }

    /// <summary>Runs a row's check again; in setup it also makes the row the pick.</summary>
    internal void Recheck(OnboardingProjectRowViewModel row)
    {
        if (IsAdding)
        {
            return;
        }

        // In Add more projects only ticked rows are checked again.
        if (IsMultiSelect && !row.IsChecked)
        {
            return;
        }

        // In setup a recheck also makes the row the pick, since only the pick's result is kept.
        if (!IsMultiSelect && !ReferenceEquals(SelectedRow, row))
        {
            Select(row);
        }

        StartCheck(row, chooser: row.ViaChooser && !IsChooserSlotBusy);
        RaiseDerived();
    }

    /// <summary>Opens the platform privacy settings.</summary>
    internal async Task OpenPrivacySettingsAsync()
    {
        try
        {
            await _opener.OpenPrivacySettingsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning("Opening the privacy settings failed ({ExceptionType})", ex.GetType().Name);
        }
    }

    // ----- selection and checks ------------------------------------------------------------------

    /// <summary>Makes <paramref name="row"/> the pick, releasing the previous one.</summary>
    private void Select(OnboardingProjectRowViewModel row)
    {
        var previous = SelectedRow;
        if (previous is not null && !ReferenceEquals(previous, row))
        {
            Set(() => previous.IsSelected = false);
            // A row added during this dialog keeps its added state when the pick moves away. Other
            // rows return to idle and are checked again when picked.
            if (!previous.AddedThisTime)
            {
                previous.ResetToIdle();
            }
        }

        // Picking a different project lets go of the previous add failure.
        if (!ReferenceEquals(previous, row))
        {
            AddError = null;
            AddErrorName = null;
        }

        Set(() => row.IsSelected = true);
        SelectedRow = row;

        if (row.KnownTarget is null)
        {
            var existing = row.Existing;
            // The row's Existing target is used only when the row is marked added, either from the
            // listing or by this dialog.
            if (existing is not null && (row.IsAdded || row.AddedThisTime))
            {
                // Already listed: no check is needed, so retire any outstanding one.
                Interlocked.Increment(ref _latestPickSeq);
                _pickCancellation?.Cancel();
                row.MarkKnown(existing, row.Message ?? "Already in Zensavex", row.AddedThisTime);
            }
        }
    }

    private void SetTicked(OnboardingProjectRowViewModel row, bool ticked) =>
        Set(() => row.IsChecked = ticked);

    /// <summary>Runs a change to a row's selection or tick without treating it as the user's.</summary>
    private void Set(Action change)
    {
        // The previous value is restored rather than cleared, so nested Set calls keep the guard
        // on until the outermost one ends.
        var previous = _settingRows;
        _settingRows = true;
        try
        {
            change();
        }
        finally
        {
            _settingRows = previous;
        }
    }

    /// <summary>
    /// Starts one row's check. In setup a newer pick supersedes the last; in Add more projects each row has its own
    /// sequence. The check waits for a slot on its lane: the chooser's own slot or the list's shared ones.
    /// </summary>
    private void StartCheck(OnboardingProjectRowViewModel row, bool chooser)
    {
        long seq;
        var cancellation = new CancellationTokenSource();
        if (IsMultiSelect)
        {
            // In Add more projects each row owns its check. A repeat check cancels only that row's
            // earlier one.
            row.CheckCancellation?.Cancel();
            seq = ++row.Seq;
            row.CheckCancellation = cancellation;
        }
        else
        {
            // In setup there is one pick at a time. A new check cancels the previous pick's check
            // and clears the add failure shown for it.
            _pickCancellation?.Cancel();
            seq = Interlocked.Increment(ref _latestPickSeq);
            // The row records the pick's sequence so a later fold into a host row can carry it
            // over.
            row.Seq = seq;
            _pickCancellation = cancellation;
            AddError = null;
            AddErrorName = null;
            AddErrorRetryable = false;
        }

        row.BeginCheck();
        row.CheckTask = CheckAsync(row, seq, chooser, cancellation.Token);
    }

    /// <summary>Whether a check still answers for its row's current pick.</summary>
    private bool IsLatest(OnboardingProjectRowViewModel row, long seq) =>
        IsMultiSelect
            ? row.Seq == seq && row.IsChecked
            : Interlocked.Read(ref _latestPickSeq) == seq && ReferenceEquals(SelectedRow, row);

    private async Task CheckAsync(OnboardingProjectRowViewModel row, long seq, bool chooser, CancellationToken cancellationToken)
    {
        var slot = chooser ? _chooserSlot : _listSlots;
        try
        {
            // A row unticked or repicked while still queued for a slot is cancelled here. It
            // returns without holding a slot, so nothing is released for it.
            await slot.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Only checks that hold a slot are recorded, so queued checks never count toward busy or
        // stuck lanes.
        var check = new ActiveCheck(row, chooser, seq, Time.GetUtcNow());
        lock (_checksLock)
        {
            _activeChecks.Add(check);
        }

        UpdateSlots();
        // The stuck watcher is not awaited. It ends when check.Done is cancelled in the finally
        // block below.
        _ = WatchStuckAsync(check);

        CheckedPick? result = null;
        Exception? failure = null;
        try
        {
            // The work is started with CancellationToken.None so Task.Run always runs it.
            // Cancellation then surfaces only from VerifyInScopeAsync itself and is told apart
            // from real failures by the filter below.
            result = await Task.Run(() => VerifyInScopeAsync(row.Path, cancellationToken), CancellationToken.None);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Superseded: a newer check owns the row.
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            lock (_checksLock)
            {
                _activeChecks.Remove(check);
            }

            // The check ended, so its stuck timer ends too.
            check.Done.Cancel();
            // The slot is released only after the check leaves _activeChecks and its timer is
            // cancelled. Otherwise a waiting check could start while this one still counts as busy
            // or stuck.
            slot.Release();
            UpdateSlots();
        }

        // Slot bookkeeping above runs even for superseded checks. Only a check that still answers
        // for the row's current pick may write its verdict or failure.
        if (!IsLatest(row, seq))
        {
            return;
        }

        if (result is not null)
        {
            ApplyVerdict(row, result);
        }
        else if (failure is not null)
        {
            Log.Warning("Checking a picked folder failed ({ExceptionType})", failure.GetType().Name);
            row.Message = "Couldn’t check this folder: " + failure.Message;
            row.State = OnboardingProjectRowState.Failed;
        }

        RaiseDerived();
    }

    private async Task<CheckedPick> VerifyInScopeAsync(string path, CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();

        var verdict = await scope.ServiceProvider
            .GetRequiredService<IProjectDiscoveryService>()
            .VerifyAsync(path, cancellationToken);

        Guid? listedRepositoryId = null;
        // Only a folder inside a repository looks up the listed repositories. Other verdicts leave
        // ListedRepositoryId null.
        if (verdict is { Kind: ProjectPickKind.InsideRepository, RepositoryPath: { } repositoryPath })
        {
            // A folder inside a repository Zensavex already lists is tied to that repository.
            var repository = (await scope.ServiceProvider.GetRequiredService<IRepoService>().ListRepositoriesAsync(cancellationToken))
                .FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.CanonicalPath)
                                     && OnboardingProjectText.SamePath(r.CanonicalPath!, repositoryPath));
            listedRepositoryId = repository?.Id;
        }

        return new CheckedPick(verdict, listedRepositoryId);
    }

    /// <summary>
    /// Applies the check's verdict, folding the row into another row that already stands for the same repository.
    /// </summary>
    private void ApplyVerdict(OnboardingProjectRowViewModel row, CheckedPick checkedPick)
    {
        var verdict = checkedPick.Verdict;

        if (verdict.Kind is ProjectPickKind.GitRepository or ProjectPickKind.KnownRepository)
        {
            if (verdict.RepositoryPath is { } repositoryPath && !OnboardingProjectText.SamePath(repositoryPath, row.Path))
            {
                // A subfolder pick that resolves to a repository already in the list is folded
                // into that repository's row. This keeps one row per repository.
                var host = Rows.FirstOrDefault(r => !ReferenceEquals(r, row) && StandsFor(r, repositoryPath));
                if (host is not null)
                {
                    host.Absorb(row);
                    // The absorbed row leaves the list before the host is ticked or selected, so
                    // the selection never points at a removed row.
                    RemoveRow(row);
                    if (IsMultiSelect)
                    {
                        if (host.IsTickable)
                        {
                            SetTicked(host, ticked: true);
                        }
                    }
                    else
                    {
                        Set(() => host.IsSelected = true);
                        SelectedRow = host;
                    }

                    // The host takes over the absorbed row's sequence so later checks of the host
                    // compare against the pick that is now showing.
                    host.Seq = row.Seq;
                    row = host;
                }
            }
        }

        row.Verdict = verdict;
        row.InsideRepositoryId = checkedPick.ListedRepositoryId;
        row.InsideChoice = OnboardingInsideChoice.None;
        row.Message = verdict.Message;

        switch (verdict.Kind)
        {
            case ProjectPickKind.GitRepository:
                row.State = OnboardingProjectRowState.Repository;
                break;
            case ProjectPickKind.KnownRepository when verdict.ExistingId is { } repositoryId:
                // The message says "Part of …" only when the picked path is a subfolder of the
                // known repository. A pick of the repository root reads "Already in Zensavex".
                row.MarkKnown(
                    new SetupTarget("repository", repositoryId, row.RepositoryName),
                    OnboardingProjectText.SamePath(verdict.RepositoryPath ?? row.Path, row.Path)
                        ? "Already in Zensavex"
                        : "Part of " + row.RepositoryName + ", already in Zensavex");
                break;
            case ProjectPickKind.PlainFolder:
                row.State = OnboardingProjectRowState.Folder;
                break;
            case ProjectPickKind.KnownFolder when verdict.ExistingId is { } folderId:
                row.MarkKnown(new SetupTarget("folder", folderId, row.Name), "Already in Zensavex");
                break;
            case ProjectPickKind.InsideRepository:
                row.State = OnboardingProjectRowState.InsideRepository;
                break;
            case ProjectPickKind.Forbidden:
                row.State = OnboardingProjectRowState.Denied;
                break;
            case ProjectPickKind.Absent:
                row.State = OnboardingProjectRowState.Missing;
                break;
            default:
                row.State = OnboardingProjectRowState.Blocked;
                break;
        }

        if (IsMultiSelect)
        {
            // A row already in Zensavex has nothing to add, so it is unticked and drops out of
            // PendingBulkRows.
            if (row.IsAdded)
            {
                // Nothing to add.
                SetTicked(row, ticked: false);
            }
            else
            {
                // This runs only for rows that will be added, since duplicate detection looks only
                // at WillAddRepository rows.
                MergeBulkDuplicate(row);
            }
        }
    }

    /// <summary>
    /// Two ticked rows can resolve to the same repository; it can be added once, so the rows become one.
    /// </summary>
    private void MergeBulkDuplicate(OnboardingProjectRowViewModel row)
    {
        // Only rows that add a repository and know its path can collide. Plain folders are never
        // merged.
        if (!row.WillAddRepository || row.Verdict?.RepositoryPath is not { } repositoryPath)
        {
            return;
        }

        var duplicate = Rows.FirstOrDefault(r =>
            !ReferenceEquals(r, row)
            && r.IsChecked
            && r.WillAddRepository
            && r.Verdict?.RepositoryPath is { } otherRepositoryPath
            && OnboardingProjectText.SamePath(otherRepositoryPath, repositoryPath));
        if (duplicate is null)
        {
            return;
        }

        duplicate.Absorb(row);
        // The absorbed row's own check is cancelled so it cannot write to a row that is no longer
        // listed.
        row.CheckCancellation?.Cancel();
        // For example, ticking both a repository root and one of its subfolders leaves one ticked
        // row for the repository.
        RemoveRow(row);
    }

    /// <summary>Whether this row is <paramref name="repositoryPath"/>, or a repository row resolved to it.</summary>
    private static bool StandsFor(OnboardingProjectRowViewModel row, string repositoryPath) =>
        OnboardingProjectText.SamePath(row.Path, repositoryPath)
        || (row.Verdict?.RepositoryPath is { } owns
            && OnboardingProjectText.SamePath(owns, repositoryPath)
            && row.State is OnboardingProjectRowState.Repository or OnboardingProjectRowState.Added);

    /// <summary>
    /// Waits out the check and, when nothing has answered, marks it stuck and refreshes the row's elapsed time every
    /// <see cref="StuckTick"/> until the check ends.
    /// </summary>
    private async Task WatchStuckAsync(ActiveCheck check)
    {
        try
        {
            // The delay runs on Time, so tests can advance the clock. Cancelling Done ends the
            // watch before the first mark.
            await Task.Delay(StuckAfter, Time, check.Done.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (true)
        {
            // Stuck is set even for a superseded check, since it still holds a slot and counts
            // toward the banner.
            check.Stuck = true;

            if (IsLatest(check.Row, check.Seq))
            {
                // With the defaults, a check started at 0 s is first marked at 8 s and then about
                // every 5 s (13 s, 18 s…) until it ends.
                check.Row.MarkStuck(Time.GetUtcNow() - check.StartedAt);
            }

            UpdateSlots();
            try
            {
                await Task.Delay(StuckTick, Time, check.Done.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Recomputes slot business, whether every slot is stuck, and the banner's names.</summary>
    private void UpdateSlots()
    {
        List<ActiveCheck> checks;
        lock (_checksLock)
        {
            checks = _activeChecks.ToList();
        }

        IsChooserSlotBusy = checks.Any(c => c.Chooser);
        // Only list-lane checks that have passed StuckAfter count here. The newest pick (highest
        // Seq) comes first, so the banner names the latest rows before older ones.
        var worstFirst = checks.Where(c => !c.Chooser && c.Stuck).OrderByDescending(c => c.Seq).ToList();
        var chooserStuck = checks.Any(c => c.Chooser && c.Stuck);
        // The banner needs every lane to be stuck at once. That means at least ListCheckSlots
        // stuck list checks and a stuck chooser check. For example, with two slots, two stuck list
        // rows plus a stuck chosen folder show it, while two stuck list rows alone leave Choose
        // folder… usable, so no banner shows.
        AllSlotsStuck = worstFirst.Count >= ListCheckSlots && chooserStuck;
        if (AllSlotsStuck)
        {
            // A row checked twice can appear in two active checks, so names are de-duplicated. The
            // chooser's folder is always named last and by the fixed phrase, since its row may be
            // nameless to the user.
            var names = worstFirst.Select(c => c.Row.Name).Distinct(StringComparer.Ordinal).ToList();
            names.Add(ChosenFolderName);
            StuckNames = OnboardingProjectText.JoinNames(names);
        }
        else
        {
            StuckNames = null;
        }

        // An open add dialog cannot offer a local path while every lane is stuck, because no check
        // could start for it. The dialog's flag is kept in step on every slot change.
        var dialog = _openAddDialog;
        if (dialog is not null)
        {
            dialog.LocalPathUnavailable = AllSlotsStuck;
        }

        RaiseDerived();
    }

    private bool CanPrimary()
    {
        if (IsAdding)
        {
            return false;
        }

        if (IsMultiSelect)
        {
            return PendingBulkRows().Count > 0 || RetryableBulkRows().Count > 0;
        }

        // In setup, Continue waits for a running clone or clone-add retry to settle.
        if (CloneState == OnboardingCloneState.Running || IsRetryingCloneAdd)
        {
            return false;
        }

        var row = SelectedRow;
        if (row is null)
        {
            return false;
        }

        // While an add failure stands, the primary button works only as Retry. A non-retryable
        // failure blocks it until the pick changes.
        if (HasAddError)
        {
            return AddErrorRetryable;
        }

        // A known row finishes without adding. An unknown row must have reached a verdict that can
        // be added.
        return row.KnownTarget is not null || row.CanBeAdded;
    }

    /// <summary>
    /// Setup: finishes with the selected row, adding it first unless it is already known. Add more projects: adds every
    /// ticked row.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrimary))]
    private async Task ContinueAsync()
    {
        if (!CanPrimary())
        {
            return;
        }

        if (IsMultiSelect)
        {
            await AddTickedAsync();
            return;
        }

        if (SelectedRow is not { } row)
        {
            return;
        }

        var known = row.KnownTarget;
        // A known target ends the page without calling any service.
        if (known is not null)
        {
            Complete(new OnboardingScreenResult.ProjectChosen(known));
            return;
        }

        if (!row.CanBeAdded)
        {
            return;
        }

        // The flag is set before the add so selection, Find, Choose folder… and clone are refused
        // until it clears in the finally block.
        IsAdding = true;
        AddError = null;
        RaiseDerived();

        SetupTarget target;
        try
        {
            target = await AddAsync(row);
        }
        catch (Exception ex)
        {
            var retryable = IsRetryable(ex);
            Log.Warning("Adding setup's project failed ({ExceptionType}); retryable: {Retryable}", ex.GetType().Name, retryable);
            // The failure is named after the repository when one would be added, otherwise after
            // the folder.
            AddErrorName = row.WillAddRepository ? row.TargetName : row.Name;
            AddErrorRetryable = retryable;
            AddError = ex.Message;
            // A non-retryable failure marks the row failed. A retryable one leaves the row and its
            // check as they were, so Retry adds the same folder.
            if (!retryable)
            {
                row.Message = ex.Message;
                row.State = OnboardingProjectRowState.Failed;
            }

            return;
        }
        finally
        {
            IsAdding = false;
            RaiseDerived();
        }

        // This runs only after success, because the catch block returns.
        row.MarkKnown(target, "Added to Zensavex", addedThisTime: true);

        await RefreshHostQuietlyAsync();

        Complete(new OnboardingScreenResult.ProjectChosen(target));
    }

    /// <summary>Adds every ticked row, or retries the failed ones when no clean row is left.</summary>
    private async Task AddTickedAsync()
    {
        // Clean ticked rows go first. Failed rows are retried only when no clean row is left, so
        // one press never mixes the two.
        var batch = PendingBulkRows();
        if (batch.Count == 0)
        {
            batch = RetryableBulkRows();
        }

        if (batch.Count == 0)
        {
            return;
        }

        IsAdding = true;
        RaiseDerived();

        var added = 0;
        try
        {
            // Rows are added one at a time, in list order, and one failure does not stop the rest.
            foreach (var row in batch)
            {
                if (await AddBulkRowAsync(row))
                {
                    added++;
                }
            }
        }
        finally
        {
            IsAdding = false;
            RaiseDerived();
        }

        Log.Information("Add more projects added {AddedCount} of {BatchCount}", added, batch.Count);

        // The host is refreshed once per batch, and only if something was added.
        if (added > 0)
        {
            await RefreshHostQuietlyAsync();
        }
    }

    /// <summary>A row's own Retry: adds the same pick again.</summary>
    internal async Task RetryRowAsync(OnboardingProjectRowViewModel row)
    {
        // Only a row offering Retry may run, and never while another add is in progress.
        if (IsAdding || !row.ShowRetry)
        {
            return;
        }

        IsAdding = true;
        RaiseDerived();

        bool added;
        try
        {
            added = await AddBulkRowAsync(row);
        }
        finally
        {
            IsAdding = false;
            RaiseDerived();
        }

        if (added)
        {
            await RefreshHostQuietlyAsync();
        }
    }

    /// <summary>Adds one ticked row and reports whether it was added.</summary>
    private async Task<bool> AddBulkRowAsync(OnboardingProjectRowViewModel row)
    {
        row.IsAdding = true;
        try
        {
            var target = await AddAsync(row);
            // The row's earlier failure is cleared only after a successful add.
            row.AddError = null;
            row.MarkKnown(target, "Added to Zensavex", addedThisTime: true);
            Set(() => row.IsChecked = false);
            AddedThisTimeCount++;
            return true;
        }
        catch (Exception ex)
        {
            var retryable = IsRetryable(ex);
            Log.Warning("Adding a project failed ({ExceptionType}); retryable: {Retryable}", ex.GetType().Name, retryable);
            row.MarkAddFailed("Couldn’t add: " + ex.Message, retryable);
            if (!retryable)
            {
                // A non-retryable failure unticks the row and returns it to idle. A retryable one
                // stays ticked, so the next press retries it.
                Set(() => row.IsChecked = false);
                row.ResetToIdle();
            }

            return false;
        }
        finally
        {
            row.IsAdding = false;
            RaiseDerived();
        }
    }

    /// <summary>Adds the row as a repository or as a folder.</summary>
    private async Task<SetupTarget> AddAsync(OnboardingProjectRowViewModel row)
    {
        using var scope = _scopes.CreateScope();
        if (row.WillAddRepository)
        {
            // A subfolder of a repository adds the repository at its own path when the verdict
            // gives one.
            var path = row.Verdict?.RepositoryPath ?? row.Path;
            var repository = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                .AddLocalRepositoryAsync(path, CancellationToken.None);
            return new SetupTarget("repository", repository.Id, repository.DisplayName);
        }

        var folderPath = row.Verdict?.FolderPath ?? row.Path;
        var folder = await scope.ServiceProvider.GetRequiredService<IFolderService>().AddFolderAsync(
            folderPath,
            row.State == OnboardingProjectRowState.InsideRepository,
            CancellationToken.None);
        return new SetupTarget("folder", folder.Id, folder.DisplayName);
    }

    /// <summary>Whether retrying an add that failed with <paramref name="ex"/> can help.</summary>
    internal static bool IsRetryable(Exception ex) => ex switch
    {
        FolderRejectedException => false,
        FolderIsRepositoryException => false,
        ArgumentException => false,
        DirectoryNotFoundException => false,
        FileNotFoundException => false,
        // A plain refusal of the selected folder will not change on retry.
        InvalidOperationException io when io.GetType() == typeof(InvalidOperationException)
                                          && io.Message.StartsWith(ProbeRefusalLead, StringComparison.Ordinal) => false,
        _ => true,
    };

    /// <summary>The rows Add more projects adds in one pass: ticked, addable, without a failure.</summary>
    private List<OnboardingProjectRowViewModel> PendingBulkRows() =>
        !IsMultiSelect
            ? new List<OnboardingProjectRowViewModel>()
            : Rows.Where(r => r.IsChecked && r.CanBeAdded && !r.HasAddError).ToList();

    /// <summary>The rows whose failed add can be retried.</summary>
    private List<OnboardingProjectRowViewModel> RetryableBulkRows() =>
        !IsMultiSelect
            ? new List<OnboardingProjectRowViewModel>()
            : Rows.Where(r => r.ShowRetry).ToList();

    private async Task RefreshHostQuietlyAsync()
    {
        try
        {
            await _refreshHostAsync();
        }
        catch (Exception ex)
        {
            Log.Warning("Refreshing the sidebar after an add failed ({ExceptionType})", ex.GetType().Name);
        }
    }

    /// <summary>Ends the page with nothing chosen: setup finishes later, Add more projects reports a save.</summary>
    [RelayCommand]
    private void FinishLater()
    {
        Complete(IsSetupMode
            ? new OnboardingScreenResult.FinishLater()
            : new OnboardingScreenResult.Saved());
    }

    // ----- internals -----------------------------------------------------------------------------

    private OnboardingProjectRowViewModel? FindRow(string path) =>
        Rows.FirstOrDefault(r => OnboardingProjectText.SamePath(r.Path, path));

    private void AddRow(OnboardingProjectRowViewModel row, bool atTop = false)
    {
        // The row's changes are followed only while it is listed; RemoveRow unsubscribes.
        row.PropertyChanged += OnRowPropertyChanged;
        if (atTop)
        {
            Rows.Insert(0, row);
        }
        else
        {
            Rows.Add(row);
        }
    }

    private void RemoveRow(OnboardingProjectRowViewModel row)
    {
        row.PropertyChanged -= OnRowPropertyChanged;
        Rows.Remove(row);
        // The selection is cleared so no command acts on a row that is gone.
        if (ReferenceEquals(SelectedRow, row))
        {
            SelectedRow = null;
        }
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes that affect the footer, counts or primary action trigger a full refresh.
        if (e.PropertyName is nameof(OnboardingProjectRowViewModel.State)
            or nameof(OnboardingProjectRowViewModel.AddError)
            or nameof(OnboardingProjectRowViewModel.InsideChoice))
        {
            RaiseDerived();
        }
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateTabStop();
        RaiseDerived();
    }

    partial void OnHasSearchedChanged(bool value) => RaiseDerived();

    partial void OnSelectedRowChanged(OnboardingProjectRowViewModel? value)
    {
        // A new selection also becomes the keyboard stop.
        _tabStopRow = value;
        UpdateTabStop();
        RaiseDerived();
    }

    partial void OnIsAddingChanged(bool value)
    {
        // These commands read IsAdding in their CanExecute but are not otherwise refreshed when it
        // changes.
        FindRecentCommand.NotifyCanExecuteChanged();
        ChooseFolderCommand.NotifyCanExecuteChanged();
        CloneCommand.NotifyCanExecuteChanged();
        RetryCloneCommand.NotifyCanExecuteChanged();
        EditCloneCommand.NotifyCanExecuteChanged();
        RetryCloneAddCommand.NotifyCanExecuteChanged();
        NoProjectCommand.NotifyCanExecuteChanged();
    }

    partial void OnCloneStateChanged(OnboardingCloneState value) => RaiseDerived();

    /// <summary>Notifies every derived property on this page.</summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(ShowWaysIn));
        RaiseCodeHost();
        OnPropertyChanged(nameof(ShowToolbar));
        OnPropertyChanged(nameof(NothingFound));
        OnPropertyChanged(nameof(ShowFindPanel));
        OnPropertyChanged(nameof(ShowNothingFound));
        OnPropertyChanged(nameof(HasStillReading));
        OnPropertyChanged(nameof(HasNotice));
        OnPropertyChanged(nameof(HistoryRowCount));
        OnPropertyChanged(nameof(ShowListHeader));
        OnPropertyChanged(nameof(ShowListHeaderRow));
        OnPropertyChanged(nameof(ShowSetupListSource));
        OnPropertyChanged(nameof(ShowSetupRows));
        OnPropertyChanged(nameof(ShowBulkRows));
        OnPropertyChanged(nameof(ListCountText));
        OnPropertyChanged(nameof(ShowPickHint));
        OnPropertyChanged(nameof(HasAddError));
        OnPropertyChanged(nameof(AddErrorText));
        OnPropertyChanged(nameof(AddErrorTitle));
        OnPropertyChanged(nameof(ShowStuckBanner));
        OnPropertyChanged(nameof(StuckText));
        OnPropertyChanged(nameof(HasCloneCard));
        OnPropertyChanged(nameof(IsCloneRunning));
        OnPropertyChanged(nameof(IsCloneFailed));
        OnPropertyChanged(nameof(IsClonedNotAdded));
        OnPropertyChanged(nameof(CloneName));
        OnPropertyChanged(nameof(CloneTitle));
        OnPropertyChanged(nameof(CloneReason));
        OnPropertyChanged(nameof(CloneLine));
        OnPropertyChanged(nameof(CloneRunningHint));
        OnPropertyChanged(nameof(CloneRetryAddText));
        OnPropertyChanged(nameof(ShowPrimary));
        OnPropertyChanged(nameof(PrimaryText));
        OnPropertyChanged(nameof(IsRetryPrimary));
        OnPropertyChanged(nameof(EffectLine));
        OnPropertyChanged(nameof(HasEffectLine));
        OnPropertyChanged(nameof(ShowFetchLine));
        OnPropertyChanged(nameof(ShowFolderLine));
        OnPropertyChanged(nameof(FooterHint));
        OnPropertyChanged(nameof(ShowFooterHint));
        OnPropertyChanged(nameof(BulkSummaryText));
        OnPropertyChanged(nameof(HasBulkSummary));
        OnPropertyChanged(nameof(BulkAddedText));
        OnPropertyChanged(nameof(BulkFailedCount));
        OnPropertyChanged(nameof(HasBulkFailed));
        OnPropertyChanged(nameof(BulkFailedText));
        // Continue and No project depend on rows and selection, which the attributes above cannot
        // track.
        ContinueCommand.NotifyCanExecuteChanged();
        NoProjectCommand.NotifyCanExecuteChanged();
    }

    private static string NameOf(string path)
    {
        var name = Path.GetFileName(OnboardingProjectText.Trim(path));
        // For example, a root path has no file name, so the whole path is used as the name.
        return !string.IsNullOrEmpty(name) ? name : path;
    }

    /// <summary>The absolute form of a path, with a leading ~ or ~/ expanded against the user's folder first.</summary>
    private string FullPath(string path)
    {
        var value = path.Trim();
        var home = HomeDirectory;
        // Only "~" and "~/…" are expanded. For example, with home /home/u, "~/src" becomes
        // /home/u/src and "~" becomes /home/u, while "~x" is left as it is.
        if (!string.IsNullOrEmpty(home) && (value == "~" || value.StartsWith("~/", StringComparison.Ordinal)))
        {
            value = Path.Combine(home, value.Length > 2 ? value[2..] : "");
        }

        try
        {
            // This makes a relative path absolute against the current directory.
            return Path.GetFullPath(value);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath cannot read is still what was entered.
            return value;
        }
    }

    private static string UserHome()
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrWhiteSpace(home) ? null! : home;
        }
        catch (PlatformNotSupportedException)
        {
            return null!;
        }
    }

    /// <summary>One running check and when it started; <see cref="Done"/> ends its stuck timer.</summary>
    private sealed class ActiveCheck
    {
        public ActiveCheck(OnboardingProjectRowViewModel row, bool chooser, long seq, DateTimeOffset startedAt)
        {
            Row = row;
            Chooser = chooser;
            Seq = seq;
            StartedAt = startedAt;
            Done = new CancellationTokenSource();
        }

        public OnboardingProjectRowViewModel Row { get; }

        public bool Chooser { get; }

        public long Seq { get; }

        public DateTimeOffset StartedAt { get; }

        /// <summary>Whether this check has outlived its allowance.</summary>
        public bool Stuck { get; set; }

        public CancellationTokenSource Done { get; }
    }

    /// <summary>A finished check and the listed repository it belongs to, if any.</summary>
    private sealed record CheckedPick(ProjectPickVerdict Verdict, Guid? ListedRepositoryId);
}
