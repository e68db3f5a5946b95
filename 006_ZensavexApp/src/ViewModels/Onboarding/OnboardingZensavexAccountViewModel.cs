using System.ComponentModel;
using Zensavex.Application.Services;
using Zensavex.Application.Services.ZensavexServer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// Signing in to a Zensavex server, as an optional setup step
/// </summary>
/// <remarks>
/// <para>
/// This reflects the account - it does not edit credentials. Signing in hands control to
/// the browser: the user completes there, and this screen picks up the changed account.
/// The provider is resolved failing soft, so Zensavex works without the account, and the
/// page says that signing in is unavailable rather than being quiet about it. The
/// provider is resolved once and then held.
/// </para>
/// <para>
/// Before <see cref="ActivateAsync()"/> there is no account to show. This page can be
/// activated more than once, so a read that has been superseded, or that finishes after
/// the user has left, is discarded.
/// </para>
/// </remarks>
public sealed partial class OnboardingZensavexAccountViewModel : OnboardingScreenViewModel
{
    /// <summary>
    /// The words of the link to the privacy explanation
    /// </summary>
    public const string PrivacyLinkText = "How Zensavex Cloud handles your data";

    private readonly IServiceScopeFactory _scopes;
    private readonly Action<Func<Task>> _post;
    private readonly bool _isMac;
    private IZensavexServerAccountService? _service;
    private bool _serviceResolved;
    private bool _subscribed;
    private bool _active;
    private int _readGeneration;
    private bool _signInStartedHere;
    private int _startGeneration;
    private bool _done;

    /// <summary>Whether a sign-in is being started and the browser has not been reached yet</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSigningIn), nameof(ShowSignIn), nameof(ShowContinue), nameof(SigningInText))]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(CancelSignInCommand))]
    private bool isStarting;

    /// <summary>What went wrong, if anything</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    private string? problem;

    /// <summary>The account as last read</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSignedIn),
        nameof(IsSigningIn),
        nameof(ShowSignIn),
        nameof(ShowContinue),
        nameof(SignedInText),
        nameof(IsAccountHeld),
        nameof(AttentionText),
        nameof(HasAttention),
        nameof(SignInLabel))]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(CancelSignInCommand))]
    private ZensavexServerAccountView view = ZensavexServerAccountView.SignedOut;

    /// <summary>Whether an account provider could be resolved</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignIn), nameof(ShowContinue), nameof(BrowserNote))]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool isAvailable = true;

    /// <summary>
    /// The activation that is about to run, or has just finished
    /// </summary>
    /// <remarks>
    /// Assigned when activation starts, so a caller may wait on it.
    /// </remarks>
    internal Task ActivationTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The sign-in that is about to start, or has just finished
    /// </summary>
    internal Task SignInTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Creates a page
    /// </summary>
    /// <param name="scopes">Where the account service is resolved</param>
    /// <param name="post">Marshals back to the UI thread</param>
    /// <param name="isMac">
    /// How this machine is described; left unset reads the operating system. Present for
    /// tests, which can run on either.
    /// </param>
    public OnboardingZensavexAccountViewModel(
        IServiceScopeFactory scopes,
        Action<Func<Task>> post,
        bool? isMac = null)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _post = post ?? throw new ArgumentNullException(nameof(post));
        // An explicit value wins, so the wording can be tested for either platform on any machine.
        _isMac = isMac ?? OperatingSystem.IsMacOS();
    }

    private string ThisMachine => ZensavexAccountCopy.ThisMachine(_isMac);

    /// <summary>
    /// The heading
    /// </summary>
    public string Title => "Sign in to Zensavex";

    /// <summary>The framing</summary>
    public string Subtitle => "Optional. Zensavex works on "
        + ThisMachine
        + " without an account; you can sign in later from the sidebar.";

    /// <summary>The benefit</summary>
    public string WebhooksTitle => "Start agents from your other systems";

    /// <summary>What webhooks would do</summary>
    public string WebhooksNote => "Set up webhooks that start workflows on " + ThisMachine + ".";

    /// <summary>The future benefit</summary>
    /// <remarks>
    /// Named as an intention, never as a countdown: the person decides on the account's
    /// own merits, and a promised date would be a date this app could not keep.
    /// </remarks>
    public string PhoneTitle => "Planned: Zensavex for iOS and sync";

    /// <summary>The future benefit, spelled out</summary>
    public string PhoneNote => "Follow your agents' work from your phone and other computers with the same account.";

    /// <summary>The disclosure that turns a recommendation into a choice</summary>
    public string PrivacyTitle => "What Zensavex Cloud keeps";

    /// <summary>What is kept, and what is not</summary>
    public string PrivacyNote => "Your name, email and this sign-in. Zensavex doesn't send it your code, prompts or sessions.";

    /// <summary>The current condition, or why signing in is not available</summary>
    /// <remarks>
    /// Always present: where <see cref="IsAvailable"/> is false it says why, and
    /// otherwise it explains that the sign-in happens in the browser.
    /// </remarks>
    public string? BrowserNote
    {
        get
        {
            // With no provider there is never a browser step, so the reason replaces the browser
            // explanation.
            if (!IsAvailable)
            {
                return "Signing in to Zensavex isn't available in this build.";
            }
            return "You sign in through your browser; Zensavex never sees your password.";
        }
    }

    /// <summary>
    /// What the page is showing once a sign-in has begun
    /// </summary>
    public string? SigningInText => IsStarting
        ? "Opening your browser…"
        : "Finish signing in in your browser. You can continue setup meanwhile.";

    /// <summary>
    /// The sign-in control's own words
    /// </summary>
    public string SignInLabel => ZensavexAccountPresentation.Action(View, false)
        is { IsSignIn: true } action
        ? action.Label
        : "Sign in with browser…";

    /// <summary>
    /// Whether there is a problem to name
    /// </summary>
    public bool HasProblem => !string.IsNullOrEmpty(Problem);

    /// <summary>
    /// Whether an account is signed in
    /// </summary>
    public bool IsSignedIn =>
        View.Availability == ZensavexAccountAvailability.Available
        && View.Phase == ZensavexServerAccountPhase.SignedIn;

    /// <summary>
    /// Whether a sign-in is running: the browser has been asked, and has not yet answered
    /// </summary>
    public bool IsSigningIn => !IsSignedIn
        && (IsStarting || View.Phase == ZensavexServerAccountPhase.SigningIn);

    /// <summary>
    /// Whether the account is failing or missing
    /// </summary>
    public bool IsAccountHeld => View.Availability is
        ZensavexAccountAvailability.Unreadable
        or ZensavexAccountAvailability.Corrupt or ZensavexAccountAvailability.Newer;

    /// <summary>
    /// Whether the sign in control can be pressed at all
    /// </summary>
    public bool ShowSignIn => IsAvailable && !IsAccountHeld && !IsSignedIn && !IsSigningIn;

    /// <summary>
    /// Whether the control that finishes the step is to be shown
    /// </summary>
    public bool ShowContinue => !ShowSignIn;

    /// <summary>
    /// The one true condition to surface: what has gone wrong, or stopped
    /// </summary>
    public string? AttentionText => ZensavexAccountPresentation.AttentionSentence(View, false, _isMac);

    /// <summary>
    /// Whether there is an account condition to give attention to
    /// </summary>
    public bool HasAttention => AttentionText is not null;

    /// <summary>
    /// Who is signed in, once they are
    /// </summary>
    public string? SignedInText => IsSignedIn ? SignedInLine(View) : null;

    /// <summary>
    /// The signed-in line for an account
    /// </summary>
    /// <remarks>
    /// One wording for onboarding and settings, so the two surfaces cannot show the same
    /// account differently.
    /// </remarks>
    internal static string SignedInLine(ZensavexServerAccountView view)
    {
        var server = ZensavexAccountPresentation.ServerLabel(view);
        var name = ZensavexAccountPresentation.DisplayName(view);
        // Without a display name, only the server is named. For example, "Signed in to " followed
        // by the server label, rather than "Signed in as … · …".
        return name is null
            ? $"Signed in to {server}"
            : $"Signed in as {name} · {server}";
    }

    /// <summary>
    /// Resolves the account provider and shows the current account
    /// </summary>
    /// <remarks>
    /// Resolved here rather than in the constructor, which runs long before any of this
    /// is needed.
    /// </remarks>
    public override Task ActivateAsync()
    {
        _active = true;
        var service = Service();
        // Re-evaluated on every activation, but Service caches its answer, so the value never
        // changes after the first call.
        IsAvailable = service is not null;
        if (service is null)
        {
            // Still assigned, so a caller waiting on ActivationTask finds a completed task.
            return ActivationTask = Task.CompletedTask;
        }

        // Subscribed at most once per activation period, so repeated activation does not add
        // duplicate handlers. Deactivate undoes this.
        if (!_subscribed)
        {
            service.Changed += OnServiceChanged;
            _subscribed = true;
        }
        return ActivationTask = ReadAsync();
    }

    /// <summary>
    /// Leaves without ending the step
    /// </summary>
    public override void Deactivate()
    {
        _active = false;
        // a read already in flight is from the wrong moment now
        _readGeneration++;
        // Only a subscription made here is removed, and it can then be made again by the next
        // activation.
        if (_subscribed && _service is { } service)
        {
            service.Changed -= OnServiceChanged;
            _subscribed = false;
        }
    }

    /// <summary>
    /// Changed may be raised off the UI thread. The read and the property changes it causes are
    /// posted to the UI thread.
    /// </summary>
    private void OnServiceChanged(object? sender, EventArgs e) =>
        _post(ReadAsync);

    private async Task ReadAsync()
    {
        // Reads from Changed events or a finished sign-in are ignored until activation, and again
        // after Deactivate. Before the first activation _service is also unset, so nothing is
        // read.
        if (!_active || _service is not { } service)
        {
            return;
        }

        // Each read takes a fresh generation. A read counts only if no later read or Deactivate
        // has bumped the counter by the time it finishes, so overlapping activations and Changed
        // events cannot apply an older account over a newer one.
        var generation = ++_readGeneration;
        ZensavexServerAccountView read;
        try
        {
            read = await service.GetViewAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            // A failing read reports its problem only while it is still the current read and the
            // page is active. A stale failure never replaces what a newer read showed.
            if (generation == _readGeneration && _active)
            {
                Problem = "Couldn't read your Zensavex account: " + e.Message;
            }
            return;
        }

        // Checked again after the await, because the user may have left, or another read may have
        // started, while GetViewAsync ran.
        if (generation != _readGeneration || !_active)
        {
            return;
        }

        Apply(read);
    }

    private void Apply(ZensavexServerAccountView read)
    {
        View = read;
        // Any other phase leaves Problem as it was.
        switch (read.Phase)
        {
            case ZensavexServerAccountPhase.SigningIn:
            case ZensavexServerAccountPhase.SignedIn:
                // A sign-in in progress or finished clears a problem from an earlier attempt.
                Problem = null;
                break;
            case ZensavexServerAccountPhase.SignedOut:
                // only a sign in this page began may say what its outcome was - and only
                // while no new one of its own is running: a cancellation completes the
                // older attempt after the newer one is the thing in front
                if (_signInStartedHere && !IsStarting)
                {
                    var problem = ZensavexAccountPresentation.SignInProblem(read);
                    // A null outcome keeps any problem already shown rather than clearing it.
                    if (problem is not null)
                    {
                        Problem = problem;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Resolves the provider once, from a short lived scope
    /// </summary>
    /// <remarks>
    /// Failing soft: an account is optional, so a provider that cannot be resolved makes
    /// signing in unavailable rather than failing the page.
    /// </remarks>
    private IZensavexServerAccountService? Service()
    {
        // The answer is cached even when it is null. A provider that failed to resolve is not
        // retried for the life of this page.
        if (_serviceResolved)
        {
            return _service;
        }

        try
        {
            // The scope is disposed on leaving this block, while the resolved service is kept and
            // used afterwards.
            using var scope = _scopes.CreateScope();
            _service = scope.ServiceProvider.GetService<IZensavexServerAccountService>();
        }
        catch
        {
            // Any resolution failure counts as "no provider", which makes signing in unavailable
            // rather than failing the page.
            _service = null;
        }

        _serviceResolved = true;
        return _service;
    }

    /// <summary>
    /// Stricter than ShowSignIn's inputs alone: a phase of AwaitingUser also blocks a start, even
    /// before IsStarting is set.
    /// </summary>
    private bool CanSignIn() => IsAvailable
        && !IsAccountHeld
        && !IsStarting
        && !IsSignedIn
        && View.Phase != ZensavexServerAccountPhase.SigningIn;

    [RelayCommand(CanExecute = nameof(CanSignIn), AllowConcurrentExecutions = true)]
    private Task SignInAsync()
    {
        // Concurrent executions are allowed, so the CanExecute state may be stale by the time this
        // runs. Re-checking here turns a second press into the attempt already in progress rather
        // than a new one.
        if (!CanSignIn())
        {
            return SignInTask;
        }
        return SignInTask = StartSignInAsync();
    }

    private async Task StartSignInAsync()
    {
        var service = Service();
        if (service is null)
        {
            // Shows the unavailable state if sign-in is invoked without a provider.
            IsAvailable = false;
            return;
        }

        // Cancelling bumps this counter. A BeginSignInAsync that returns after a cancel, or after
        // a newer start, then no longer clears IsStarting or sets Problem for the attempt now in
        // front.
        var start = ++_startGeneration;
        Problem = null;
        IsStarting = true;
        _signInStartedHere = true;
        string? problem;
        try
        {
            problem = await service.BeginSignInAsync(ZensavexSignInTarget.ZensavexCloud, CancellationToken.None);
        }
        catch (Exception e)
        {
            problem = "Couldn't start signing in: " + e.Message;
        }

        // Only the latest attempt may end the starting state and name its outcome.
        if (start == _startGeneration)
        {
            IsStarting = false;
            Problem = problem;
        }

        // the outcome may already have arrived; read what is actually there
        await ReadAsync();
    }

    /// <summary>
    /// Cancelling is possible both while the browser is being opened and while the server waits on
    /// the user.
    /// </summary>
    private bool CanCancelSignIn() =>
        IsStarting || View.Phase == ZensavexServerAccountPhase.SigningIn;

    [RelayCommand(CanExecute = nameof(CanCancelSignIn))]
    private Task CancelSignInAsync()
    {
        var service = Service();
        if (service is null)
        {
            return Task.CompletedTask;
        }

        // Invalidates the running start, so its late result is dropped at the generation check
        // above.
        ++_startGeneration;
        // After a cancel, a NeedsLogin or Broken phase is the cancel's own doing, so Apply must
        // not report it as a sign-in failure.
        _signInStartedHere = false;
        IsStarting = false;
        service.CancelSignIn();
        return ReadAsync();
    }

    /// <summary>
    /// Continue and Not now report the same result. Whether the step counts as signed in comes from
    /// the account, not from which button was pressed.
    /// </summary>
    [RelayCommand]
    private void Continue() =>
        Finish(new OnboardingScreenResult.ZensavexAccountStepDone(IsSignedIn));

    [RelayCommand]
    private void NotNow() =>
        Finish(new OnboardingScreenResult.ZensavexAccountStepDone(IsSignedIn));

    [RelayCommand]
    private void FinishLater() => Finish(new OnboardingScreenResult.FinishLater());

    [RelayCommand]
    private async Task OpenPrivacyAsync()
    {
        // the privacy page: what is kept, what is not, and where the residual
        // questions go
        var url = "https://docs.product.example/help/privacy/#zensavex-account-and-zensavex-cloud";
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider
                .GetRequiredService<IFilesystemOpener>()
                .OpenUrlAsync(url, CancellationToken.None);
        }
        catch (Exception e)
        {
            // A failure to open the link is shown in the same problem line as sign-in failures.
            Problem = "Couldn't open the browser: " + e.Message;
        }
    }

    private void Finish(OnboardingScreenResult result)
    {
        // Guards against re-entry while Complete runs, such as a second command raised from within
        // it. The flag is reset afterwards, so a later Finish call completes again.
        if (_done)
        {
            return;
        }
        _done = true;
        try
        {
            Complete(result);
        }
        finally
        {
            _done = false;
        }
    }
}
