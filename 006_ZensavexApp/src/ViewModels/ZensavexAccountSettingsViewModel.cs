using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Settings <c>Zensavex account</c> card, and the sidebar header for it.
/// The service is optional: with none registered the card says the account is not available. The service
/// resolves lazily; presentation copy lives in <see cref="ZensavexAccountPresentation"/>, sign-out text in
/// <see cref="ZensavexAccountSignOut"/>, the machine's name in <see cref="ZensavexAccountCopy"/>.
/// </summary>
public partial class ZensavexAccountSettingsViewModel : ViewModelBase
{
    /// <summary>The exact line the card shows when the account assembly is not in this build.</summary>
    internal const string NotAvailableMessage = "The Zensavex account is not available in this build.";

    /// <summary>The line the card keeps when no address is typed.</summary>
    internal const string NoAddressMessage = "Enter the address of your Zensavex server.";

    public const string HeaderAttentionTitle = "Zensavex account needs you";

    /// <summary>How old the stored profile may be before showing the card checks it again.</summary>
    internal static readonly TimeSpan ProfileCheckAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Apply raises a change for every name in this list after each new view. A computed property
    /// that reads _view but is missing here will never refresh its binding, so add any new one.
    /// </summary>
    private static readonly string[] Derived =
    [
        nameof(IsLoaded), nameof(Phase), nameof(IsSignedOut), nameof(IsSigningIn), nameof(IsSignedIn),
        nameof(IsParked), nameof(IsUnavailable), nameof(NeedsUpdate), nameof(HasIdentity), nameof(CardTitle),
        nameof(EmailLine), nameof(HasEmailLine), nameof(ServerLabel), nameof(Initial), nameof(ShowSignedInBadge),
        nameof(SigningInLine), nameof(AttentionSentence), nameof(HasAttentionSentence), nameof(ProblemLine),
        nameof(HasProblemLine), nameof(ShowAddressForm), nameof(ShowSignInButton), nameof(SignInLabel),
        nameof(BrowserFootnote), nameof(HasBrowserFootnote), nameof(ShowOtherServerLink), nameof(ShowManageOnWeb),
        nameof(ShowSignOut), nameof(ShowForget), nameof(ShowCheckForUpdates), nameof(ShowTryAgain),
        nameof(HasPendingTextChanges), nameof(CanManageWebhooks), nameof(WebhooksLine), nameof(WebhooksDot),
        nameof(HasWebhooksDot), nameof(IsWebhooksOk), nameof(IsWebhooksPending), nameof(IsWebhooksProblem),
        nameof(WebhooksButtonLabel), nameof(WebhooksButtonName), nameof(WebhooksSignedInLine), nameof(KeyLine),
        nameof(KeyProblem), nameof(ShowKeyRepair), nameof(ShowNoWebhooks), nameof(NoWebhooksLine),
        nameof(WebhooksAccountLine), nameof(SearchValue), nameof(HeaderTitle), nameof(HeaderSubtitle),
        nameof(ShowHeaderInitial), nameof(ShowHeaderGlyph), nameof(HeaderNeedsYou), nameof(HeaderAttentionDetail),
        nameof(HeaderAttentionAccessibleName), nameof(HeaderAccessibleName)
    ];

    private readonly IServiceScopeFactory _scopeFactory;
    private IZensavexServerAccountService? _service;
    private bool _serviceResolved;
    private bool? _registered;
    private ZensavexAccountOptions? _options;
    private TimeProvider? _clock;
    private SettingsCommitCoordinator? _ownQueue;
    private Action<Func<Task>>? _post;
    private bool _subscribed;
    private Task? _load;
    private bool _checkedOnShow;
    private Task? _showing;
    private ZensavexServerAccountView _view = ZensavexServerAccountView.SignedOut;

    [ObservableProperty]
    private bool showOtherServer;

    [ObservableProperty]
    private string serverAddress = string.Empty;

    /// <summary>True on macOS. Platform, settable at construction.</summary>
    internal bool IsMac { get; init; } = OperatingSystem.IsMacOS();

    public SettingsSaveState ActionState { get; } = new SettingsSaveState();

    public SettingsSaveState KeyActionState { get; } = new SettingsSaveState();

    public ZensavexAccountSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        // Addresses are trimmed before they are compared or committed. A blank or whitespace-only
        // address fails validation with NoAddressMessage and never reaches
        // BeginAddressSignInAsync.
        AddressDraft = new SettingsDraftGroup<string>(
            () => ServerAddress,
            value => ServerAddress = value,
            BeginAddressSignInAsync)
        {
            Coordinator = () => Commits,
            Normalize = value => (value ?? "").Trim(),
            Validate = value => string.IsNullOrWhiteSpace(value) ? NoAddressMessage : null,
            Committed = _ =>
            {
                // The address is committed, so the picker state folds away and the draft starts over empty.
                ShowOtherServer = false;
                AddressDraft.Load("");
            }
        };
        AddressDraft.Track(this, nameof(ServerAddress));
        AddressDraft.PropertyChanged += (_, e) =>
        {
            // IsDirty feeds HasPendingTextChanges, which is not in Derived, so it is raised here
            // when the draft's dirtiness flips.
            if (e.PropertyName == nameof(SettingsDraftGroup<>.IsDirty))
            {
                OnPropertyChanged(nameof(HasPendingTextChanges));
            }
        };
    }

    /// <summary>The name this machine's terminal wears on rows, from <see cref="IsMac"/>.</summary>
    public string ThisMachine => ZensavexAccountCopy.ThisMachine(IsMac);

    /// <summary>The surface's pending-actions registry.</summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>Jumps to a settings section — the card's button on an older server links to Updates.</summary>
    public Action<SettingsLinkTarget>? Navigate { get; set; }

    /// <summary>The server draft: its address, from the last load or the last commit.</summary>
    public SettingsDraftGroup<string> AddressDraft { get; }

    /// <summary>True when the account service is registered; asked once. The card says the account is
    /// not available when it is false.</summary>
    public bool HasService
    {
        get
        {
            // The answer is cached in a nullable bool, so registration is looked up once even when
            // the answer is false.
            if (_registered is { } resolved) return resolved;
            var registered = IsRegistered();
            _registered = registered;
            return registered;
        }
    }

    /// <summary>True when the loaded service lets the signed-out state choose another server.</summary>
    public bool AllowsCustomServer => Options.AllowCustomServer;

    /// <summary>The current account view (test seam).</summary>
    internal ZensavexServerAccountView View => _view;

    /// <summary>
    /// True once the service has answered at least one snapshot. Until then every presentation
    /// below holds at its signed-out default.
    /// </summary>
    public bool IsLoaded { get; private set; }

    // ---------------------------------------------------------------- presentation

    /// <summary>
    /// The whole presentation question, answered once: which phase the card is in.
    /// </summary>
    public ZensavexServerAccountPhase Phase => _view.Phase;

    /// <summary>
    /// Every phase flag below requires Available. With the account unreadable, outdated or in
    /// error, IsSignedOut, IsSigningIn and IsSignedIn are all false at once.
    /// </summary>
    private bool Available => _view.Availability == ZensavexAccountAvailability.Available;

    public bool IsSignedOut => Available && _view.Phase == ZensavexServerAccountPhase.SignedOut;
    public bool IsSigningIn => Available && _view.Phase == ZensavexServerAccountPhase.SigningIn;
    public bool IsSignedIn => Available && _view.Phase == ZensavexServerAccountPhase.SignedIn;

    /// <summary>Signed in before, but the sign-in is no longer usable.</summary>
    public bool IsParked => ZensavexAccountPresentation.IsParked(_view);

    public bool IsUnavailable => !Available;

    /// <summary>True when the server needs a newer app.</summary>
    public bool NeedsUpdate => ZensavexAccountPresentation.NeedsUpdate(_view);

    /// <summary>True when the account identifies someone (signed in, or parked). False shows nothing
    /// identifying.</summary>
    public bool HasIdentity => IsSignedIn || IsParked;

    /// <summary>
    /// The title falls back from the display name, to the trimmed email, to the fixed "Zensavex
    /// account". EmailLine compares against this result, so an email used as the title is not
    /// repeated.
    /// </summary>
    public string CardTitle =>
        HasIdentity ? ZensavexAccountPresentation.DisplayName(_view) ?? NonBlank(_view.Email) ?? "Zensavex account" :
        IsSigningIn ? "Signing in…" :
        IsUnavailable ? "Zensavex account" :
        "Sign in to Zensavex";

    /// <summary>The email under a signed-in name. Omitted when it is the same line as the name.</summary>
    public string? EmailLine =>
        HasIdentity && NonBlank(_view.Email) is { } email && email != CardTitle ? email : null;

    public bool HasEmailLine => EmailLine is not null;

    /// <summary>The server's own line.</summary>
    public string ServerLabel => ZensavexAccountPresentation.ServerLabel(_view);

    /// <summary>The avatar tile's initial.</summary>
    public string Initial => ZensavexAccountPresentation.Initial(_view);

    public bool ShowSignedInBadge => IsSignedIn;

    public string OptionalLine =>
        $"Optional. Zensavex keeps working on {ThisMachine} without an account.";

    public string SigningInLine =>
        $"Waiting for your browser… Finish signing in on {NonBlank(_view.ServerHost) ?? ZensavexCloud.Host}.";

    /// <summary>The event in a sentence. Null when there is no event to carry.</summary>
    public string? AttentionSentence =>
        ZensavexAccountPresentation.AttentionSentence(_view, AllowsCustomServer, IsMac);

    public bool HasAttentionSentence => AttentionSentence is not null;

    /// <summary>What a sign-in attempt failed with, as text. Null when there is nothing to report.</summary>
    public string? ProblemLine =>
        (IsSignedOut || IsParked || _view.Availability == ZensavexAccountAvailability.Unreadable) ||
        (IsSignedIn && _view.Attention == ZensavexAccountAttention.None)
            ? ZensavexAccountPresentation.SignInProblem(_view)
            : null;

    public bool HasProblemLine => ProblemLine is not null;

    /// <summary>True while the signed-out state shows the address form, not the built-in choice.</summary>
    public bool ShowAddressForm => ShowOtherServer && IsSignedOut && AllowsCustomServer;

    /// <summary>True when the card shows its sign-in action button: signed out without the address form,
    /// parked, or with an unreadable account.</summary>
    public bool ShowSignInButton =>
        (IsSignedOut && !ShowAddressForm) || IsParked || _view.Availability == ZensavexAccountAvailability.Corrupt;

    public string SignInLabel => SignInAction?.Label ?? "Sign in with browser…";

    /// <summary>Where the action button points (test seam); Zensavex Cloud when the state has no sign-in action.</summary>
    internal ZensavexSignInTarget SignInTarget => SignInAction?.Target ?? ZensavexSignInTarget.ZensavexCloud;

    /// <summary>The state's one sign-in action, when it has one.</summary>
    private ZensavexAccountAction? SignInAction => ZensavexAccountPresentation.Action(_view, AllowsCustomServer) is { IsSignIn: true } action
        ? action
        : null;

    /// <summary>The destination named before the click. Null when the address in the form does not
    /// parse, or when no sign-in action shows.</summary>
    public string? BrowserFootnote =>
        BrowserHost is { } host ? $"Your browser opens {host}." : null;

    public bool HasBrowserFootnote => BrowserFootnote is not null;

    /// <summary>
    /// In the address form, the footnote shows the parsed authority only when the typed address
    /// parses. For the sign-in button, a stored-server target falls back to the cloud host when the
    /// view has no host.
    /// </summary>
    private string? BrowserHost => ShowAddressForm
        ? ZensavexServerOrigin.TryParse(ServerAddress, true, out var origin, out _) ? origin.Authority : null
        : ShowSignInButton
            ? SignInTarget is ZensavexSignInTarget.StoredServerTarget
                ? NonBlank(_view.ServerHost) ?? ZensavexCloud.Host
                : ZensavexCloud.Host
            : null;

    /// <summary>"Use another Zensavex server…" in the signed-out state.</summary>
    public bool ShowOtherServerLink => IsSignedOut && AllowsCustomServer && !ShowOtherServer;

    public bool ShowManageOnWeb => ZensavexAccountPresentation.OffersManageOnWeb(_view);

    /// <summary>Sign out, when there is an identity to sign out of.</summary>
    public bool ShowSignOut => HasIdentity;

    /// <summary>Forget, when the account could not be read.</summary>
    public bool ShowForget => _view.Availability == ZensavexAccountAvailability.Corrupt;

    public bool ShowCheckForUpdates =>
        NeedsUpdate || _view.Availability == ZensavexAccountAvailability.Newer;

    public bool ShowTryAgain => _view.Availability == ZensavexAccountAvailability.Unreadable;

    /// <summary>True while the address form holds a non-blank address that differs from the stored one;
    /// it counts toward the bar.</summary>
    public bool HasPendingTextChanges => ShowAddressForm && AddressDraft.IsDirty && !string.IsNullOrWhiteSpace(ServerAddress);

    /// <summary>Puts the address field back to the stored choice. The card's own Discard.</summary>
    public void DiscardTextChanges() => ServerAddress = AddressDraft.Baseline;

    public bool CanManageWebhooks => IsSignedIn && !NeedsUpdate;

    public string WebhooksLine
    {
        get
        {
            // The checks run in priority order. Unavailable and outdated states win over phase,
            // and parked is tested before the plain signed-out text.
            if (IsUnavailable)
                return _view.Availability == ZensavexAccountAvailability.Newer
                    ? "Update Zensavex to use webhooks"
                    : "Zensavex couldn't read your Zensavex account";
            if (NeedsUpdate) return $"{ServerLabel} needs a newer Zensavex";
            if (IsSigningIn) return "Signing in…";
            if (IsParked)
                return SignInTarget is ZensavexSignInTarget.StoredServerTarget
                    ? $"Sign in again to {ServerLabel} to use webhooks"
                    : "Sign in to Zensavex Cloud to use webhooks";
            if (!IsSignedIn) return "Needs a Zensavex account";
            if (!_view.OffersTriggers) return $"{ServerLabel} doesn't offer webhooks yet";
            if (_view.DeviceKeyConfirmed) return $"On · {ServerLabel}";
            return _view.DeviceKeyProblem is null
                ? "Set up when you create your first webhook"
                : $"{Capitalized(ThisMachine)}'s device key isn't set up · {ServerLabel}";
        }
    }

    /// <summary>
    /// Problem states win over pending. A signed-in account on a server without triggers shows no
    /// dot, and so does one with no key yet and no key problem.
    /// </summary>
    public ConnectionStatusDot WebhooksDot =>
        IsUnavailable || NeedsUpdate || IsParked ? ConnectionStatusDot.Problem :
        IsSigningIn ? ConnectionStatusDot.Pending :
        IsSignedIn && _view.OffersTriggers
            ? _view.DeviceKeyConfirmed ? ConnectionStatusDot.Ok
            : _view.DeviceKeyProblem is null ? ConnectionStatusDot.None
            : ConnectionStatusDot.Problem
            : ConnectionStatusDot.None;

    public bool HasWebhooksDot => WebhooksDot != ConnectionStatusDot.None;
    public bool IsWebhooksOk => WebhooksDot == ConnectionStatusDot.Ok;
    public bool IsWebhooksPending => WebhooksDot == ConnectionStatusDot.Pending;
    public bool IsWebhooksProblem => WebhooksDot == ConnectionStatusDot.Problem;

    public string WebhooksButtonLabel => CanManageWebhooks ? "Manage" : IsSignedOut || IsParked || _view.Availability == ZensavexAccountAvailability.Unreadable ? "Sign in…" : "Zensavex account…";
    /// <summary>
    /// The accessible name is chosen by matching the label text, so changing "Sign in…" in
    /// WebhooksButtonLabel changes this result too.
    /// </summary>
    public string WebhooksButtonName => WebhooksButtonLabel == "Sign in…" ? "Sign in to Zensavex" : CanManageWebhooks ? "Manage Zensavex webhooks" : "Open Zensavex account settings";

    public string WebhooksSignedInLine => $"Signed in as {(ZensavexAccountPresentation.DisplayName(_view) ?? NonBlank(_view.Email) ?? "Zensavex account")} · {ServerLabel}";

    /// <summary>The line of the device key row.</summary>
    public string KeyLine =>
        _view.DeviceKeyConfirmed
            ? $"{Capitalized(ThisMachine)}'s device key is set up: {ServerLabel} encrypts webhook deliveries to it."
            : KeyProblem is null
                ? $"Zensavex sets up {ThisMachine}'s device key when you create your first webhook."
                : $"{Capitalized(ThisMachine)}'s device key isn't set up yet.";

    /// <summary>Below the key row: the webhook content path and where the keys live.</summary>
    public string WebhooksFootnote =>
        $"A webhook's content reaches {ThisMachine} encrypted to its device key; the sign-in and the key " +
        "stay in the system's secret store, never in a workflow or a log.";

    /// <summary>What a key setup attempt failed with, when signed in without a set-up key.</summary>
    public string? KeyProblem =>
        IsSignedIn && !_view.DeviceKeyConfirmed ? NonBlank(_view.DeviceKeyProblem) : null;

    public bool ShowKeyRepair => KeyProblem is not null;

    /// <summary>Signed in to a server that offers no webhooks.</summary>
    public bool ShowNoWebhooks => IsSignedIn && !_view.OffersTriggers;

    public string NoWebhooksLine => $"{ServerLabel} doesn't offer webhooks yet.";

    public string WebhooksAccountLine =>
        IsSigningIn
            ? "Finish signing in in your browser; webhooks are set up here afterwards."
            : AttentionSentence ?? "Webhooks need a Zensavex account.";

    // ---------------------------------------------------------------- search (the surface's header)

    public string HeaderTitle => HasIdentity
        ? ZensavexAccountPresentation.SidebarName(_view)
        : IsSigningIn ? "Signing in…" : IsUnavailable ? "Zensavex account" : "Sign in to Zensavex";

    public string HeaderSubtitle =>
        ZensavexAccountPresentation.AttentionShort(_view, AllowsCustomServer) ??
        (IsSignedIn ? ServerLabel : IsSigningIn ? "Finish in your browser" : "Optional");

    public bool ShowHeaderInitial => HasIdentity;
    public bool ShowHeaderGlyph => !HasIdentity;

    public bool HeaderNeedsYou => IsUnavailable || NeedsUpdate || IsParked;
    public string? HeaderAttentionDetail => HeaderNeedsYou ? AttentionSentence : null;

    public string? HeaderAttentionAccessibleName =>
        HeaderNeedsYou ? $"Zensavex account. Needs you: {HeaderSubtitle}" : null;

    public string HeaderAccessibleName =>
        HeaderAttentionAccessibleName ??
        (IsSignedIn
            ? ZensavexAccountPresentation.DisplayName(_view) is { } name
                ? $"Zensavex account, signed in as {name}, {ServerLabel}"
                : $"Zensavex account, signed in, {ServerLabel}"
            : IsSigningIn ? "Zensavex account, signing in. Finish in your browser" : "Zensavex account, not signed in");

    /// <summary>
    /// Null until the first view arrives, so search shows no account state before anything is
    /// loaded.
    /// </summary>
    public SettingsSearchValue? SearchValue => IsLoaded
        ? HeaderNeedsYou
            ? new SettingsSearchValue(HeaderSubtitle, true)
            : IsSignedIn
                ? new SettingsSearchValue($"Signed in · {ServerLabel}", false)
                : IsSigningIn ? new SettingsSearchValue("Signing in…", false) : new SettingsSearchValue("Not signed in", false)
        : null;

    // ---------------------------------------------------------------- lifecycle

    /// <summary>Loads once. A failed load clears its task so the next call retries.</summary>
    public Task EnsureLoadedAsync()
    {
        // A finished load that left an ErrorMessage is dropped so the next call starts a fresh
        // LoadAsync. A successful or still-running load is reused, so a load happens at most once
        // per success.
        if (_load is { IsCompleted: true } done && ErrorMessage is not null) _load = null;
        return _load ??= LoadAsync();
    }

    public Task LoadAsync() => RunGuardedAsync(RefreshAsync);

    /// <summary>
    /// Subscribes to the service's change notifications. Each one triggers a quiet refresh on the UI thread.
    /// </summary>
    public void StartLiveUpdates(Action<Func<Task>> post)
    {
        ArgumentNullException.ThrowIfNull(post);
        // Restarting first drops any earlier subscription and post delegate, so the handler is
        // never attached twice.
        StopLiveUpdates();
        if (!HasService || Service() is not { } service) return;
        _post = post;
        service.Changed += OnServiceChanged;
        _subscribed = true;
    }

    public void StopLiveUpdates()
    {
        // Unsubscribes only when a subscription was made, so calling Stop twice, or without a
        // Start, does nothing.
        if (_subscribed) _service?.Changed -= OnServiceChanged;
        _subscribed = false;
        _post = null;
    }

    /// <summary>
    /// The settings surface calls this each time the card becomes the visible section. Once loaded and
    /// signed in, it re-checks the account when the stored profile is older than <see cref="ProfileCheckAge"/>;
    /// age is computed from <see cref="ZensavexServerAccountView.ProfileCheckedAt"/> and a value in the future is
    /// treated as fresh. Runs once per card life; a failed check is muted.
    /// </summary>
    public Task OnShownAsync()
    {
        // The service check comes before anything else, so with no service registered the method
        // never loads or awaits anything.
        if (_checkedOnShow || !HasService || Service() is not { } service) return Task.CompletedTask;
        // A check already in flight is awaited, not started again.
        return _showing is { IsCompleted: false } showing ? showing : _showing = ShowAsync();
    }

    private async Task ShowAsync()
    {
        await EnsureLoadedAsync();
        // _checkedOnShow is set only when a check really runs. If the profile is still fresh, the
        // next showing looks at its age again. Example: a profile checked 4 minutes ago is
        // skipped, and one checked 12 minutes ago is checked. A ProfileCheckedAt in the future
        // gives a negative age, which is below 10 minutes, so it counts as fresh.
        if (_checkedOnShow || !IsSignedIn || Service() is not { } service) return;
        // A recently checked profile needs no second look.
        if (_view.ProfileCheckedAt is { } checkedAt &&
            Clock.GetUtcNow() - checkedAt < ProfileCheckAge)
            return;
        _checkedOnShow = true;
        try
        {
            // When the account comes back Missing, the card is not refreshed here.
            if (await service.RefreshAccountAsync() == ZensavexAccountCheck.Skipped) return;
        }
        catch
        {
            return; // detection only: the card as shown stands
        }
        // This refresh is quiet, so a failed read after a successful check leaves the card as it
        // was.
        await RefreshQuietlyAsync();
    }

    // ---------------------------------------------------------------- actions

    [RelayCommand]
    private Task SignInAsync()
    {
        // A click while an action is saving is ignored instead of queuing a second sign-in.
        if (ActionState.IsSaving) return Task.CompletedTask;
        // The target is read before the run starts. A view that changes while the commit is queued
        // cannot redirect this sign-in.
        var target = SignInTarget;
        return RunAsync(ActionState, async service =>
        {
            var error = await service.BeginSignInAsync(target);
            // A non-null error string is turned into an exception so the commit path reports it as
            // the action's failure.
            if (error is not null) throw new InvalidOperationException(error);
            return null;
        });
    }

    /// <summary>Switches from the built-in account choice to the custom-address form in place.</summary>
    [RelayCommand]
    private void UseOtherServer()
    {
        if (AllowsCustomServer) ShowOtherServer = true;
    }

    /// <summary>Returns from the custom-address form to the built-in account choice.</summary>
    [RelayCommand]
    private void UseZensavexCloud()
    {
        DiscardTextChanges();
        AddressDraft.State.Clear();
        ShowOtherServer = false;
    }

    /// <summary>
    /// Backs out of a sign-in attempt: the service cancels it, then the card refreshes to what the
    /// service now reports.
    /// </summary>
    [RelayCommand]
    private Task CancelSignInAsync()
    {
        // The cancel is sent and the action error cleared before the refresh, so the card shows
        // what the service reports after cancelling.
        if (Service() is not { } s) return Task.CompletedTask;
        s.CancelSignIn();
        ActionState.Clear();
        return RunGuardedAsync(RefreshAsync);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (ActionState.IsSaving || Service() is null) return;
        // The view is captured once, so the confirmation and the sign-out both name the same
        // account even if a live refresh replaces _view in between.
        var shown = _view;
        // Confirm first, naming what the sign-out facts and the shown view say is there.
        bool confirmed;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            confirmed = await ZensavexAccountSignOut.ConfirmAsync(
                scope.ServiceProvider.GetService<IZensavexAccountSignOutFacts>(),
                scope.ServiceProvider.GetRequiredService<IConfirmDialogService>(),
                shown, IsMac);
        }
        catch (Exception error) // a confirmation that fails still settles the click
        {
            ActionState.Clear();
            // The dialog error is redacted before it reaches the card, because exception text can
            // carry addresses or credentials.
            ActionState.ErrorMessage = GitUrlSecurity.RedactText(error.Message);
            return;
        }
        // A declined confirmation leaves ActionState untouched.
        if (!confirmed) return; // declined: nothing ran, the card stands
        await RunAsync(ActionState, async service =>
            (await ZensavexAccountSignOut.SignOutAsync(service, shown, IsMac)).Line);
    }

    [RelayCommand]
    private Task ForgetAsync() =>
        ActionState.IsSaving
            ? Task.CompletedTask
            : RunAsync(
                ActionState,
                async service => await service.SignOutAsync() == ZensavexSignOutResult.Forgotten
                    ? ZensavexAccountSignOut.ResultLine(ZensavexSignOutResult.Forgotten, ServerLabel, IsMac)
                    : "Signed out. Zensavex forgot the account file it couldn't read.");

    [RelayCommand]
    private Task SetUpDeviceKeyAsync() =>
        KeyActionState.IsSaving
            ? Task.CompletedTask
            : RunAsync(
                KeyActionState,
                async service =>
                {
                    var error = await service.SetUpDeviceKeyAsync();
                    if (error is not null) throw new InvalidOperationException(error);
                    return $"{Capitalized(ThisMachine)}'s device key is set up.";
                });

    [RelayCommand]
    private Task TryAgainAsync() => LoadAsync();

    /// <summary>Takes the older-server card to the Updates settings section.</summary>
    [RelayCommand]
    private void CheckForUpdates() => Navigate?.Invoke(SettingsLinkTarget.Updates);

    /// <summary>Opens the account page of the server the sign-in actually landed on.</summary>
    [RelayCommand]
    private Task ManageOnWebAsync()
    {
        var url = ZensavexLinks.ManageAccountUrl(_view.ServerAddress);
        return url is null ? Task.CompletedTask : OpenUrlAsync(url);
    }

    /// <summary>Opens the privacy page on what the account covers, in the browser.</summary>
    [RelayCommand]
    private Task OpenPrivacyAsync() => OpenUrlAsync("https://docs.example/help/privacy/#account-and-cloud");

    // ---------------------------------------------------------------- internals

    /// <summary>
    /// The address form's commit: begins a sign-in at the committed address, then refreshes quietly.
    /// </summary>
    private async Task BeginAddressSignInAsync(string address)
    {
        // Throwing here lets the draft's commit report that the account is not available.
        var service = Service() ?? throw new InvalidOperationException(NotAvailableMessage);
        // The earlier action error is cleared so it does not sit beside the new sign-in.
        ActionState.Clear();
        var error = await service.BeginSignInAsync(ZensavexSignInTarget.Address(address));
        if (error is not null) throw new InvalidOperationException(error);
        await RefreshQuietlyAsync();
    }

    private async Task RunAsync(SettingsSaveState state, Func<IZensavexServerAccountService, Task<string?>> operation)
    {
        var service = Service();
        if (service is null)
        {
            // With no service, the action settles immediately with NotAvailableMessage and nothing
            // is queued.
            state.Clear();
            state.ErrorMessage = NotAvailableMessage;
            return;
        }
        // The operation's result line is stored in this local, and the last lambda reads it after
        // the commit runs. It stays null until the operation finishes.
        string? line = null;
        // Without a surface coordinator, the card queues through its own coordinator. It is
        // created once, so the card's actions still run one at a time.
        await (Commits ?? (_ownQueue ??= new SettingsCommitCoordinator())).CommitAsync(
            state,
            async () => line = await operation(service),
            SettingsRefresh.None,
            null,
            null,
            RefreshAsync,
            () => line);
    }

    private async Task RefreshAsync()
    {
        if (Service() is not { } service) return;
        var view = await service.GetViewAsync();
        Apply(view);
    }

    private void Apply(ZensavexServerAccountView view)
    {
        _view = view;
        IsLoaded = true;
        // Once the account leaves SignedOut, the address form has no place on the card, so the
        // picker resets before the derived properties are raised.
        if (view.Phase != ZensavexServerAccountPhase.SignedOut && ShowOtherServer)
            ShowOtherServer = false; // a phase moved past the form: the picker state folds away
        foreach (var name in Derived)
            OnPropertyChanged(name);
    }

    private void OnServiceChanged(object? sender, EventArgs e)
    {
        // _post is null after StopLiveUpdates, so a change that arrives late is ignored instead of
        // posted.
        if (_post is not { } post) return;
        // The refresh is handed to the caller's post delegate, which is given to run it on the UI
        // thread. A failed refresh is swallowed.
        post(RefreshQuietlyAsync);
    }

    /// <summary>A refresh that errors loses nothing: the card keeps what it showed and the next command reports.</summary>
    private async Task RefreshQuietlyAsync()
    {
        try
        {
            await RefreshAsync();
        }
        catch
        {
        }
    }

    private async Task OpenUrlAsync(string url)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenUrlAsync(url);
        }
        catch
        {
            // best-effort, like the other settings' page links
        }
    }

    /// <summary>
    /// With no options registered, the card falls back to the Release options.
    /// </summary>
    private ZensavexAccountOptions Options =>
        _options ??= Resolve<ZensavexAccountOptions>() ?? ZensavexAccountOptions.Release;

    /// <summary>
    /// With no TimeProvider registered, profile age is measured with the system clock.
    /// </summary>
    private TimeProvider Clock => _clock ??= Resolve<TimeProvider>() ?? TimeProvider.System;

    /// <summary>
    /// Each lookup opens its own scope and disposes it before returning.
    /// </summary>
    private T? Resolve<T>() where T : class
    {
        using var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetService<T>();
    }

    private IZensavexServerAccountService? Service()
    {
        // The resolved flag caches a null result too, so a missing service is not looked up again
        // on every call.
        if (_serviceResolved) return _service;
        _service = Resolve<IZensavexServerAccountService>();
        _serviceResolved = true;
        return _service;
    }

    private bool IsRegistered()
    {
        using var scope = _scopeFactory.CreateScope();
        // When IServiceProviderIsService is available, registration is checked without building
        // the service. Otherwise the service is resolved once to find out.
        return scope.ServiceProvider.GetService<IServiceProviderIsService>() is { } isService
            ? isService.IsService(typeof(IZensavexServerAccountService))
            : scope.ServiceProvider.GetService<IZensavexServerAccountService>() is not null;
    }

    /// <summary>
    /// Example: "  ada@x  " becomes "ada@x", and blank or null becomes null.
    /// </summary>
    private static string? NonBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Only the first character is upper-cased, with the invariant culture. Example: "abc" becomes
    /// "Abc", and an empty string comes back unchanged.
    /// </summary>
    private static string Capitalized(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// These properties read ServerAddress rather than _view, so Apply's list never raises them.
    /// They are raised here instead.
    /// </summary>
    partial void OnServerAddressChanged(string value)
    {
        OnPropertyChanged(nameof(BrowserFootnote));
        OnPropertyChanged(nameof(HasBrowserFootnote));
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    /// <summary>
    /// These properties depend on ShowOtherServer, which Apply does not re-raise unless the phase
    /// folds the picker.
    /// </summary>
    partial void OnShowOtherServerChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAddressForm));
        OnPropertyChanged(nameof(ShowSignInButton));
        OnPropertyChanged(nameof(ShowOtherServerLink));
        OnPropertyChanged(nameof(BrowserFootnote));
        OnPropertyChanged(nameof(HasBrowserFootnote));
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }
}
