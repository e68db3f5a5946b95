using System.Buffers;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The dialog behind "Report a problem…": stage a report's contents, let you describe the
/// problem and untick what you don't want to send, then zip it for Save or send the same
/// bytes privately to the developer.
///
/// The dialog owns the bundle so that "Try again" resends the same bytes; a bundle that was
/// too large or rejected is forgotten, so the next attempt builds a new one.
/// </summary>
public sealed partial class ReportProblemDialogViewModel : ViewModelBase
{
    public const int MaxDescriptionLength = 5000;

    internal const string DescriptionItemId = "description";

    internal const string PrivacyUrl = "https://docs.reports.example/help/privacy/";

    internal const string OfflineText = "Couldn't send the report — nothing was uploaded.";

    internal const string TooLargeText = "Too large — untick some items or save the report.";

    internal const string RateLimitedText = "Too many reports right now — try again in a few minutes.";

    internal const string IntakeClosedText = "Sending reports is turned off right now.";

    internal const string UpdateRequiredText = "Update Zensavex to send reports.";

    internal const string RejectedText = "The report service didn't accept this report — try again, or save the report.";

    internal const string ServerErrorText = "The report service had a problem — try again later, or save the report.";

    internal const string TokenWarningText = "This looks like a password or access token.";

    internal const string ExpiredText = "The collected files are gone — Try again collects them again.";

    /// <summary>
    /// What a description becomes when the scrubber could not process it
    /// (<see cref="ReportScrubber.ScrubDescription"/>).
    /// </summary>
    private const string ScrubberFailedValue = "[value removed: scrubber-error]";

    private readonly IProblemReportService _service;
    private readonly IFilePicker _filePicker;
    private readonly IFilesystemOpener _opener;
    private readonly IDialogService _dialogs;
    private readonly ReportDraft _draft;
    private readonly Func<ScrubContext>? _environmentContextFactory;
    // Both are read by the off-thread advice classification and written on the UI thread.
    private volatile ScrubContext? _stagedContext;
    private volatile ScrubContext? _environmentContext;
    // Bumped on every advice pass; a finished run applies only if its ticket is still the latest.
    private int _adviceTicket;
    private StagedReport? _staged;
    private bool _started;
    private bool _sendFailed;
    /// <summary>
    /// The intake's refusal — shown in place of the send action.
    /// </summary>
    private string? _sendBlocked;
    /// <summary>
    /// The frozen outbound bundle — built on the first send or save and reused from then on,
    /// so "Try again" resends exactly the bytes that were uploaded.
    /// </summary>
    private ReportBundle? _bundle;
    private string? _bundleDescription;
    private IReadOnlySet<string>? _bundleItems;
    // Cancelled when the dialog is dismissed; every long-running step watches it.
    private readonly CancellationTokenSource _dismissed = new();

    public ReportProblemDialogViewModel(
        IProblemReportService service,
        IFilePicker filePicker,
        IFilesystemOpener opener,
        IDialogService dialogs,
        ReportRequest request,
        ReportDraft draft,
        Func<ScrubContext>? scrubContext = null)
    {
        _service = service;
        _filePicker = filePicker;
        _opener = opener;
        _dialogs = dialogs;
        Request = request;
        _draft = draft;
        _environmentContextFactory = scrubContext;
        // Clamped because a saved draft may hold text longer than the box allows.
        Description = Clamp(draft.Description);
    }

    public ReportRequest Request { get; }

    /// <summary>
    /// Set by the dialog host; called when the dialog wants to close (Cancel, or Close after
    /// a successful send).
    /// </summary>
    public Action? RequestClose { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(IsPreparing), nameof(IsSending), nameof(IsSent), nameof(ShowForm),
        nameof(IsEditable), nameof(CancelLabel), nameof(SendLabel), nameof(ShowSend), nameof(ShowSave),
        nameof(HasStaged), nameof(IsPrepareFailed), nameof(ShowItemList))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveCommand), nameof(ShowFilesCommand))]
    private ReportDialogState _state = ReportDialogState.Preparing;

    public ObservableCollection<ReportItemViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DescriptionSizeText), nameof(TotalText), nameof(HasDescription))]
    [NotifyCanExecuteChangedFor(nameof(PreviewDescriptionCommand))]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _totalText = string.Empty;

    /// <summary>
    /// A gentle note while typing that the description mentions networks, paths, names or
    /// secrets — pure text classification, no UI.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSoftAdvice))]
    private string? _softAdvice;

    /// <summary>
    /// The description reads like a password or access token — the send action then reads
    /// "Send anyway".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SendLabel))]
    private bool _hasTokenWarning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailureMessage))]
    private string? _failureMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _sentReference;

    /// <summary>
    /// How long <see cref="Description"/> must stay unchanged before the advice pass runs on
    /// its own; zero or less classifies at once.
    /// </summary>
    internal TimeSpan AdviceDelay { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The most recent run of the delayed advice pass; already completed until the first one
    /// starts.
    /// </summary>
    internal Task AdviceTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    private bool _isSaving;

    /// <summary>
    /// The noun for a placeholder word that has no kind of its own.
    /// </summary>
    private const string SomethingIdentifying = "something identifying";

    public string Heading => State == ReportDialogState.Sent
        ? "Report sent — thank you."
        : Request.Trigger switch
        {
            ReportTrigger.Shutdown => "What were you doing when Zensavex closed?",
            ReportTrigger.StartupFailure => "Send a report about this startup error?",
            _ => "What went wrong?",
        };

    public string HelpText =>
        "Describe the problem. Zensavex adds its own logs and error details, keeping Zensavex's own messages and " +
        "replacing or removing anything that could identify you, your projects, servers or accounts.";

    /// <summary>
    /// Following <see cref="Heading"/>: on shutdown the description is optional, and the
    /// prompt says so rather than standing in for a required field.
    /// </summary>
    public string DescriptionWatermark => Request.Trigger == ReportTrigger.Shutdown
        ? "(Optional) What were you doing, and what happened instead?"
        : "What were you doing, and what happened instead?";

    /// <summary>The honest promise about the description box — sent exactly as typed.</summary>
    public string DescriptionHint =>
        "Sent exactly as you typed it. Don't paste passwords, tokens or code.";

    public string NeverSentText =>
        "Never sent: your code or file contents, prompts and agent chats, commit messages, " +
        "passwords or tokens, the Zensavex database.";

    public string PrivacyText =>
        "Sent only when you click Send report, privately to Zensavex's developer over HTTPS. " +
        "Never made public. Files are deleted after about 90 days; a short, cleaned summary of your " +
        "description stays in Zensavex's private issue tracker until the problem is fixed. " +
        "Zensavex doesn't store your IP address; Cloudflare, which runs the upload service, processes it " +
        "to deliver the report.";

    /// <summary>The short privacy line visible without expanding details.</summary>
    public string PrivacySummaryText =>
        "Sent privately to Zensavex's developer, only when you click Send report.";

    public string SentFollowUpText => "Mention this ID if you follow up or want the report deleted.";

    public bool IsPreparing => State == ReportDialogState.Preparing;

    public bool IsSending => State == ReportDialogState.Sending;

    public bool IsSent => State == ReportDialogState.Sent;

    public bool ShowForm => !IsSent;

    public bool HasStaged => _staged is not null;

    /// <summary>Preparation stopped before staging produced anything to show.</summary>
    public bool IsPrepareFailed => State == ReportDialogState.Failed && _staged is null;

    /// <summary>
    /// The item list, totals and the remaining actions belong to the review this dialog no
    /// longer is once staging has failed — showing them would only describe nothing.
    /// </summary>
    public bool ShowItemList => !IsPrepareFailed;

    /// <summary>
    /// The description box and the items can no longer be edited once the report is on its
    /// way: anything typed then would silently not be sent. Failed re-enables editing — a
    /// changed description simply resends fresh.
    /// </summary>
    public bool IsEditable => State is ReportDialogState.Preparing or ReportDialogState.Ready or ReportDialogState.Failed
        && !IsSaving;

    public bool HasDescription => Description.Length > 0;

    public bool HasSoftAdvice => SoftAdvice is not null;

    public bool HasFailureMessage => !string.IsNullOrEmpty(FailureMessage);

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    public string TokenWarning => TokenWarningText;

    public NavTone AdviceTone => NavTone.Amber;

    public NavTone SecretTone => NavTone.Red;

    /// <summary>
    /// The description's size in UTF-8 bytes; empty while there is no description.
    /// </summary>
    public string DescriptionSizeText => Description.Length == 0
        ? string.Empty
        : ReportSizes.Format(Encoding.UTF8.GetByteCount(Description));

    /// <summary>
    /// Why the send action has disappeared from under the reporter's finger, if it has.
    /// </summary>
    public string? SendBlockedText => _service.IsSendingDisabled ? IntakeClosedText : _sendBlocked;

    /// <summary>True when the send action isn't available to the reporter (see ShowSend).</summary>
    public bool IsSendBlocked => SendBlockedText is not null;

    /// <summary>Cancel until something has come out; a sent report just needs acknowledging.</summary>
    public string CancelLabel => IsSent ? "Close" : "Cancel";

    public string SendLabel => State switch
    {
        ReportDialogState.Sending => "Sending…",
        ReportDialogState.Failed when _staged is null => "Try again",
        // Token warning: the warning is what keeps the send a deliberate act.
        _ when HasTokenWarning => "Send anyway",
        // After a failed send the author clicks the same action again: label it as such.
        ReportDialogState.Failed when _sendFailed => "Try again",
        _ => "Send report",
    };

    /// <summary>
    /// Hidden once sending is blocked, except after a failed preparation, where it prepares
    /// again.
    /// </summary>
    public bool ShowSend => !IsSent && (IsPrepareFailed || !IsSendBlocked);

    public bool ShowSave => !IsSent;

    /// <summary>
    /// Starts preparing the staged data without blocking the caller — the bounded staging
    /// and scrubbing runs on the thread pool regardless.
    /// </summary>
    public Task StartAsync()
    {
        // Only the first call starts work; later calls return a completed task and don't wait for
        // the first run.
        if (_started)
        {
            return Task.CompletedTask;
        }

        _started = true;
        return Task.WhenAll(PrimeEnvironmentContextAsync(), PrepareAsync());
    }

    /// <summary>
    /// Cancels the work still in flight for this dialog.
    /// </summary>
    public void NotifyDismissed() => _dismissed.Cancel();

    private async Task PrimeEnvironmentContextAsync()
    {
        // ConfigureAwait(true) brings the rest of this method back to the UI thread, where the
        // property writes and advice updates belong.
        var context = await Task.Run(LoadEnvironmentContext).ConfigureAwait(true);
        _environmentContext = context;
        // Staging wins over a slow seed. Otherwise the environment context may be the first
        // context available for the advice text that is already in the draft.
        if (_stagedContext is null)
        {
            UpdateSoftAdvice();
        }
    }

    private ScrubContext LoadEnvironmentContext()
    {
        try
        {
            // A throwing factory or environment read gives an empty context; advice then finds
            // less but never fails the dialog.
            return _environmentContextFactory?.Invoke() ?? ScrubContext.FromEnvironment();
        }
        catch
        {
            return ScrubContext.Empty;
        }
    }

    /// <summary>
    /// The staged bundle's classifier first, then the environment classifier the moment it
    /// arrives — so typing during preparation gets environment-only advice instead of
    /// nothing until staging ends.
    /// </summary>
    private ScrubContext? AdviceContext => _stagedContext ?? _environmentContext;

    /// <summary>
    /// The advice context, or — for a click before any is ready — the environment context
    /// loaded off the UI thread.
    /// </summary>
    private async Task<ScrubContext> ContextForClickAsync() =>
        AdviceContext ?? await Task.Run(LoadEnvironmentContext);

    /// <summary>
    /// The work behind <see cref="ReportDialogState.Preparing"/>: the bounded staging and
    /// scrubbing, run off the UI thread, then the short conversion back to rows on it.
    /// </summary>
    private async Task PrepareAsync()
    {
        var token = _dismissed.Token;
        State = ReportDialogState.Preparing;
        FailureMessage = null;
        // The bundle is tied to the staging it came from, so preparing again always builds a new
        // one.
        _bundle = null; // A "Try again" that lands here stages again; the old bundle is gone with the old staging folder.

        try
        {
            // Staging runs on the thread pool and stays cancellable by dismissal;
            // ConfigureAwait(true) returns to the UI thread before the rows are built.
            var staged = await Task.Run(async () => await _service.StageAsync(Request, token), token).ConfigureAwait(true);

            if (token.IsCancellationRequested)
            {
                return; // Dismissed mid-way: nothing left to show.
            }

            _staged = staged;
            BuildItems(staged);
            State = ReportDialogState.Ready;
            // What filled the rows too, so the advice is accurate from the first keystroke.
            if (staged.Scrub is { } scrub)
            {
                _stagedContext = scrub;
                UpdateSoftAdvice();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Dismissed while preparing: nothing to report.
        }
        catch (Exception ex)
        {
            // The exception text is redacted first because it may hold repository URLs or
            // credentials.
            FailureMessage = "Couldn't prepare the report: " + GitUrlSecurity.RedactText(ex.Message);
            State = ReportDialogState.Failed;
        }

        // These properties depend on the service and _staged rather than on State, so they are
        // raised by hand after every preparation, whether it succeeded or failed.
        OnPropertyChanged(nameof(SendBlockedText));
        OnPropertyChanged(nameof(IsSendBlocked));
        OnPropertyChanged(nameof(ShowSend));
        SendCommand.NotifyCanExecuteChanged();
    }

    private void BuildItems(StagedReport staged)
    {
        // Handlers are unhooked before the rows are cleared so old rows can't keep writing to the
        // draft or updating the total.
        foreach (var row in Items)
        {
            row.PropertyChanged -= OnItemChanged;
        }

        Items.Clear();

        var rows = staged.Items
            .Where(item => item.Id != DescriptionItemId)
            .Select(item => new ReportItemViewModel(item, _draft.ChoiceFor(item.Id), PreviewItemAsync))
            .ToList();

        // Included items sort to the top: it's what will be sent, the rest is what the
        // author chose to leave behind.
        foreach (var row in rows.Where(r => r.IsIncluded).Concat(rows.Where(r => !r.IsIncluded)))
        {
            row.PropertyChanged += OnItemChanged;
            Items.Add(row);
        }

        OnPropertyChanged(nameof(HasStaged));
        UpdateTotal();
    }

    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ReportItemViewModel.IsIncluded) || sender is not ReportItemViewModel row)
        {
            return;
        }

        // Only rows the author can toggle record a choice in the draft; a forced state must not
        // overwrite what was chosen.
        if (row.CanToggle)
        {
            _draft.SetChoice(row.Id, row.IsIncluded);
        }

        UpdateTotal();
    }

    private void UpdateTotal()
    {
        // The description is counted in UTF-8 bytes as it is sent, so "é" counts as 2, not 1.
        var bytes = Encoding.UTF8.GetByteCount(Description)
            + Items.Where(i => i.IsEffectivelyIncluded).Sum(i => i.Item.Bytes);
        TotalText = "About " + ReportSizes.Format(bytes) + " will be sent";
    }

    /// <summary>
    /// Which items should go out: the ones that are effectively included.
    /// </summary>
    public IReadOnlySet<string> IncludedItemIds() => Items
        .Where(i => i.IsEffectivelyIncluded)
        .Select(i => i.Id)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Precedence: the "is ... or ..." pattern applies to State alone; a failed preparation can
    /// always be retried, otherwise the state must allow sending and sending must not be blocked.
    /// </summary>
    private bool CanSend() => !IsSaving
        && (IsPrepareFailed
            || (State is ReportDialogState.Ready or ReportDialogState.Failed
                && !IsSendBlocked));

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // With no staging, preparation failed or expired, so the send action prepares again, which
        // matches its "Try again" label.
        if (_staged is not { } staged)
        {
            // "Try again" on a failed preparation means preparing again.
            await PrepareAsync();
            return;
        }

        var token = _dismissed.Token;
        FailureMessage = null;
        StatusMessage = null;
        State = ReportDialogState.Sending;

        ReportBundle bundle;
        ReportSendResult result;
        try
        {
            bundle = await BundleAsync(staged, token);
            result = await _service.SendAsync(bundle, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return; // Dismissed mid-send; whatever already reached the intake stays there.
        }
        catch (StagedReportExpiredException)
        {
            ExpireStage();
            return;
        }
        catch (Exception ex)
        {
            FailSend("Couldn't build the report: " + GitUrlSecurity.RedactText(ex.Message));
            return;
        }

        // Adopt the service's bundle unless a save replaced it while this send was running.
        if (result.Bundle is { } serviceBundle && _bundle is not null && ReferenceEquals(_bundle, bundle))
        {
            bundle = serviceBundle;
            _bundle = bundle;
        }

        // On a superseded outcome the dialog goes back to Ready so the actions are usable again;
        // after dismissal nothing is touched.
        if (token.IsCancellationRequested || result.Outcome == ReportSendOutcome.Superseded)
        {
            // Dismissed mid-send: what reached the intake stays there and the rest of the
            // outcome goes unreported. A superseded attempt yields to the save that replaced
            // the bundle (leaving the dialog in the Sending state would dim it with no way back).
            if (!token.IsCancellationRequested)
            {
                State = ReportDialogState.Ready;
            }

            return;
        }

        if (result.Succeeded)
        {
            // The service's reference comes first; the bundle's own reference is the fallback
            // shown to the reporter.
            SentReference = result.Reference ?? bundle.Reference;
            // The draft is cleared only after a successful send, so a failure or cancel keeps the
            // description and choices for the next report.
            _draft.Clear();
            State = ReportDialogState.Sent;
            return;
        }

        // Only these outcomes say something about the bytes themselves; after others such as
        // offline or a server error the same bundle is reused on retry.
        if (result.Outcome is ReportSendOutcome.TooLarge or ReportSendOutcome.Rejected)
        {
            ForgetBundle(); // The next attempt builds a new bundle.
        }

        switch (result.Outcome)
        {
            // Intake closed and update required set a lasting block that hides the send action;
            // their text shows as SendBlockedText, so no failure message is set.
            case ReportSendOutcome.IntakeDisabled:
                _sendBlocked = IntakeClosedText;
                FailSend(message: null);
                break;
            case ReportSendOutcome.UpdateRequired:
                _sendBlocked = UpdateRequiredText;
                FailSend(message: null);
                break;
            default:
                FailSend(MessageFor(result.Outcome));
                break;
        }
    }

    /// <summary>
    /// The bundle for the current selection, built once and reused — see the class note for
    /// why. Only ever called on the flow's single-task path (send, save), so no locking.
    /// </summary>
    private async Task<ReportBundle> BundleAsync(StagedReport staged, CancellationToken token)
    {
        var description = Description;
        var items = IncludedItemIds();

        // Reused only when the description and selection match exactly and the zip is still on
        // disk; any change or a missing file builds a new bundle.
        if (_bundle is { } existing
            && string.Equals(_bundleDescription, description, StringComparison.Ordinal)
            && _bundleItems?.SetEquals(items) == true
            && File.Exists(existing.ZipPath))
        {
            return existing; // "Try again" after a server error: same bytes again.
        }

        var bundle = await _service.BuildBundleAsync(staged, description, items, token);
        // Canary and missing-file marks change which rows count as included, so they are applied
        // before _bundleItems is taken.
        ApplyCanaryExclusions(bundle);
        ApplyMissingItems(items, bundle);
        _bundle = bundle;
        _bundleDescription = description;
        // Read again after the marks rather than reusing items, so the next comparison matches the
        // selection as the rows now show it.
        _bundleItems = IncludedItemIds();
        return bundle;
    }

    private void ForgetBundle()
    {
        _bundle = null;
        _bundleDescription = null;
        _bundleItems = null;
    }

    /// <summary>
    /// The staging folder was swept while the dialog was open: the review no longer matches
    /// the files on disk, so the dialog hands back to the author — choices and description
    /// are kept in the shared draft, and a fresh preparation only needs the collection again.
    /// </summary>
    private void ExpireStage()
    {
        // The same unhooking as BuildItems, because the rows are dropped without being replaced.
        foreach (var row in Items)
        {
            row.PropertyChanged -= OnItemChanged;
        }

        Items.Clear();
        _staged = null;
        ForgetBundle();
        // Cleared so the label comes from the failed preparation ("Try again"), which prepares
        // again, rather than from a failed send.
        _sendFailed = false;
        FailureMessage = ExpiredText;
        StatusMessage = null;
        State = ReportDialogState.Failed;
        // HasStaged and the related properties are computed from _staged, not State, so they are
        // raised by hand here.
        OnPropertyChanged(nameof(HasStaged));
        OnPropertyChanged(nameof(IsPrepareFailed));
        OnPropertyChanged(nameof(ShowItemList));
        OnPropertyChanged(nameof(SendLabel));
        OnPropertyChanged(nameof(ShowSend));
        SendCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        ShowFilesCommand.NotifyCanExecuteChanged();
        UpdateTotal();
    }

    internal static string MessageFor(ReportSendOutcome outcome) => outcome switch
    {
        ReportSendOutcome.Offline => OfflineText,
        ReportSendOutcome.TooLarge => TooLargeText,
        ReportSendOutcome.RateLimited => RateLimitedText,
        ReportSendOutcome.IntakeDisabled => IntakeClosedText,
        ReportSendOutcome.UpdateRequired => UpdateRequiredText,
        ReportSendOutcome.Rejected => RejectedText,
        _ => ServerErrorText,
    };

    private void FailSend(string? message)
    {
        _sendFailed = true;
        FailureMessage = message;
        State = ReportDialogState.Failed;
        // The reporter is still at the dialog when a send can no longer work: the action
        // has to go before their next click, not wait for something that pokes these properties.
        OnPropertyChanged(nameof(SendBlockedText));
        OnPropertyChanged(nameof(IsSendBlocked));
        OnPropertyChanged(nameof(ShowSend));
        OnPropertyChanged(nameof(SendLabel));
        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Greys out the rows the canary forced out, under the item's own explanation of what it
    /// means. The count, never the value, so nothing that tripped the check rides along into
    /// what the reporter reads — the same rule as everything else in this dialog.
    /// </summary>
    private void ApplyCanaryExclusions(ReportBundle bundle)
    {
        if (bundle.ExcludedByCanary.Count == 0)
        {
            return;
        }

        var ids = CanaryIds(bundle);
        foreach (var row in Items.Where(i => ids.Contains(i.Id)))
        {
            row.MarkExcludedByCanary();
        }

        UpdateTotal();
    }

    /// <summary>
    /// Greys out the rows the bundle couldn't attach — a file gone while the dialog was open.
    /// The canary's word wins when both are true of the same item: it forced the exclusion
    /// and is the stronger reason.
    /// </summary>
    private void ApplyMissingItems(IReadOnlySet<string> requested, ReportBundle bundle)
    {
        // Ids the canary removed are taken out of the missing set first, so a row gets only the
        // canary mark.
        var canary = CanaryIds(bundle);
        var included = bundle.IncludedItemIds.ToHashSet(StringComparer.Ordinal);
        var missing = requested
            .Where(id => !included.Contains(id) && !canary.Contains(id))
            .ToHashSet(StringComparer.Ordinal);
        if (missing.Count == 0)
        {
            return;
        }

        foreach (var row in Items.Where(i => missing.Contains(i.Id)))
        {
            row.MarkFilesMissing();
        }

        UpdateTotal();
    }

    /// <summary>
    /// <see cref="ReportBundle.ExcludedByCanary"/> pairs each item with an explanation the
    /// service wrote — the first half is the id every row matches on.
    /// </summary>
    private static HashSet<string> CanaryIds(ReportBundle bundle) =>
        bundle.ExcludedByCanary.Select(label => label.Split(':', 2)[0]).ToHashSet(StringComparer.Ordinal);

    private bool CanSave() => _staged is not null
        && State is ReportDialogState.Ready or ReportDialogState.Failed
        && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        if (_staged is not { } staged)
        {
            return;
        }

        var token = _dismissed.Token;
        FailureMessage = null;
        StatusMessage = null;
        IsSaving = true;
        try
        {
            var bundle = await BundleAsync(staged, token);
            var path = await _filePicker.PickSaveFileAsync(
                "Save report", "zensavex-report-" + bundle.Reference + ".zip", token);

            // An empty path means the picker was cancelled; the bundle stays built for a later
            // save or send.
            if (string.IsNullOrEmpty(path) || token.IsCancellationRequested)
            {
                return;
            }

            await _service.SaveCopyAsync(bundle, path, token);

            StatusMessage = "Saved as " + Path.GetFileName(path) + ".";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (StagedReportExpiredException)
        {
            IsSaving = false;
            ExpireStage();
            return;
        }
        catch (Exception ex)
        {
            FailureMessage = "Couldn't save the report: " + GitUrlSecurity.RedactText(ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    private bool CanShowFiles() => _staged is not null;

    [RelayCommand(CanExecute = nameof(CanShowFiles))]
    private Task ShowFilesAsync() => _staged is { } staged
        ? OpenAsync(() => _opener.OpenFolderAsync(staged.Folder), "the folder")
        : Task.CompletedTask;

    [RelayCommand]
    private Task PrivacyDetailsAsync() => OpenAsync(() => _opener.OpenUrlAsync(PrivacyUrl), "the privacy page");

    /// <summary>
    /// Opening the folder or page goes through the OS; a refusal becomes this dialog's own
    /// failure message rather than an exception in a click handler.
    /// </summary>
    private async Task OpenAsync(Func<Task> open, string what)
    {
        try
        {
            await open();
        }
        catch (Exception ex)
        {
            FailureMessage = $"Couldn't open {what}: " + GitUrlSecurity.RedactText(ex.Message);
        }
    }

    private async Task PreviewItemAsync(ReportItemViewModel row)
    {
        if (_staged is not { } staged)
        {
            return;
        }

        var token = _dismissed.Token;
        try
        {
            var preview = await ReportPreviewDialogViewModel.LoadAsync(staged, row.Item, _opener, token);
            // The loaded preview is dropped after dismissal so no dialog opens over one that is
            // closing.
            if (token.IsCancellationRequested)
            {
                return; // A click during dismissal must not resurrect a preview over the dialog's exit.
            }

            await _dialogs.ShowDialogAsync(preview);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            FailureMessage = "Couldn't open the preview: " + GitUrlSecurity.RedactText(ex.Message);
            return;
        }
    }

    private bool CanPreviewDescription() => Description.Length > 0;

    [RelayCommand(CanExecute = nameof(CanPreviewDescription))]
    private async Task PreviewDescriptionAsync()
    {
        var text = Description;
        if (text.Length == 0)
        {
            return;
        }

        // Same rule as "Replace with placeholders" — a preview opened mid-preparation must
        // not scrub against an empty context, so the click may wait for the environment one.
        var token = _dismissed.Token;
        try
        {
            // The staging is captured on the UI thread before the off-thread summary runs, because
            // ExpireStage may clear _staged meanwhile.
            var staged = _staged;
            var context = await ContextForClickAsync();
            var summary = await Task.Run(
                () => IssueSummaryFor(staged, text, context), token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await _dialogs.ShowDialogAsync(ReportPreviewDialogViewModel.ForDescription(text, summary, _opener));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            FailureMessage = "Couldn't open the preview: " + GitUrlSecurity.RedactText(ex.Message);
        }
    }

    /// <summary>
    /// The service's summary once staged; before that, or once the staging has expired, the
    /// text-only summary against the given context.
    /// </summary>
    private string? IssueSummaryFor(StagedReport? staged, string description, ScrubContext context)
    {
        if (staged is not null)
        {
            try
            {
                return _service.PreviewIssueSummary(staged, description);
            }
            catch (StagedReportExpiredException)
            {
            }
        }

        return IssueSummaryOf(description, context, _draft.Placeholders);
    }

    internal static string? IssueSummaryOf(string description, ScrubContext context, PlaceholderMap placeholders) =>
        ReportDescription.IssueSummaryOf(description, context, placeholders);

    [RelayCommand]
    private void Cancel()
    {
        NotifyDismissed();
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private async Task ReplaceWithPlaceholdersAsync()
    {
        var text = Description;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The click may beat the first environment enumeration; do that work off-thread and
        // leave the scrub itself as one coherent step.
        var context = await ContextForClickAsync();
        var replaced = await Task.Run(() =>
            new ReportScrubber(context, _draft.Placeholders).ScrubDescription(text));

        // The result is dropped if the scrubber reported failure or the author edited while it
        // ran, so newer typing is never overwritten.
        if (replaced == ScrubberFailedValue || !string.Equals(Description, text, StringComparison.Ordinal))
        {
            return; // The scrubber failed or the description changed meanwhile: leave it as it is.
        }

        // Clamped because placeholders can make the text longer than MaxDescriptionLength.
        Description = Clamp(replaced);
    }

    /// <summary>
    /// Truncation counts UTF-16 chars, not bytes, and can split a surrogate pair at the limit.
    /// </summary>
    private static string Clamp(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty
        : text.Length <= MaxDescriptionLength ? text
        : text[..MaxDescriptionLength];

    private void UpdateSoftAdvice()
    {
        // Every typing change supersedes earlier text whether or not this pass still waits to
        // classify: a newest empty passes through immediately and clears an old suggestion.
        var ticket = Interlocked.Increment(ref _adviceTicket);
        var text = Description;
        if (string.IsNullOrWhiteSpace(text))
        {
            SoftAdvice = null;
            return;
        }

        // No context yet: neither loading step has finished. PrimeEnvironmentContextAsync and
        // PrepareAsync both call UpdateSoftAdvice when they finish, so the text is classified
        // later.
        if (AdviceContext is not { } context)
        {
            // Typed while preparing, before even the environment context is ready: its
            // arrival (staged or environment) runs this again.
            return;
        }

        if (AdviceDelay <= TimeSpan.Zero)
        {
            var nouns = Classify(text, context);
            // Even the immediate path checks the ticket, because Classify may run long enough for
            // another change to start a newer pass.
            if (ticket == Volatile.Read(ref _adviceTicket))
            {
                SoftAdvice = AdviceFor(nouns);
            }

            return;
        }

        // Each change replaces AdviceTask with the latest run; earlier runs keep going but drop
        // out at their ticket checks.
        AdviceTask = RunSoftAdviceAsync(text, context, ticket);
    }

    private async Task RunSoftAdviceAsync(string text, ScrubContext context, int ticket)
    {
        var token = _dismissed.Token;
        try
        {
            // The delay debounces typing: with 250 ms, text typed in quick succession is
            // classified only once, after the last keystroke.
            await Task.Delay(AdviceDelay, token);
            // Typing again supersedes this pass: the newer one reschedules its own.
            if (ticket != Volatile.Read(ref _adviceTicket))
            {
                return;
            }

            var nouns = await Task.Run(() => Classify(text, context), token);
            // Checked again after the off-thread classification, because a newer pass may have
            // started while this one was running.
            if (ticket != Volatile.Read(ref _adviceTicket))
            {
                return; // Finished later than a newer pass: its words are stale.
            }

            SoftAdvice = AdviceFor(nouns);
        }
        catch (OperationCanceledException)
        {
            // Dismissed: nothing to advise.
        }
    }

    private static string? AdviceFor(IReadOnlyList<string> nouns) => nouns.Count == 0
        ? null
        : "Your description mentions " + JoinNouns(nouns) + ".";

    /// <summary>
    /// The kinds of identifying text a freely typed description mentions, one noun per kind
    /// (the sentence around them is supplied by <see cref="AdviceFor"/>). A kind counts once
    /// the scrubber adds a placeholder of it to the typed text, no matter how many. Text the
    /// scrubber cannot take gives no advice at all.
    /// </summary>
    internal static IReadOnlyList<string> Classify(string text, ScrubContext context)
    {
        string scrubbed;
        try
        {
            // Built without the draft's placeholder map, so classifying never adds entries to the
            // shared draft; only "Replace with placeholders" does that.
            scrubbed = new ReportScrubber(context).ScrubDescription(text);
        }
        catch
        {
            // Never let advice computation throw into the caller.
            return Array.Empty<string>();
        }

        // Unchanged text means nothing identifying was found; the failure marker would otherwise
        // show up as a placeholder of its own and produce a false noun.
        if (string.Equals(scrubbed, text, StringComparison.Ordinal) || scrubbed == ScrubberFailedValue)
        {
            return Array.Empty<string>();
        }

        // Placeholders already in the typed text are subtracted: a kind counts only when scrubbing
        // raised its count, e.g. typed sha=1 and scrubbed sha=2 reports a commit hash, while 1 and
        // 1 reports nothing.
        var typed = CountPlaceholderWords(text);
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (word, count) in CountPlaceholderWords(scrubbed))
        {
            if (count > typed.GetValueOrDefault(word))
            {
                found.Add(NounFor(word));
            }
        }

        // Listing follows NounOrder rather than discovery order, so the same text always yields
        // the same sentence; every noun NounFor returns is in NounOrder, so none is dropped.
        return NounOrder.Where(found.Contains).ToList();
    }

    private static string NounFor(string word) => word switch
    {
        "home" or "data" or "path" or "tmp" or "seg" or "wt" or "cloud" => "a folder path",
        "email" => "an email address",
        "pipe" or "user" or "login" or "person" or "domain" or "machine" or "profile" => "a user name",
        "repo" or "name" or "owner" or "remote" or "project" => "a repository name",
        "ref" or "branch" => "a branch name",
        "host" or "ip" => "a server name",
        "issue" => "an issue key",
        "n" => "an issue or pull request number",
        "title" => "a task title",
        "cmd" or "arg" => "a command",
        "sha" => "a commit hash",
        "text" => "quoted text",
        "secret" => "something that looks like a password or key",
        _ => SomethingIdentifying,
    };

    // The order in which the nouns are listed.
    private static readonly string[] NounOrder =
    [
        "a folder path", "an email address", "a user name", "a repository name", "a branch name", "a server name",
        "an issue key", "an issue or pull request number", "a task title", "a command", "a commit hash",
        "quoted text", "something that looks like a password or key", SomethingIdentifying,
    ];

    // A placeholder's word; the numeric suffix (‹sha-2›) or length note is not part of it.
    [GeneratedRegex("‹(?<word>[a-z]+)(?:-\\d+|, \\d+ chars)?›", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex PlaceholderWord();

    /// <summary>
    /// Counts each placeholder word in the text, e.g. "‹path-1› and ‹path-2›" gives path=2;
    /// Classify compares the typed and scrubbed counts so placeholders the author typed by hand add
    /// no advice.
    /// </summary>
    private static Dictionary<string, int> CountPlaceholderWords(string text)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Match match in PlaceholderWord().Matches(text))
        {
            var word = match.Groups["word"].Value;
            counts[word] = counts.GetValueOrDefault(word) + 1;
        }

        return counts;
    }

    /// <summary>"a folder path", "a folder path and an email address", "a, b and c".</summary>
    internal static string JoinNouns(IReadOnlyList<string> nouns) => nouns.Count switch
    {
        0 => string.Empty,
        1 => nouns[0],
        _ => string.Join(", ", nouns.Take(nouns.Count - 1)) + " and " + nouns[^1],
    };

    partial void OnDescriptionChanged(string value)
    {
        // Every edit goes to the shared draft at once, so closing or expiry loses no text.
        _draft.Description = value;
        // Checked at once on every change, not debounced like the soft advice, so the "Send
        // anyway" label never lags behind the text.
        HasTokenWarning = ReportDescription.LooksLikeSecret(value);
        UpdateSoftAdvice();
        UpdateTotal();
    }
}
