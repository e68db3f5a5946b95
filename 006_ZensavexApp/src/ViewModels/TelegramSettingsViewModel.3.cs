/*
 * View model for a settings page that connects a chat bot by token, picks the group runs post to,
 * edits which user ids may answer, and reports the listener's state. Every command goes through
 * RunAsync, which resolves the connection service once and hands the operation to the shared
 * settings runner with RefreshAsync as its reload step. RefreshAsync fetches a snapshot, and Apply
 * copies it into the bound properties and the two row collections. The allowed-users editor is a
 * draft compared in canonical form against _allowedBaseline, which Apply and a successful save
 * replace. StartLiveUpdates subscribes to the service's Changed event and StopLiveUpdates detaches
 * it, so the two must be paired.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Telegram;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Settings for Telegram. A bot is connected by its token, and runs happen
/// in a group the bot is a member of as an administrator with Manage Topics.
/// </summary>
public partial class TelegramSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Address opened by OpenBotFatherAsync.
    /// </summary>
    internal const string BotFatherUrl = "https://t.me/BotFather";

    /// <summary>
    /// Source of short-lived scopes for looking up the connection service and the URL opener.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Cached result of Service(); may stay null when no connection service is registered.
    /// </summary>
    private ITelegramConnectionService? _service;
    /// <summary>
    /// Separates "not looked up yet" from "looked up and none registered", so a missing service is
    /// not looked up again on every call.
    /// </summary>
    private bool _serviceResolved;
    /// <summary>
    /// Non-null only while live updates run; OnServiceChanged does nothing while it is null.
    /// </summary>
    private Action<Func<Task>>? _post;
    // Canonical form of the stored allowed user ids.
    private string _allowedBaseline = string.Empty;

    public TelegramSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        // FormError depends on both this object's ErrorMessage and the save state's, so both
        // handlers re-raise it; without them the bound form error would go stale.
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewModelBase.ErrorMessage))
                OnPropertyChanged(nameof(FormError));
        };
        ActionState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsSaveState.ErrorMessage))
                OnPropertyChanged(nameof(FormError));
        };
    }

    /// <summary>
    /// Shared with SettingsActionRunner for every command this page runs.
    /// </summary>
    public SettingsSaveState ActionState { get; } = new();

    // The page's own error, unless it is the same one the save state shows.
    public string? FormError => ErrorMessage is { } own && own != ActionState.ErrorMessage ? own : null;

    /// <summary>
    /// May be null; it is handed to the runner as is.
    /// </summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    [ObservableProperty]
    private bool isAvailable;

    /// <summary>Pasted token, cleared once it connects.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string botToken = string.Empty;

    /// <summary>Username of the connected bot.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected), nameof(IsDisconnected), nameof(BotLine), nameof(ShowGroupSteps), nameof(SetupStepsText), nameof(TileSub), nameof(TileCta), nameof(HasPendingTextChanges))]
    private string? botUsername;

    /// <summary>
    /// Apply forces this to null whenever no bot is configured, so a stale chat id never shows
    /// without a bot.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroupChosen), nameof(ShowGroupSteps), nameof(CanSendTest), nameof(TileSub), nameof(HasPendingTextChanges))]
    private long? chatId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GroupLine), nameof(TileSub))]
    private string chatTitle;

    /// <summary>Groups the service offers to choose from.</summary>
    public ObservableCollection<TelegramGroupRow> Groups { get; } = new();

    /// <summary>Users the service reported, for the add-user picker.</summary>
    public ObservableCollection<TelegramUserRow> PendingUsers { get; } = new();

    /// <summary>Comma- or newline-separated user ids allowed to answer from the group.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    [NotifyPropertyChangedFor(nameof(HasAllowedUsersDraft))]
    private string allowedUserIdsText = string.Empty;

    [ObservableProperty]
    private string pollerLine = string.Empty;

    [ObservableProperty]
    private bool isPollerProblem;

    [ObservableProperty]
    private string? statusMessage;

    /// <summary>True when a bot is connected to this profile.</summary>
    public bool IsConnected => !string.IsNullOrWhiteSpace(BotUsername);

    /// <summary>Nothing is connected: the panel shows its one step.</summary>
    public bool IsDisconnected => !IsConnected;

    /// <summary>The setup checklist: a bot is connected but no group is chosen yet.</summary>
    public bool ShowGroupSteps => IsConnected && !ChatId.HasValue;

    /// <summary>A group is chosen, so a test message has somewhere to go.</summary>
    public bool CanSendTest => IsGroupChosen;

    public bool HasGroups => Groups.Count > 0;

    public bool HasPendingUsers => PendingUsers.Count > 0;

    /// <summary>
    /// Counts as a draft only once a group is chosen, and only when the text differs in canonical
    /// form, so reformatting that canonicalizes to the stored form is not a change.
    /// </summary>
    public bool HasAllowedUsersDraft
        => IsGroupChosen && Canonical(AllowedUserIdsText) != _allowedBaseline;

    /// <summary>Settings pill, e.g. "@sample_bot".</summary>
    public string BotLine
    {
        get
        {
            if (!IsConnected)
                return string.Empty;
            return $"@{BotUsername}";
        }
    }

    /// <summary>
    /// Falls back to a fixed label when the stored title is blank or whitespace.
    /// </summary>
    public string GroupLine => string.IsNullOrWhiteSpace(ChatTitle) ? "Untitled group" : ChatTitle;

    /// <summary>
    /// Interpolates BotUsername, so the text is meant for the connected state that ShowGroupSteps
    /// requires.
    /// </summary>
    public string SetupStepsText
        => $"1. Add @{BotUsername} to a supergroup and turn on Topics in the group's settings.\n" +
           $"2. Make it an administrator with the Manage topics right.\n" +
           $"3. Send /start in the group. The group appears below: press Use this group.";

    /// <summary>Tile sub: bot, then which group.</summary>
    public string TileSub
    {
        // With bot "sample_bot" and a chosen group titled "Ops" this returns "@sample_bot · Ops";
        // with no group it returns "@sample_bot · no group yet".
        get
        {
            if (!IsConnected)
                return "Run questions and updates in a forum group";
            return ChatId.HasValue
                ? $"@{BotUsername} · {GroupLine}"
                : $"@{BotUsername} · no group yet";
        }
    }

    public string TileCta => IsConnected ? "Manage" : "Connect";

    /// <summary>
    /// A token of only whitespace does not count as pending.
    /// </summary>
    public bool HasPendingTextChanges
        => !string.IsNullOrWhiteSpace(BotToken) || HasAllowedUsersDraft;

    /// <summary>Drops what was typed in the fields and never saved.</summary>
    public void DiscardTextChanges()
    {
        BotToken = string.Empty;
        // Restores the baseline's stored form, without the spaces Display adds after commas.
        AllowedUserIdsText = _allowedBaseline;
    }

    /// <summary>
    /// Initial load uses the same refresh as the refresh command.
    /// </summary>
    public Task LoadAsync() => RunGuardedAsync(RefreshAsync);

    /// <summary>
    /// Follows Telegram events while the page is open; <paramref name="post"/> runs on
    /// the UI thread.
    /// </summary>
    public void StartLiveUpdates(Action<Func<Task>> post)
    {
        ArgumentNullException.ThrowIfNull(post);
        // Detaching first means repeated starts never stack a second handler.
        StopLiveUpdates();

        var service = Service();
        // Without a service nothing is subscribed and _post stays null.
        if (service is null)
            return;

        // Set before subscribing, so the first event already finds the delegate.
        _post = post;
        service.Changed += OnServiceChanged;
    }

    public void StopLiveUpdates()
    {
        // Reads the cached field instead of calling Service(), so stopping never triggers a
        // lookup; if it was never resolved there is nothing to detach.
        var service = _service;
        if (service is not null)
            service.Changed -= OnServiceChanged;
        _post = null;
    }

    [RelayCommand]
    private Task RefreshNowAsync() => RunGuardedAsync(RefreshAsync);

    /// <summary>Connects the pasted token; a refusal shows as the error.</summary>
    [RelayCommand]
    private Task ConnectAsync()
    {
        // A blank or whitespace-only token is rejected before the service is touched.
        if (string.IsNullOrWhiteSpace(BotToken))
        {
            ErrorMessage = "Paste the token of the bot @BotFather made for you.";
            return Task.CompletedTask;
        }

        // Captured so the success path can tell whether the box was edited while the call was in
        // flight; the value is trimmed only when sent.
        var submitted = BotToken;
        StatusMessage = null;
        return RunAsync(async service =>
        {
            var result = await service.ConnectAsync(submitted.Trim());
            // The refusal becomes an exception so it reaches the shared runner like any other
            // failure.
            if (result.Refusal is { } refusal)
                throw new InvalidOperationException(refusal);

            // Only what the user did not retype since.
            if (BotToken == submitted)
                BotToken = string.Empty;
            StatusMessage = $"Connected @{result.BotUsername}.";
        });
    }

    /// <summary>
    /// Accepting a group chooses where runs happen.
    /// </summary>
    [RelayCommand]
    private Task UseGroupAsync(TelegramGroupRow? group)
    {
        // A null row is a no-op.
        if (group is null)
            return Task.CompletedTask;

        StatusMessage = null;
        return RunAsync(async service =>
        {
            var refusal = await service.UseGroupAsync(group.ChatId);

            if (refusal is not null)
                throw new InvalidOperationException(refusal);
            StatusMessage = $"Runs will post to “{group.Title}”.";
        });
    }

    [RelayCommand]
    private Task AddUserAsync(TelegramUserRow? user)
    {
        if (user is null)
            return Task.CompletedTask;

        // Built from the saved baseline, not the text box, so unsaved edits in the box are not
        // sent along with the added user.
        var ids = TelegramConfiguration.ParseUserIds(_allowedBaseline).Append(user.UserId).ToList();
        StatusMessage = null;
        return RunAsync(async service =>
        {
            var refusal = await service.SetAllowedUsersAsync(ids);

            if (refusal is not null)
                throw new InvalidOperationException(refusal);
            StatusMessage = $"{user.Name} may now answer runs.";
        });
    }

    [RelayCommand]
    private Task SaveAllowedUsersAsync()
    {
        // Stricter than Canonical: a single bad entry rejects the whole save instead of being
        // passed on.
        if (!TryParseIds(AllowedUserIdsText, out var ids))
        {
            ErrorMessage = "Enter Telegram user ids: numbers, separated by commas.";
            return Task.CompletedTask;
        }

        // The baseline is later taken from this captured text, so anything typed during the save
        // stays a draft.
        var submitted = AllowedUserIdsText;
        StatusMessage = null;
        return RunAsync(async service =>
        {
            var refusal = await service.SetAllowedUsersAsync(ids);

            if (refusal is not null)
                throw new InvalidOperationException(refusal);
            _allowedBaseline = Canonical(submitted);
            StatusMessage = "Allowed users saved.";
        });
    }

    [RelayCommand]
    private void DiscardAllowedUsers()
        => AllowedUserIdsText = _allowedBaseline;

    [RelayCommand]
    private void DiscardToken() => BotToken = string.Empty;

    /// <summary>
    /// Posts a test message to the chosen group.
    /// </summary>
    [RelayCommand]
    private Task SendTestMessageAsync()
    {
        StatusMessage = null;
        return RunAsync(async service =>
        {
            var refusal = await service.SendTestMessageAsync();

            if (refusal is not null)
                throw new InvalidOperationException(refusal);
            // GroupLine is read after the await, so the message uses the title current at that
            // moment.
            StatusMessage = $"Test message sent to “{GroupLine}”.";
        });
    }

    /// <summary>
    /// Disconnects the bot from this profile.
    /// </summary>
    [RelayCommand]
    private Task DisconnectAsync()
    {
        StatusMessage = null;
        return RunAsync(async service =>
        {
            // Disconnect has no refusal value to check; only a thrown exception counts as failure.
            await service.DisconnectAsync();
            StatusMessage = "Disconnected. The topics of past runs stay in the group.";
        });
    }

    [RelayCommand]
    private async Task OpenBotFatherAsync()
    {
        try
        {
            // The scope is disposed once the open completes, and every failure, including a
            // missing opener, is swallowed.
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetRequiredService<IFilesystemOpener>();
            await opener.OpenUrlAsync(BotFatherUrl);
        }
        catch
        {
            // No browser to open; the address in plain text still says how.
        }
    }

    /// <summary>
    /// When no service is registered this sets the error and never calls the runner.
    /// </summary>
    private Task RunAsync(Func<ITelegramConnectionService, Task> operation)
    {
        var service = Service();
        if (service is null)
        {
            ErrorMessage = "Telegram is not available in this build.";
            return Task.CompletedTask;
        }

        return SettingsActionRunner.RunAsync(
            this,
            Commits,
            ActionState,
            () => operation(service),
            refresh: SettingsRefresh.None,
            reload: RefreshAsync);
    }

    /// <summary>
    /// Exceptions from GetViewAsync propagate to whichever caller ran the refresh.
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
        Apply(await service.GetViewAsync());
    }

    /// <summary>
    /// Order matters: the draft check runs against the old baseline before it is overwritten;
    /// otherwise an edit would be judged against the freshly stored ids. If there is no draft the
    /// box shows the stored ids, so a stored form "5,7" appears as "5, 7".
    /// </summary>
    private void Apply(TelegramSetupView view)
    {
        var configuration = view.Configuration;
        BotUsername = configuration.BotUsername;
        ChatId = configuration.HasBot ? configuration.ChatId : null;
        ChatTitle = configuration.ChatTitle;
        var storedAllowed = TelegramConfiguration.FormatUserIds(configuration.AllowedUserIds);
        var allowedDraft = Canonical(AllowedUserIdsText) != _allowedBaseline;
        _allowedBaseline = storedAllowed;
        if (!allowedDraft)
            AllowedUserIdsText = Display(storedAllowed);
        // The baseline is a plain field with no change notification, so both dependent flags are
        // raised by hand.
        OnPropertyChanged(nameof(HasAllowedUsersDraft));
        OnPropertyChanged(nameof(HasPendingTextChanges));

        // Both collections are rebuilt from scratch on each refresh, and their count flags are
        // raised afterwards.
        Groups.Clear();
        foreach (var group in view.Groups)
            Groups.Add(TelegramGroupRow.From(group));
        PendingUsers.Clear();
        foreach (var web in view.Users)
            PendingUsers.Add(TelegramUserRow.From(web));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(HasPendingUsers));

        (PollerLine, IsPollerProblem) = Describe(view.Poller, configuration);
    }

    /// <summary>
    /// Words for the listener's state, flagged as a problem when the user
    /// has to act or wait.
    /// </summary>
    internal static (string Text, bool Problem) Describe(
        TelegramPollerStatus status,
        TelegramConfiguration configuration)
    {
        // With no bot the text is empty and no problem is flagged, whatever the listener state.
        if (!configuration.HasBot)
            return (string.Empty, false);

        // NotConfigured counts as a problem only when the status carries a detail; NotEnabled and
        // RateLimited are not problems, and unknown states fall to the default text.
        return status.State switch
        {
            TelegramPollerState.NotEnabled =>
                ("Paused: Zensavex reads the bot only while Automation is on (General › Experimental features).", false),
            TelegramPollerState.NotConfigured =>
                (status.Detail ?? "Not connected.", status.Detail is not null),
            TelegramPollerState.Starting =>
                ("Checking the bot…", false),
            TelegramPollerState.Listening =>
                ("Listening. Send /start in your group.", false),
            TelegramPollerState.Ready =>
                ("Connected. Listening for answers in the group.", false),
            TelegramPollerState.WebhookConflict =>
                ($"Stopped: this bot delivers updates to a webhook" +
                 $"{(status.Detail is { } where ? $" ({where})" : string.Empty)}. " +
                 "Zensavex never changes a bot's webhook; connect a separate bot made for Zensavex.", true),
            TelegramPollerState.TokenRejected =>
                ("Stopped: Telegram rejected the token. Connect the bot again.", true),
            TelegramPollerState.TooManyPollers =>
                ("Another program is reading this bot's updates. Zensavex tries again every minute.", true),
            TelegramPollerState.NetworkDown =>
                ("Can't reach Telegram right now. Zensavex keeps trying.", true),
            TelegramPollerState.RateLimited =>
                ("Telegram asked Zensavex to slow down. Trying again shortly.", false),
            _ => ("Zensavex reads the bot while the app runs.", false),
        };
    }

    private ITelegramConnectionService? Service()
    {
        // After the first call the cached result is returned, including a null one.
        if (_serviceResolved)
            return _service;

        // The scope is disposed right after the lookup, while the resolved instance is kept in
        // _service.
        using var scope = _scopeFactory.CreateScope();
        _service = scope.ServiceProvider.GetService<ITelegramConnectionService>();
        _serviceResolved = true;
        return _service;
    }

    private void OnServiceChanged(object? sender, EventArgs e)
    {
        // Copied to a local so a StopLiveUpdates that clears the field between the check and the
        // call cannot cause a null invocation.
        var post = _post;
        // The event may arrive on any thread; the refresh runs through the posted delegate instead
        // of here.
        post?.Invoke(RefreshQuietlyAsync);
    }

    private async Task RefreshQuietlyAsync()
    {
        // Failures are swallowed so a background refresh raises no error.
        try
        {
            await RefreshAsync();
        }
        catch
        {
            // Runs in the background; the next explicit action shows errors.
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, dropping empty entries. NumberStyles.None
    /// rejects signs, spaces and group separators; values that are zero, negative or overflow a
    /// long fail the whole parse. Duplicates are dropped, keeping the first: "12, 5;12" gives [12,
    /// 5]. Empty or null text succeeds with an empty list.
    /// </summary>
    private static bool TryParseIds(string? text, out List<long> ids)
    {
        ids = new List<long>();
        foreach (var token in (text ?? string.Empty).Split([',', ';', ' ', '\n', '\r', '\t'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (!long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || value <= 0)
            {
                return false;
            }

            if (!ids.Contains(value))
                ids.Add(value);
        }

        return true;
    }

    /// <summary>
    /// Both sides of every draft comparison pass through this same parse and format, so formatting
    /// differences cancel out.
    /// </summary>
    private static string Canonical(string? text)
        => TelegramConfiguration.FormatUserIds(TelegramConfiguration.ParseUserIds(text));

    /// <summary>
    /// Display-only form; the baseline itself keeps the plain commas.
    /// </summary>
    private static string Display(string stored)
        => stored.Replace(",", ", ", StringComparison.Ordinal);
}
