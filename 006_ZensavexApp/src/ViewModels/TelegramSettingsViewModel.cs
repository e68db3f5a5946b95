/*
 * Connects the app's Telegram settings screen to the ITelegramConnectionService. RefreshAsync
 * reads the service's TelegramSetupView and Apply copies it into observable properties, and the
 * many computed properties derive from those. One-shot actions go through RunAsync and
 * SettingsActionRunner. The bot token and the allowed-user list are edited through two
 * SettingsDraftGroup instances, which commit via ConnectTokenAsync and SaveAllowedUsersAsync.
 * While the view is shown, StartLiveUpdates subscribes to the service's Changed event and posts
 * each refresh through the caller's delegate. SuspendLiveUpdates and ResumeLiveUpdates pause and
 * restart that following without forgetting the delegate.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Telegram;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Connecting Zensavex to a Telegram group: the bot, the group, and who may control a run. Every
/// control here runs the real command through the <see cref="ITelegramConnectionService"/>.
/// </summary>
public partial class TelegramSettingsViewModel : ViewModelBase
{
    internal const string BotFatherUrl = "https://t.me/BotFather";
    internal const string NotIdsMessage = "Enter Telegram user ids: numbers, separated by commas.";
    internal const string NobodyMessage = "Keep at least one person who can control runs: "
        + "Zensavex ignores everyone else in the group.";
    internal const string NotAvailableMessage = "Telegram is not available in this build.";
    internal const string GroupReferenceLine =
        "To use another group, disconnect and connect again.";
    internal const string FinishEditingFirstMessage = "Save or revert your changes first";

    /// <summary>
    /// Used for every lookup (the connection service, the confirm dialog, the URL opener); each
    /// scope is disposed as soon as the lookup or call finishes.
    /// </summary>
    readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Cached result of Service(); null either before the first lookup or when no service is
    /// registered, which _serviceResolved tells apart.
    /// </summary>
    ITelegramConnectionService _service;
    bool _serviceResolved;
    /// <summary>
    /// Marshalling delegate from StartLiveUpdates; null whenever changes are not being followed,
    /// and OnServiceChanged and ResumeLiveUpdates post nothing then.
    /// </summary>
    Action<Func<Task>> _post;
    /// <summary>
    /// Keeps Subscribe and Unsubscribe idempotent so the handler is never attached twice or
    /// detached when absent.
    /// </summary>
    bool _subscribed;
    /// <summary>
    /// Outlives StopLiveUpdates and StartLiveUpdates; only ResumeLiveUpdates clears it.
    /// </summary>
    bool _suspended;
    /// <summary>
    /// Username returned by the last successful ConnectAsync, preferred in the "Connected" message
    /// because the quiet refresh that follows may fail silently and leave BotUsername stale.
    /// </summary>
    string _connectedBot;

    [ObservableProperty]
    private bool isAvailable;

    /// <summary>
    /// A non-blank value is what counts as connected, so every connection-dependent property is
    /// re-raised when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    [NotifyPropertyChangedFor(nameof(IsDisconnected))]
    [NotifyPropertyChangedFor(nameof(BotLine))]
    [NotifyPropertyChangedFor(nameof(ShowGroupSteps))]
    [NotifyPropertyChangedFor(nameof(IsGroupChosen))]
    [NotifyPropertyChangedFor(nameof(SetupSteps))]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    [NotifyPropertyChangedFor(nameof(StatusDot))]
    [NotifyPropertyChangedFor(nameof(HasStatusDot))]
    [NotifyPropertyChangedFor(nameof(IsStatusOk))]
    [NotifyPropertyChangedFor(nameof(IsStatusPending))]
    [NotifyPropertyChangedFor(nameof(IsStatusProblem))]
    private string botUsername;

    /// <summary>
    /// Null means no group is chosen; Apply forces it to null whenever the configuration has no
    /// bot.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroupChosen))]
    [NotifyPropertyChangedFor(nameof(ShowGroupSteps))]
    [NotifyPropertyChangedFor(nameof(CanSendTest))]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    [NotifyPropertyChangedFor(nameof(StatusDot))]
    [NotifyPropertyChangedFor(nameof(HasStatusDot))]
    [NotifyPropertyChangedFor(nameof(IsStatusOk))]
    [NotifyPropertyChangedFor(nameof(IsStatusPending))]
    [NotifyPropertyChangedFor(nameof(IsStatusProblem))]
    private long? chatId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GroupLine))]
    [NotifyPropertyChangedFor(nameof(GroupDescription))]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private string chatTitle;

    /// <summary>
    /// Set together with PollerLine from Describe; it only shows as the Problem dot while a bot is
    /// connected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusDot))]
    [NotifyPropertyChangedFor(nameof(HasStatusDot))]
    [NotifyPropertyChangedFor(nameof(IsStatusOk))]
    [NotifyPropertyChangedFor(nameof(IsStatusPending))]
    [NotifyPropertyChangedFor(nameof(IsStatusProblem))]
    private bool isPollerProblem;

    [ObservableProperty]
    private string statusMessage;

    /// <summary>
    /// Toggled by EditAllowedUsers, and closed by a successful allowed-users commit, by
    /// DiscardTextChanges, and by Apply while no group is chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditAllowedUsersLabel))]
    [NotifyPropertyChangedFor(nameof(EditAllowedUsersName))]
    [NotifyPropertyChangedFor(nameof(CanToggleAllowedUsersEditor))]
    [NotifyPropertyChangedFor(nameof(EditAllowedUsersTip))]
    [NotifyCanExecuteChangedFor(nameof(EditAllowedUsersCommand))]
    private bool isEditingAllowedUsers;

    public ObservableCollection<TelegramGroupRow> Groups { get; } = new();

    public ObservableCollection<TelegramUserRow> PendingUsers { get; } = new();

    public SettingsSaveState ActionState { get; } = new();

    /// <summary>
    /// Holds only the token being typed; a successful connect empties it again through
    /// TokenDraft.Load.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FormError))]
    private string botToken = string.Empty;

    /// <summary>
    /// Kept in display form, ids joined by comma and space, as produced by Display.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FormError))]
    private string allowedUserIdsText = string.Empty;

    [ObservableProperty]
    private string pollerLine = string.Empty;

    public TelegramSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        // The token draft commits by calling ConnectTokenAsync with the trimmed text; Coordinator
        // is a lambda, so a Commits value assigned after construction is the one used at commit
        // time.
        TokenDraft = new SettingsDraftGroup<string>(
            () => BotToken,
            value => BotToken = value,
            ConnectTokenAsync)
        {
            Coordinator = () => Commits,
            Normalize = value => (value ?? string.Empty).Trim(),
            Committed = _ => OnTokenConnected()
        };
        TokenDraft.Track(this, nameof(BotToken));
        // The allowed-users draft normalizes and validates with the static id helpers below, and
        // closes the editor once a save succeeds.
        AllowedUsersDraft = new SettingsDraftGroup<string>(
            () => AllowedUserIdsText,
            value => AllowedUserIdsText = value,
            SaveAllowedUsersAsync)
        {
            Coordinator = () => Commits,
            Normalize = NormalizeIds,
            Validate = ValidateIds,
            Committed = _ => IsEditingAllowedUsers = false
        };
        AllowedUsersDraft.Track(this, nameof(AllowedUserIdsText));
        // Both drafts report to one handler, which checks the sender to tell them apart.
        TokenDraft.PropertyChanged += OnDraftChanged;
        AllowedUsersDraft.PropertyChanged += OnDraftChanged;
        // FormError depends on both this ErrorMessage and ActionState's, so a change to either
        // re-raises it.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ErrorMessage)) OnPropertyChanged(nameof(FormError));
        };
        ActionState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsSaveState.ErrorMessage))
                OnPropertyChanged(nameof(FormError));
        };
    }

    /// <summary>The form's error; null when it is the same as the action's own error.</summary>
    public string FormError
    {
        get
        {
            var error = ErrorMessage;
            // Example: if both messages read "Bad token", FormError is null and the error shows
            // once, as the action's.
            return error is null || error == ActionState.ErrorMessage ? null : error;
        }
    }

    /// <summary>
    /// Settable and read lazily by the drafts and RunAsync, so all commits share whatever
    /// coordinator is current.
    /// </summary>
    public SettingsCommitCoordinator Commits { get; set; }

    public SettingsDraftGroup<string> TokenDraft { get; }

    public SettingsDraftGroup<string> AllowedUsersDraft { get; }

    /// <summary>
    /// The three save states in a fixed order: action, token, allowed users.
    /// </summary>
    public IReadOnlyList<SettingsSaveState> SaveStates =>
        [ActionState, TokenDraft.State, AllowedUsersDraft.State];

    public bool IsConnected => !string.IsNullOrWhiteSpace(BotUsername);

    public bool IsDisconnected => !IsConnected;

    /// <summary>A bot is connected but no group has been chosen yet.</summary>
    public bool ShowGroupSteps => IsConnected && !ChatId.HasValue;

    /// <summary>A bot is connected and a group has been chosen for it.</summary>
    public bool IsGroupChosen => IsConnected && ChatId.HasValue;

    /// <summary>A group has been chosen, so a test message has somewhere to go.</summary>
    public bool CanSendTest => IsGroupChosen;

    public bool HasGroups => Groups.Count > 0;

    public bool HasPendingUsers => PendingUsers.Count > 0;

    public string BotLine => IsConnected ? "@" + BotUsername : string.Empty;

    public string GroupLine => string.IsNullOrWhiteSpace(ChatTitle) ? "Untitled group" : ChatTitle;

    public string GroupDescription => GroupLine + " · a forum group. Runs for the same ticket share a topic.";

    public string GroupReference => GroupReferenceLine;

    /// <summary>How many people may control runs.</summary>
    public int AllowedCount => TelegramConfiguration.ParseUserIds(AllowedUsersDraft.Baseline).Length;

    /// <summary>The control settings stated in plain English, for people who never read config.</summary>
    public string ControlSummary
    {
        get
        {
            // Example: a count of 3 selects the last arm, "3 people. Only they can…".
            var count = AllowedCount;
            var who = count switch
            {
                0 => "Nobody yet. Add the people who can start runs, give instructions or answer Zensavex’s questions.",
                1 => "1 person. Only they can start runs, give instructions or answer Zensavex’s questions. "
                    + "Everyone in the group can read the posts.",
                _ => $"{count} people. Only they can start runs, give instructions or answer Zensavex’s questions. "
                    + "Everyone in the group can read the posts."
            };
            return who;
        }
    }

    public string EditAllowedUsersLabel => IsEditingAllowedUsers ? "Done" : "Edit…";

    /// <summary>The button's spoken name: its visible label alone is ambiguous out of context.</summary>
    public string EditAllowedUsersName =>
        IsEditingAllowedUsers ? "Done editing who can control runs" : "Edit who can control runs";

    /// <summary>
    /// The list can open at any time, but while it holds unsaved changes the button is disabled
    /// until the list has been saved or reverted, with the reason on hover.
    /// </summary>
    public bool CanToggleAllowedUsersEditor => !IsEditingAllowedUsers || !AllowedUsersDraft.IsDirty;

    /// <summary>
    /// Null while toggling is allowed, so a tooltip appears only when the button is blocked.
    /// </summary>
    public string EditAllowedUsersTip =>
        CanToggleAllowedUsersEditor ? null : FinishEditingFirstMessage;

    /// <summary>The two steps that lead from a connected bot to a group.</summary>
    public IReadOnlyList<TelegramSetupStep> SetupSteps =>
    [
        new("1.", "Add @" + BotUsername + " to a group with Topics on, as an admin who can manage topics."),
        new("2.", "Send /start in that group. It shows up below.")
    ];

    /// <summary>Whether Zensavex is still waiting for the person to write /start in their group.</summary>
    public string ListeningLine => HasGroups ? "Still listening for /start in other groups…"
        : "Waiting for /start in a group…";

    public string StatusLine => IsConnected
        ? (ChatId.HasValue ? "Runs ask and report in “" + GroupLine + "” · @" + BotUsername
            : "@" + BotUsername + " · no group yet")
        : "Lets runs ask and report in a forum group. Not connected.";

    public string ActionLabel => IsConnected ? "Manage" : "Connect…";

    /// <summary>
    /// Precedence: not connected always means None, and a poller problem outranks both Ok (group
    /// chosen) and Pending (no group).
    /// </summary>
    public ConnectionStatusDot StatusDot =>
        !IsConnected ? ConnectionStatusDot.None
            : IsPollerProblem ? ConnectionStatusDot.Problem
            : ChatId.HasValue ? ConnectionStatusDot.Ok
            : ConnectionStatusDot.Pending;

    public bool HasStatusDot => StatusDot != ConnectionStatusDot.None;

    public bool IsStatusOk => StatusDot == ConnectionStatusDot.Ok;

    public bool IsStatusPending => StatusDot == ConnectionStatusDot.Pending;

    public bool IsStatusProblem => StatusDot == ConnectionStatusDot.Problem;

    /// <summary>
    /// Edits to the allowed list count only once a group is chosen; before that, Apply reloads the
    /// list instead of rebasing it.
    /// </summary>
    public bool HasPendingTextChanges => TokenDraft.IsDirty || (IsGroupChosen && AllowedUsersDraft.IsDirty);

    /// <summary>
    /// The token is simply emptied since it is never kept anywhere else; the list goes back to its
    /// saved baseline.
    /// </summary>
    public void DiscardTextChanges()
    {
        BotToken = string.Empty;
        AllowedUserIdsText = AllowedUsersDraft.Baseline;
        IsEditingAllowedUsers = false;
    }

    /// <summary>
    /// Same guarded refresh as the RefreshNow command.
    /// </summary>
    public Task LoadAsync() => RunGuardedAsync(RefreshAsync);

    /// <summary>
    /// Follows the service's changes while the view is on screen. Events arrive off the UI thread,
    /// so each refresh is marshalled through <paramref name="post"/>.
    /// </summary>
    public void StartLiveUpdates(Action<Func<Task>> post)
    {
        ArgumentNullException.ThrowIfNull(post);
        // Stopping first means a second start replaces the old delegate instead of subscribing
        // twice.
        StopLiveUpdates();
        // Telegram is an optional feature in this build: with no service there is nothing to follow.
        if (Service() is null) return;
        _post = post;
        // While suspended, only the delegate is stored; ResumeLiveUpdates does the subscribing
        // later.
        if (!_suspended) Subscribe();
    }

    public void StopLiveUpdates()
    {
        Unsubscribe();
        _post = null;
    }

    /// <summary>
    /// Stops following changes until <see cref="ResumeLiveUpdates"/>; unlike StopLiveUpdates, a
    /// later StartLiveUpdates does not resubscribe while suspended.
    /// </summary>
    public void SuspendLiveUpdates()
    {
        _suspended = true;
        Unsubscribe();
    }

    /// <summary>Follow the changes anew and, when <paramref name="catchUp"/> is set, show the latest once.</summary>
    public void ResumeLiveUpdates(bool catchUp = true)
    {
        // A resume without a prior suspend does nothing, so repeated calls are harmless.
        if (!_suspended) return;
        _suspended = false;
        var post = _post;
        // If StopLiveUpdates ran during the suspension, there is no delegate and following stays
        // off.
        if (post is null) return;
        Subscribe();
        // The catch-up refresh goes through the same delegate, so it also runs on the UI thread.
        if (catchUp) post(RefreshWhileFollowedAsync);
    }

    [RelayCommand]
    private Task RefreshNowAsync() => RunGuardedAsync(RefreshAsync);

    [RelayCommand(CanExecute = nameof(CanToggleAllowedUsersEditor))]
    private void EditAllowedUsers()
    {
        // Checked again because the command can be executed directly without consulting
        // CanExecute.
        if (!CanToggleAllowedUsersEditor) return;

        IsEditingAllowedUsers = !IsEditingAllowedUsers;
    }

    [RelayCommand]
    private Task UseGroupAsync(TelegramGroupRow group)
    {
        // Ignored while another action is still saving, so two service calls never overlap from
        // here.
        if (group is null || ActionState.IsSaving) return Task.CompletedTask;
        StatusMessage = null;
        return RunAsync(async service =>
        {
            var failure = await service.UseGroupAsync(group.ChatId);
            // A non-null string from the service is a refusal; throwing it hands the message to
            // the action runner in place of the success message below.
            if (failure is not null) throw new InvalidOperationException(failure);
            StatusMessage = "Runs will post to “" + group.Title + "”.";
        });
    }

    [RelayCommand]
    private Task AddUserAsync(TelegramUserRow user)
    {
        if (user is null || ActionState.IsSaving) return Task.CompletedTask;

        // Built from the saved baseline plus the new id, so unsaved edits in the list editor are
        // not sent along.
        var ids = TelegramConfiguration.ParseUserIds(AllowedUsersDraft.Baseline).Append(user.UserId).ToList();
        StatusMessage = null;
        return RunAsync(async service =>
        {
            var failure = await service.SetAllowedUsersAsync(ids);
            if (failure is not null) throw new InvalidOperationException(failure);
            StatusMessage = user.Name + " can now control runs.";
        });
    }

    [RelayCommand]
    private Task SendTestMessageAsync()
    {
        // Needs both an idle action state and a chosen group.
        if (ActionState.IsSaving || !CanSendTest) return Task.CompletedTask;

        StatusMessage = null;
        return RunAsync(async service =>
        {
            var failure = await service.SendTestMessageAsync();
            if (failure is not null) throw new InvalidOperationException(failure);
            StatusMessage = "Test message sent to “" + GroupLine + "”.";
        });
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        if (ActionState.IsSaving || !IsConnected) return;

        bool confirmed;
        // The group title is passed to the dialog only when a group is actually chosen.
        using (var scope = _scopeFactory.CreateScope())
        {
            confirmed = await scope.ServiceProvider.GetRequiredService<IConfirmDialogService>()
                .ConfirmDisconnectTelegramAsync(BotUsername, ChatId.HasValue ? ChatTitle : null);
        }
        // Saving is checked again because another action may have started while the dialog was
        // open.
        if (!confirmed || ActionState.IsSaving) return;

        StatusMessage = null;
        await RunAsync(async service =>
        {
            await service.DisconnectAsync();
            StatusMessage = "Disconnected. The topics of past runs stay in the group.";
        });
    }

    [RelayCommand]
    private async Task OpenBotFatherAsync()
    {
        // A failure to open the page is swallowed; the button simply does nothing.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>()
                .OpenUrlAsync(BotFatherUrl);
        }
        catch
        {
            // No browser to hand off to.
        }
    }

    private async Task ConnectTokenAsync(string token)
    {
        // Throwing here, as with a refusal below, sends the message to the token draft's commit
        // instead of clearing the token.
        var service = Service() ?? throw new InvalidOperationException(NotAvailableMessage);
        StatusMessage = null;
        var result = await service.ConnectAsync(token);
        var failure = result.Refusal;
        if (failure is not null) throw new InvalidOperationException(failure);
        _connectedBot = result.BotUsername;
        // Quiet refresh, so a failing read after a successful connect does not turn the connect
        // itself into a failure.
        await RefreshQuietlyAsync();
    }

    private void OnTokenConnected()
    {
        // Empties the token draft so the entered token does not remain in the box.
        TokenDraft.Load(string.Empty);
        StatusMessage = "Connected @" + (_connectedBot ?? BotUsername) + ".";
    }

    private async Task SaveAllowedUsersAsync(string text)
    {
        var service = Service() ?? throw new InvalidOperationException(NotAvailableMessage);
        // The draft's validator uses the same parser; parsing again here produces the id list the
        // service needs.
        if (!TryParseIds(text, out var ids)) throw new InvalidOperationException(NotIdsMessage);

        StatusMessage = null;
        var failure = await service.SetAllowedUsersAsync(ids);
        if (failure is not null) throw new InvalidOperationException(failure);
        await RefreshQuietlyAsync();
    }

    /// <summary>
    /// With no service, the error is shown on the form and nothing runs; otherwise the runner
    /// performs the operation and is given RefreshAsync to reload the view.
    /// </summary>
    private Task RunAsync(Func<ITelegramConnectionService, Task> operation)
    {
        var service = Service();
        if (service is null)
        {
            ErrorMessage = NotAvailableMessage;
            return Task.CompletedTask;
        }

        return SettingsActionRunner.RunAsync(
            this,
            Commits,
            ActionState,
            () => operation(service),
            SettingsRefresh.None,
            RefreshAsync);
    }

    /// <summary>
    /// Exceptions from GetViewAsync propagate; callers use RunGuardedAsync, RefreshQuietlyAsync or
    /// the action runner to handle them.
    /// </summary>
    private async Task RefreshAsync()
    {
        var service = Service();
        if (service is null)
        {
            IsAvailable = false;
            return;
        }

        IsAvailable = true;
        var view = await service.GetViewAsync();
        Apply(view);
    }

    private void Apply(TelegramSetupView view)
    {
        var configuration = view.Configuration;
        BotUsername = configuration.BotUsername;
        // A chat id left in the configuration without a bot is ignored, so group steps never show
        // while disconnected.
        ChatId = configuration.HasBot ? configuration.ChatId : null;
        ChatTitle = configuration.ChatTitle;

        var allowedText = Display(TelegramConfiguration.FormatUserIds(configuration.AllowedUserIds));
        // With a group chosen, the list is editable, so the new value is applied with Rebase;
        // without one, it is reloaded and the editor closed.
        if (IsGroupChosen)
        {
            AllowedUsersDraft.Rebase(allowedText);
        }
        else
        {
            AllowedUsersDraft.Load(allowedText);
            IsEditingAllowedUsers = false;
        }

        // Raised by hand because the draft's dirty state and IsGroupChosen may both have moved
        // above.
        OnPropertyChanged(nameof(HasPendingTextChanges));

        // The rows are rebuilt on every refresh; the count-based properties below are raised by
        // hand because collection changes do not raise them.
        Groups.Clear();
        foreach (var candidate in view.Groups) Groups.Add(TelegramGroupRow.From(candidate));

        PendingUsers.Clear();
        foreach (var candidate in view.Users) PendingUsers.Add(TelegramUserRow.From(candidate));

        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(HasPendingUsers));
        OnPropertyChanged(nameof(ListeningLine));

        (PollerLine, IsPollerProblem) = Describe(view.Poller, configuration);
    }

    /// <summary>
    /// Maps the poller state to a line of text and a problem flag; with no bot configured, there is
    /// nothing to describe and no problem.
    /// </summary>
    internal static (string Text, bool IsProblem) Describe(
        TelegramPollerStatus status, TelegramConfiguration configuration)
    {
        if (!configuration.HasBot) return (string.Empty, false);
        // NotRunning is a problem only when it carries a Detail; RateLimited and the starting or
        // listening states are never problems, and unlisted states fall to the default line.
        return status.State switch
        {
            TelegramPollerState.NotRunning => (status.Detail ?? "Not connected.", status.Detail is not null),
            TelegramPollerState.Starting => ("Checking the bot…", false),
            TelegramPollerState.WaitingForGroup => ("Listening. Send /start in your group.", false),
            TelegramPollerState.Polling => ("Connected. Listening for answers in the group.", false),
            TelegramPollerState.RefusedWebhook =>
                ("Stopped: this bot delivers updates to a webhook"
                    + (status.Detail is null ? string.Empty : " (" + status.Detail + ")")
                    + ". Zensavex never changes a bot's webhook; connect a separate bot made for Zensavex.", true),
            TelegramPollerState.Unauthorized => ("Stopped: Telegram rejected the token. Connect the bot again.", true),
            TelegramPollerState.Conflict =>
                ("Another program is reading this bot's updates. Zensavex tries again every minute.", true),
            TelegramPollerState.Offline => ("Can't reach Telegram right now. Zensavex keeps trying.", true),
            TelegramPollerState.RateLimited => ("Telegram asked Zensavex to slow down. Trying again shortly.", false),
            _ => ("Zensavex reads the bot while the app runs.", false),
        };
    }

    /// <summary>
    /// Only the first call resolves; every later call returns the cached result, including a null
    /// one.
    /// </summary>
    private ITelegramConnectionService Service()
    {
        if (_serviceResolved) return _service;

        // If no service is wired, remember that rather than resolving the container on every read.
        using var scope = _scopeFactory.CreateScope();
        _service = scope.ServiceProvider.GetService<ITelegramConnectionService>();
        _serviceResolved = true;
        return _service;
    }

    private void Subscribe()
    {
        // Attaches only once, and only after Service() has produced a non-null instance.
        if (_subscribed || _service is not { } service) return;
        service.Changed += OnServiceChanged;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed || _service is not { } service) return;
        service.Changed -= OnServiceChanged;
        _subscribed = false;
    }

    // Raised off the UI thread: marshal before touching anything bound.
    private void OnServiceChanged(object sender, EventArgs e)
    {
        // Copied to a local so a concurrent StopLiveUpdates cannot null the delegate between the
        // check and the call.
        var post = _post;
        if (post is not null) post(RefreshWhileFollowedAsync);
    }

    // Events from before suspension can still be queued behind the resume: drop them, the
    // catch-up refresh that resume posts right after reads everything that is current.
    private Task RefreshWhileFollowedAsync()
        => _suspended ? Task.CompletedTask : RefreshQuietlyAsync();

    /// <summary>
    /// Used by live updates and after commits, where a failed read should not surface as an error.
    /// </summary>
    private async Task RefreshQuietlyAsync()
    {
        try
        {
            await RefreshAsync();
        }
        catch
        {
            // The next refresh will try again; nothing here is worth a toast.
        }
    }

    /// <summary>
    /// A dirty change from either draft affects HasPendingTextChanges; everything after that
    /// concerns only the allowed-users draft.
    /// </summary>
    private void OnDraftChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsDraftGroup<string>.IsDirty))
            OnPropertyChanged(nameof(HasPendingTextChanges));

        if (!ReferenceEquals(sender, AllowedUsersDraft)) return;
        if (e.PropertyName == nameof(SettingsDraftGroup<string>.IsDirty))
        {
            // Unsaved list edits block closing the editor, so the toggle's state, tip and command
            // availability follow IsDirty.
            OnPropertyChanged(nameof(CanToggleAllowedUsersEditor));
            OnPropertyChanged(nameof(EditAllowedUsersTip));
            EditAllowedUsersCommand.NotifyCanExecuteChanged();
        }
        else if (e.PropertyName == nameof(SettingsDraftGroup<string>.Baseline))
        {
            // AllowedCount and ControlSummary read the baseline, so they change only when it does.
            OnPropertyChanged(nameof(AllowedCount));
            OnPropertyChanged(nameof(ControlSummary));
        }
    }

    /// <summary>
    /// Parsable input is rewritten into the standard spaced form, so equal lists compare equal;
    /// unparsable input is only trimmed, leaving ValidateIds to report it.
    /// </summary>
    private static string NormalizeIds(string text) =>
        TryParseIds(text, out var ids)
            ? Display(TelegramConfiguration.FormatUserIds(ids))
            : (text ?? string.Empty).Trim();

    /// <summary>
    /// Example: "abc" returns NotIdsMessage, while blank text parses to an empty list and returns
    /// NobodyMessage; any non-empty valid list passes with null.
    /// </summary>
    private static string ValidateIds(string text)
    {
        if (!TryParseIds(text, out var ids)) return NotIdsMessage;
        return ids.Count == 0 ? NobodyMessage : null;
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, rejects the whole text on the first bad part,
    /// and keeps each id once, in first-seen order: "7, 3;7" gives [7, 3].
    /// </summary>
    private static bool TryParseIds(string text, out List<long> ids)
    {
        ids = [];
        foreach (var part in (text ?? string.Empty).Split([',', ';', ' ', '\n', '\r', '\t'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Telegram user ids are plain digits, whatever the culture.
            if (!long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
                return false;
            if (!ids.Contains(id)) ids.Add(id);
        }
        return true;
    }

    /// <summary>
    /// Turns the stored comma-joined form into the comma-and-space form shown in the editor.
    /// </summary>
    private static string Display(string stored) => stored.Replace(",", ", ", StringComparison.Ordinal);
}
