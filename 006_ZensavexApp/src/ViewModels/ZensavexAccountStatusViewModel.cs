using System;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services.ZensavexServer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The sidebar's Account row: who's signed in, at the bottom of the navigation rail. It holds no
/// sign-in state of its own: it renders a <see cref="ZensavexServerAccountView"/>, turns its menu into
/// <see cref="ZensavexAccountAction"/>s, and hands each one to the service, whose <c>Changed</c> we
/// listen to.
/// </summary>
public partial class ZensavexAccountStatusViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The row shows this when the service was registered but couldn't be resolved, or when the
    /// first read failed. It looks signed out but flags that the account couldn't be read, rather
    /// than claiming nobody is signed in.
    /// </summary>
    internal static readonly ZensavexServerAccountView UnreadableView =
        ZensavexServerAccountView.SignedOut with
        {
            Availability = ZensavexAccountAvailability.Unreadable,
            Attention = ZensavexAccountAttention.Unavailable,
        };

    internal const string SignInHint = "Sign in to Zensavex (optional)";
    internal const string SigningInText = "Signing in…";
    internal const string SignOutFailedTitle = "Couldn't sign out of Zensavex";
    internal const string SignInFailedTitle = "Couldn't sign in to Zensavex";
    internal const string OpenOnWebFailedTitle = "Couldn't open the account page";
    internal const string SignOutNoticeTitle = "Zensavex account";

    readonly IServiceScopeFactory _scopeFactory;
    readonly Action<Func<Task>> _post;

    IZensavexServerAccountService? _service;
    bool _serviceResolved;
    bool _serviceBroken;

    ZensavexAccountOptions? _options;
    bool _hasRead;
    bool _subscribed;
    bool _disposed;

    [ObservableProperty] bool isAvailable;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToolTipText), nameof(AccessibleName))]
    bool isLoaded;

    public ZensavexAccountStatusViewModel()
    {
        // This constructor runs posted work inline and leaves _scopeFactory null. Service() then
        // always returns null, so the row never loads an account and every command returns early.
        _post = work => work();
    }

    /// <summary>
    /// If the account service isn't registered, the row doesn't display.
    /// </summary>
    public ZensavexAccountStatusViewModel(
        IServiceScopeFactory scopeFactory,
        Action<Func<Task>>? post = null)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        // Service events may arrive on any thread. By default, refreshes are posted to Avalonia's
        // UI thread so that property changes reach the bindings there.
        _post = post ?? (work => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => work()));
        // This is decided at construction from the registration alone, without resolving the
        // service. Service() may overwrite it later with the result of the real resolution.
        IsAvailable = IsRegistered(scopeFactory);
    }

    /// <summary>Switch the window to Settings ▸ Account.</summary>
    internal Func<Task>? OpenAccountSettings { get; set; }
    /// <summary>Runs the update check.</summary>
    internal Func<Task>? CheckForUpdates { get; set; }
    internal Func<string, string, Task>? ShowError { get; set; }
    internal Func<string, Task>? OpenUrl { get; set; }

    /// <summary>Shows the sign-out confirmation.</summary>
    internal IToastService? Toasts { get; set; }

    internal bool IsMac { get; init; } = OperatingSystem.IsMacOS();

    // MARK: - The view. Every property below reads this and nothing else, so a change can't leave part of the row behind.
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(Phase), nameof(IsSignedIn), nameof(IsSigningIn), nameof(IsSignedOutByServer),
        nameof(HasIdentity), nameof(IsQuiet),
        nameof(DisplayName), nameof(Initial), nameof(Email), nameof(HasEmail), nameof(ServerLabel),
        nameof(RowText), nameof(HasAttention), nameof(AttentionLine),
        nameof(ToolTipText), nameof(AccessibleName), nameof(HasMenu),
        nameof(ShowSignIn), nameof(SignInText), nameof(SignInProblem), nameof(HasSignInProblem),
        nameof(ShowCheckForUpdates), nameof(ShowManageOnWeb), nameof(ShowSignOut))]
    ZensavexServerAccountView view = ZensavexServerAccountView.SignedOut;

    // MARK: - Bindable shape

    public ZensavexServerAccountPhase Phase => View.Phase;
    public bool IsSignedIn => Phase == ZensavexServerAccountPhase.SignedIn;
    public bool IsSigningIn => Phase == ZensavexServerAccountPhase.SigningIn;
    public bool IsSignedOutByServer => View.Attention == ZensavexAccountAttention.SignInAgain;

    /// <summary>Who it is, or who it used to be: both render as the same name and email row.</summary>
    public bool HasIdentity => IsSignedIn || IsSignedOutByServer;

    /// <summary>The rail's usual face: no current or former identity to show.</summary>
    public bool IsQuiet => !HasIdentity;

    public string DisplayName => ZensavexAccountPresentation.SidebarName(View);
    public string Initial => ZensavexAccountPresentation.Initial(View);

    /// <summary>Trimmed, and null when absent: an empty paragraph would keep its line height and leave a gap where the sentence was.</summary>
    public string? Email => string.IsNullOrWhiteSpace(View.Email) ? null : View.Email.Trim();
    public bool HasEmail => HasIdentity && Email != null;

    public string ServerLabel => ZensavexAccountPresentation.ServerLabel(View);

    /// <summary>The always-on line at the rail's bottom: who it is, or the one way in.</summary>
    public string RowText => Phase switch
    {
        ZensavexServerAccountPhase.SigningIn => SigningInText,
        _ when HasIdentity => DisplayName,
        _ => HasAttention ? SignOutNoticeTitle : "Sign in to Zensavex",
    };

    /// <summary>Whether the view asks for the user's attention.</summary>
    public bool HasAttention => View.Attention != ZensavexAccountAttention.None;

    /// <summary>Why Zensavex is asking.</summary>
    public string? AttentionLine => HasAttention
        ? ZensavexAccountPresentation.AttentionSentence(View, AllowsCustomServer, IsMac)
        : null;

    /// <summary>
    /// The tooltip stays null until the first read finishes (or fails), so a half-loaded row never
    /// claims "signed out".
    /// </summary>
    public string? ToolTipText => Phase switch
    {
        _ when !IsLoaded => null,
        _ when HasAttention => AttentionLine ?? SignOutNoticeTitle,
        ZensavexServerAccountPhase.SignedIn => DisplayName + " · " + ServerLabel,
        ZensavexServerAccountPhase.SigningIn => "Finish signing in in your browser",
        _ => SignInHint,
    };

    public string AccessibleName
    {
        get
        {
            // Until the first read lands, screen readers get the generic title instead of a guess
            // at the phase.
            if (!IsLoaded) return SignOutNoticeTitle;

            // The prefix is skipped when the name is already the title, so the label never reads
            // "Zensavex account, Zensavex account".
            var who = Phase switch
            {
                ZensavexServerAccountPhase.SigningIn => "Zensavex account, signing in",
                _ when HasIdentity =>
                    DisplayName == SignOutNoticeTitle ? DisplayName : "Zensavex account, " + DisplayName,
                _ => HasAttention ? SignOutNoticeTitle : SignInHint,
            };
            if (!HasAttention) return who;

            var detail = ZensavexAccountPresentation.AttentionShort(View, AllowsCustomServer);
            return detail == null ? who + ", needs attention" : who + ", needs attention: " + detail;
        }
    }

    public bool HasMenu => HasIdentity || HasAttention;

    ZensavexAccountAction? MenuAction => HasMenu ? ZensavexAccountPresentation.Action(View, AllowsCustomServer) : null;
    /// <summary>
    /// Reading this resolves the options on first use; see Options().
    /// </summary>
    bool AllowsCustomServer => Options().AllowCustomServer;

    public bool ShowSignIn => MenuAction is { IsSignIn: true };

    /// <summary>
    /// The fallback label is used only when the menu's action isn't a sign-in.
    /// </summary>
    public string SignInText => MenuAction is { IsSignIn: true } action ? action.Label : "Sign in again…";

    /// <summary>What went wrong with signing in, shown beside the sign-in action.</summary>
    public string? SignInProblem => ShowSignIn ? ZensavexAccountPresentation.SignInProblem(View) : null;
    public bool HasSignInProblem => SignInProblem != null;

    public bool ShowCheckForUpdates => MenuAction is { IsCheckForUpdates: true };

    public bool ShowManageOnWeb => ZensavexAccountPresentation.OffersManageOnWeb(View);

    public bool ShowSignOut => HasIdentity;

    // MARK: - Wiring

    /// <summary>
    /// Resolve the service, read once, and listen for every later change.
    /// </summary>
    public async Task LoadAsync()
    {
        // With no service, or after Dispose, there is nothing to read. IsLoaded still becomes true
        // so the row stops waiting. The unreadable view is shown only when resolution threw while
        // the service was registered.
        if (_disposed || Service() == null)
        {
            // Nothing to read it from. A read that went wrong says so.
            if (_serviceBroken && !_disposed) View = UnreadableView;
            IsLoaded = true;
            return;
        }

        // The subscription comes before the first read, so a change during that read queues
        // another refresh instead of being lost.
        Subscribe();
        await RefreshQuietlyAsync();
    }

    public void Dispose()
    {
        // This is set first so that a refresh already awaiting GetViewAsync drops its result
        // instead of writing to a disposed row.
        _disposed = true;
        if (_subscribed)
        {
            var service = _service;
            if (service != null) service.Changed -= OnServiceChanged;
        }
        _subscribed = false;
        GC.SuppressFinalize(this);
    }

    // MARK: - Commands

    [RelayCommand]
    private Task OpenZensavexAccountSettingsAsync() => OpenAccountSettings?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private async Task SignOutOfZensavexAsync()
    {
        // Sign-out is offered only while there's an identity to sign out of.
        if (_scopeFactory == null || Service() is not { } service || !HasIdentity) return;

        ZensavexSignOutOutcome? outcome;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Without a confirmation dialog, sign-out doesn't run at all.
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is not { } confirm) return;
            var facts = scope.ServiceProvider.GetService<IZensavexAccountSignOutFacts>();
            outcome = await ZensavexAccountSignOut.RunAsync(service, facts, confirm, View, IsMac);
        }
        catch (Exception ex)
        {
            // The refresh runs before the error shows, so the row reflects whatever state the
            // service is in after the throw.
            await RefreshQuietlyAsync();
            await ShowErrorAsync(SignOutFailedTitle, ex);
            return;
        }
        // With no outcome there is nothing to report, and the row is not refreshed.
        if (outcome == null) return;

        await RefreshQuietlyAsync();
        // Blocked and device-only results are lighter notices shown as a toast. Every other result
        // is shown in the error dialog under the account title.
        if (outcome.Result is ZensavexSignOutResult.Recut or ZensavexSignOutResult.SignedOutLocal)
            Toasts?.Show(outcome.Line);
        else if (ShowError is { } notify)
            await notify(SignOutNoticeTitle, outcome.Line);
    }

    [RelayCommand]
    private async Task OpenZensavexAccountOnWebAsync()
    {
        if (OpenUrl == null
            || ZensavexLinks.ManageAccountUrl(View.ServerAddress) is not { } link) return;
        try { await OpenUrl(link); }
        catch (Exception ex) { await ShowErrorAsync(OpenOnWebFailedTitle, ex); }
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        if (Service() is not { } service) return;
        // Sign-in goes to the target the menu names. It falls back to ZensavexCloud when the action
        // isn't a sign-in or names no target.
        var target = ZensavexAccountPresentation.Action(View, AllowsCustomServer) is { IsSignIn: true } action
            ? action.Target ?? ZensavexSignInTarget.ZensavexCloud
            : ZensavexSignInTarget.ZensavexCloud;

        try
        {
            // A returned string is a reported failure. A thrown exception is handled separately
            // below.
            var error = await service.BeginSignInAsync(target);
            if (error != null && ShowError is { } notify)
                await notify(SignInFailedTitle, error);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(SignInFailedTitle, ex);
        }

        // The row refreshes whether sign-in began, reported an error, or threw, so the Signing-in
        // state appears or clears.
        await RefreshQuietlyAsync();
    }

    [RelayCommand]
    private Task CheckForUpdatesAsync() => CheckForUpdates?.Invoke() ?? Task.CompletedTask;

    async Task ShowErrorAsync(string title, Exception ex)
    {
        if (ShowError == null) return;
        // Credential-store errors get their own wording; every other exception shows its own
        // message.
        var message = ex is Zensavex.Domain.Exceptions.CredentialStoreException cs
            ? Zensavex.App.Services.CredentialErrorText.Describe(cs)
            : ex.Message;
        await ShowError(title, message);
    }

    async Task RefreshQuietlyAsync()
    {
        if (_disposed || Service() is not { } service) return;
        try
        {
            var fresh = await service.GetViewAsync();
            // If the row was disposed while the read was awaited, the result is dropped.
            if (_disposed) return;
            View = fresh;
            _hasRead = true;
        }
        // A failed read does not mean nobody is signed in. Past the first successful read, keep
        // the last view; a row that never loaded shows the unreadable view instead.
        catch
        {
            if (!_hasRead && !_disposed) View = UnreadableView;
        }
        finally
        {
            // This runs on both success and failure, so a failed first read still ends the loading
            // state.
            IsLoaded = true;
        }
    }

    // The refresh is posted over, so every property this reads changes on the thread the bindings name.
    void OnServiceChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        // Only the refresh is posted. The _disposed check here runs on the raising thread, and
        // RefreshQuietlyAsync checks again.
        _post(RefreshQuietlyAsync);
    }

    void Subscribe()
    {
        if (_subscribed || _disposed || _service is not { } service) return;
        service.Changed += OnServiceChanged;
        _subscribed = true;
    }

    IZensavexServerAccountService? Service()
    {
        // Resolution is attempted once. A null or failed result is kept, and later calls don't
        // retry.
        if (_serviceResolved || _scopeFactory == null) return _service;
        _serviceResolved = true;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            _service = scope.ServiceProvider.GetService<IZensavexServerAccountService>();
            IsAvailable = _service != null;
        }
        catch
        {
            _service = null;
            // A throw counts as broken only when the service was reported as registered. Otherwise
            // the row simply isn't available.
            _serviceBroken = IsAvailable;
        }
        return _service;
    }

    /// <summary>
    /// Resolved once and kept, like the service.
    /// </summary>
    ZensavexAccountOptions Options()
    {
        if (_options is { } options) return options;
        // With no container, the Release options apply. Nothing is cached, which doesn't matter
        // because this branch always gives the same answer.
        if (_scopeFactory == null) return ZensavexAccountOptions.Release;

        using var scope = _scopeFactory.CreateScope();
        // A missing registration falls back to Release, and that fallback is cached too.
        return _options = scope.ServiceProvider.GetService<ZensavexAccountOptions>()
            ?? ZensavexAccountOptions.Release;
    }

    static bool IsRegistered(IServiceScopeFactory scopeFactory)
    {
        using var scope = scopeFactory.CreateScope();
        // IServiceProviderIsService answers without constructing the service. Only a container
        // that lacks it falls back to actually resolving the service.
        return scope.ServiceProvider.GetService<IServiceProviderIsService>()?
                   .IsService(typeof(IZensavexServerAccountService)) ?? scope.ServiceProvider.GetService<IZensavexServerAccountService>() != null;
    }
}
