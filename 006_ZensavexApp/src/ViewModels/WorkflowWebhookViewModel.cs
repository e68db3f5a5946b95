using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation.Triggers;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
///     The webhook of a workflow trigger, shown in its drawer: read from the Zensavex server, and created, paused,
///     rotated or deleted from here.
/// </summary>
public sealed partial class WorkflowWebhookViewModel : ObservableObject
{
    /// <summary>What the create button says.</summary>
    public const string CreateText = "Create webhook";

    private readonly IWebhookTriggerService? _service;
    private readonly Func<string?> _workflowId;
    private readonly Func<string, string, bool> _bind;
    private readonly Func<Task> _created;
    private readonly Func<Task<bool>>? _confirmDelete;
    private string? _nodeId;
    private string? _connection;
    private int _generation;
    private Func<Task>? _checkForUpdates;

    public WorkflowWebhookViewModel(
        IWebhookTriggerService? service,
        Func<string?> workflowId,
        Func<string, string, bool> bind,
        Func<Task> created,
        Func<Task<bool>>? confirmDelete = null)
    {
        _service = service;
        _confirmDelete = confirmDelete;
        _workflowId = workflowId ?? throw new ArgumentNullException(nameof(workflowId));
        _bind = bind ?? throw new ArgumentNullException(nameof(bind));
        _created = created ?? throw new ArgumentNullException(nameof(created));
        // Without a service the view model stays Unavailable: ShowAsync and ReloadAsync then
        // return without reading anything.
        phase = service == null ? WorkflowWebhookPhase.Unavailable : WorkflowWebhookPhase.Loading;
    }

    /// <summary>Copies the given text; supplied by the view.</summary>
    public Func<string, Task>? CopyText { get; set; }

    /// <summary>Exact copy before anything irreversible, kept together with the actions it explains.</summary>
    public string FullAccessWarning =>
        "For this workflow, a remote sign-out will not stop network actions the agent takes itself; Zensavex's own actions are still checked.";

    /// <summary>Reading the trigger is slow, so the drawer says it is reading instead of showing a stale answer.</summary>
    public bool IsLoading => Phase == WorkflowWebhookPhase.Loading;

    /// <summary>This build has no webhook service.</summary>
    public bool IsUnavailable => Phase == WorkflowWebhookPhase.Unavailable;

    /// <summary>The Zensavex account is signed out.</summary>
    public bool IsSignedOut => Phase == WorkflowWebhookPhase.SignedOut;

    /// <summary>The server does not offer webhooks.</summary>
    public bool IsUnsupported => Phase == WorkflowWebhookPhase.Unsupported;

    /// <summary>Nothing issued yet, but this computer could register one: a webhook can be given without anything more.</summary>
    public bool IsReadyNoKey => Phase == WorkflowWebhookPhase.ReadyNoKey;

    /// <summary>The server said this computer has a key but did not answer for it, and what to do about that is offered in the drawer.</summary>
    public bool IsProofFailed => Phase == WorkflowWebhookPhase.ProofFailed;

    /// <summary>No webhook for this trigger yet, and the account is ready to give one.</summary>
    public bool IsNotCreated => Phase == WorkflowWebhookPhase.NotCreated;

    /// <summary>There is a webhook, with its URL shown whether or not it is paused.</summary>
    public bool IsCreated => Phase == WorkflowWebhookPhase.Created;

    /// <summary>Even an existing webhook cannot be served while the account behind it is damaged.</summary>
    public bool IsAccountUnavailable => Phase == WorkflowWebhookPhase.AccountUnavailable;

    /// <summary>The server needs a newer version of the app before webhooks can be used.</summary>
    public bool IsUpdateRequired => Phase == WorkflowWebhookPhase.UpdateRequired;

    /// <summary>Starts looking for a newer version; offered while an update is required.</summary>
    public Func<Task>? CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            // A reference check avoids raising change events and re-evaluating the command when
            // the same delegate is assigned again.
            if (ReferenceEquals(_checkForUpdates, value)) return;
            _checkForUpdates = value;
            OnPropertyChanged(nameof(ShowCheckForUpdates));
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Live: a staged update can arrive while this drawer is open.</summary>
    public bool ShowCheckForUpdates => IsUpdateRequired && CheckForUpdates != null;

    public string CheckForUpdatesText => "Check for updates…";

    public bool ShowsCreateForm
    {
        get
        {
            var phase = Phase;
            return phase == WorkflowWebhookPhase.ReadyNoKey || phase == WorkflowWebhookPhase.NotCreated;
        }
    }

    public string StatusText => Phase switch
    {
        WorkflowWebhookPhase.Loading => "Reading the Zensavex server…",
        WorkflowWebhookPhase.Unavailable => "Webhooks are not available in this build.",
        WorkflowWebhookPhase.SignedOut => "Sign in to Zensavex in Settings › Zensavex account to give this trigger a webhook.",
        WorkflowWebhookPhase.Unsupported => SentenceStart(_server) + " doesn't offer webhooks yet.",
        WorkflowWebhookPhase.ReadyNoKey =>
            $"This trigger has no webhook yet. Choose where its draft pull requests go, then create it: Zensavex also sets up {ZensavexAccountCopy.ThisMachine()}'s key with {_server}.",
        WorkflowWebhookPhase.ProofFailed =>
            $"Zensavex couldn't set up {ZensavexAccountCopy.ThisMachine()}'s key with {_server}, so webhooks can't reach it yet.",
        WorkflowWebhookPhase.NotCreated =>
            "This trigger has no webhook yet. Choose where its draft pull requests go, then create it.",
        WorkflowWebhookPhase.AccountUnavailable => "Webhooks wait until Zensavex can use its Zensavex account again.",
        WorkflowWebhookPhase.UpdateRequired => ZensavexAccountPresentation.UpdateSentence(_origin),
        _ => IsPaused ? "Paused: the server refuses new requests." : "Active: a signed request to this URL starts the workflow here.",
    };

    /// <summary>Capitalises a leading "the" where the server's name starts a sentence.</summary>
    private static string SentenceStart(string server) =>
        server.StartsWith("the ", StringComparison.Ordinal) ? "The" + server[3..] : server;

    public string PauseText => IsPaused ? "Resume" : "Pause";

    public bool HasProblem => !string.IsNullOrEmpty(Problem);

    /// <summary>
    ///     Which instance these words are about. Everything points at "the" instance by name rather than naming a
    ///     host: the state's own record of where it came from, or the build's, until the server has answered.
    /// </summary>
    private string _server = "the Zensavex server";

    /// <summary>Where the server's last answer says it came from.</summary>
    private ZensavexServerOrigin _origin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading), nameof(IsUnavailable), nameof(IsSignedOut), nameof(IsUnsupported),
        nameof(IsReadyNoKey), nameof(IsProofFailed), nameof(IsNotCreated), nameof(IsCreated),
        nameof(IsAccountUnavailable), nameof(IsUpdateRequired), nameof(ShowsCreateForm), nameof(ShowCheckForUpdates),
        nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(SetUpDeviceKeyCommand), nameof(CheckForUpdatesCommand))]
    private WorkflowWebhookPhase phase;

    /// <summary>
    ///     The instance accepted this computer's key but did not answer for one of this account's addresses: sending a
    ///     webhook is not reaching this computer, while the account here is still sound.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUpDeviceKeyCommand))]
    private bool isKeyRepairOffered;

    /// <summary>The no-webhook state's choice of receiver, and the one a created webhook is given.</summary>
    [ObservableProperty]
    private IReadOnlyList<WorkflowWebhookTarget> targets = Array.Empty<WorkflowWebhookTarget>();

    /// <summary>
    ///     The one chosen, when there is a choice: its repository is where the receiver is published, and its default
    ///     branch is what the base branch starts out as.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private WorkflowWebhookTarget? selectedTarget;

    /// <summary>The push receiver's job is opening draft pull requests: where they go, which is chosen rather than assumed.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string baseBranch = string.Empty;

    /// <summary>Started out a draft. Left on: someone reviews what it did before anyone records it.</summary>
    [ObservableProperty]
    private bool draft = true;

    [ObservableProperty]
    private bool fullAccess;

    /// <summary>The trigger id, once one has been recorded: what every action that follows is about.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RotateSigningSecretCommand), nameof(RotateCallbackSecretCommand),
        nameof(TogglePauseCommand), nameof(DeleteCommand))]
    private string? triggerId;

    /// <summary>The working webhook URL: sending a request to it starts the workflow. Shown whether or not it is paused.</summary>
    [ObservableProperty]
    private string? url;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(PauseText))]
    private bool isPaused;

    [ObservableProperty]
    private string? pinText;

    /// <summary>Exact language: never implies nothing happened.</summary>
    [ObservableProperty]
    private string? expiredText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    private string? problem;

    /// <summary>
    ///     While true every action is off and the create button is busy, so two receivers cannot be made by clicking
    ///     twice before the first answer arrives.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand), nameof(RotateSigningSecretCommand),
        nameof(RotateCallbackSecretCommand), nameof(TogglePauseCommand), nameof(DeleteCommand),
        nameof(SetUpDeviceKeyCommand))]
    private bool isWorking;

    /// <summary>Fresh secrets, shown once and then dismissed; everything else comes from the server later.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSecrets), nameof(HasSigningSecret), nameof(HasCallbackSecret))]
    private WebhookSecrets? secrets;

    public bool HasSecrets => Secrets != null;

    public bool HasSigningSecret => Secrets?.SigningSecret != null;

    public bool HasCallbackSecret => Secrets?.CallbackSecret != null;

    public string SecretsNote =>
        "Shown once: give the sender the URL and the signing secret, and the callback secret to check Zensavex's answers. Zensavex cannot show them again.";

    /// <summary>Reads the webhook of the given node from the server.</summary>
    public async Task ShowAsync(string nodeId, string connection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        // The node and connection already shown are not read again, unless the last read never finished.
        if (string.Equals(nodeId, _nodeId, StringComparison.Ordinal)
            && string.Equals(connection, _connection, StringComparison.Ordinal)
            && Phase != WorkflowWebhookPhase.Loading)
            return;
        // Generated secrets are tied to the trigger shown then: another node's answer must not carry them.
        if (!string.Equals(nodeId, _nodeId, StringComparison.Ordinal)) Secrets = null;
        _nodeId = nodeId;
        _connection = connection;
        await ReloadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task ReloadAsync()
    {
        if (_service is null || _nodeId is not { } nodeId) return;
        // Each read takes a new generation number; a read that finishes after a newer one has
        // started drops its answer, so a slow reply for an earlier node never overwrites the node
        // now shown.
        var generation = ++_generation;
        Phase = WorkflowWebhookPhase.Loading;
        IsKeyRepairOffered = false;
        // Left empty unless the state allows a new webhook, so Apply keeps the earlier list in the
        // other cases.
        IReadOnlyList<WebhookPushTarget> targets = Array.Empty<WebhookPushTarget>();
        WebhookTriggerState? state;
        try
        {
            // The workflow id is taken as non-null here; the callback decides what is passed when
            // no workflow is open.
            state = await _service.GetAsync(_workflowId()!, nodeId, _connection).ConfigureAwait(true);
            // Targets are only offered while there is no webhook and one can be created.
            if (state is { Account: WebhookAccountState.NotCreated or WebhookAccountState.ReadyNoKey,
                      TriggerId: null })
                targets = await _service.PushTargetsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read only reports when it is still the latest; an older read failing must
            // not replace a newer answer with an error.
            if (generation == _generation)
            {
                Problem = "Zensavex could not read the webhook just now.";
                // Falling back to NotCreated keeps the drawer out of the endless Loading state,
                // and lets ShowAsync reread the same node later.
                Phase = WorkflowWebhookPhase.NotCreated;
            }

            return;
        }

        // A later ShowAsync or ReloadAsync has started since this read began, so this state
        // belongs to a node or connection no longer shown.
        if (generation != _generation) return;
        Apply(state, targets);
    }

    private void Apply(WebhookTriggerState state, IReadOnlyList<WebhookPushTarget> targets)
    {
        TriggerId = state.TriggerId;
        Url = state.Url;
        IsPaused = state.Paused;
        var pin = state.Push;
        PinText = pin == null
            ? null
            : $"Pull requests: {pin.Repository} → {pin.BaseBranch}{(pin.Draft ? ", draft" : "")}" +
              $"{(state.FullAccess ? " · full access" : "")}";
        _origin = ZensavexServerOrigin.Of(state.ServerOrigin);
        _server = ZensavexAccountCopy.ServerInSentence(_origin);
        // The update sentence is already the status text, so it is not shown a second time as a problem.
        Problem = state.Account == WebhookAccountState.UpdateRequired
                  && string.Equals(state.Problem?.Trim(), ZensavexAccountPresentation.UpdateSentence(_origin),
                      StringComparison.Ordinal)
            ? null
            : state.Problem;
        // Example: 0 shows nothing, 1 uses the singular sentence, and 3 gives "3 deliveries
        // expired…".
        ExpiredText = state.ExpiredDeliveries switch
        {
            0 => null,
            1 => "1 delivery expired while this computer was away (last 30 days): it was never run.",
            var n => $"{n} deliveries expired while this computer was away (last 30 days): they were never run.",
        };
        // Targets are replaced whenever the server offered some or there is still no webhook; with
        // a webhook and no targets the last list is kept.
        if (targets.Count > 0 || state.TriggerId is null)
        {
            var choices = new List<WorkflowWebhookTarget>();
            choices.AddRange(targets.Select(t => new WorkflowWebhookTarget(t)));
            Targets = [.. choices];
            // An earlier choice survives a reload; only an empty choice falls to the first target
            // that can be pinned, and stays null when none can.
            SelectedTarget ??= Targets.FirstOrDefault(t => t.CanPin);
        }

        // Set before Phase so the set-up-key command's CanExecute is right when the phase change
        // is raised.
        IsKeyRepairOffered = state.Account == WebhookAccountState.ProofFailed;
        // Order matters: signed-out, disabled and update-required win even over an existing
        // webhook, while an existing trigger id wins over every other account state, so a created
        // webhook stays shown when the key proof failed or the server stopped offering webhooks.
        Phase = state.Account switch
        {
            WebhookAccountState.SignedOut => WorkflowWebhookPhase.SignedOut,
            WebhookAccountState.Disabled => WorkflowWebhookPhase.AccountUnavailable,
            WebhookAccountState.UpdateRequired => WorkflowWebhookPhase.UpdateRequired,
            _ when state.TriggerId != null => WorkflowWebhookPhase.Created,
            WebhookAccountState.ServerUnsupported => WorkflowWebhookPhase.Unsupported,
            WebhookAccountState.ProofFailed => WorkflowWebhookPhase.ProofFailed,
            WebhookAccountState.ReadyNoKey => WorkflowWebhookPhase.ReadyNoKey,
            _ => WorkflowWebhookPhase.NotCreated,
        };
    }

    /// <summary>A target that can be pinned and a base branch are needed, and nothing else may be running.</summary>
    private bool CanCreate => !IsWorking && SelectedTarget is { CanPin: true } && !string.IsNullOrWhiteSpace(BaseBranch);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // CanCreate is checked again here because the command can be run directly, bypassing the
        // button's CanExecute.
        if (_service is null || _nodeId is not { } nodeId || SelectedTarget is not { CanPin: true } chosen ||
            !CanCreate)
            return;
        IsWorking = true;
        Problem = null;
        string? refusal = null;
        try
        {
            var result = await _service.CreateAsync(new WebhookSetupRequest(
                _workflowId()!, nodeId, chosen.Target.RepositoryId, BaseBranch.Trim(), Draft, FullAccess
            )).ConfigureAwait(true);
            if (!result.Succeeded || result.Secrets is not { } created)
            {
                refusal = result.Refusal;
            }
            else
            {
                Secrets = created;
                // The connection is switched to the one just created before rereading, so
                // ReloadAsync asks about the new webhook rather than the connection the node had
                // before.
                _connection = created.Connection;
                // The webhook exists on the server whatever _bind returns; a false result only
                // means the trigger in the workflow did not take the connection, so the user is
                // told the value to write by hand.
                if (!_bind(nodeId, created.Connection))
                    Problem = "The webhook was made, but the trigger's connection could not be written: set it to " + created.Connection + " in YAML.";
                // Awaited without ConfigureAwait, so it resumes on the captured context as the
                // ConfigureAwait(true) calls do.
                await _created();
            }
        }
        finally
        {
            IsWorking = false;
        }

        // The server is reread even after a refusal, so the drawer shows what really exists; the
        // refusal is set again afterwards because ReloadAsync's Apply replaces Problem with the
        // server's own.
        await ReloadAsync().ConfigureAwait(true);
        if (refusal is not null) Problem = refusal;
    }

    private bool CanSetUpDeviceKey => !IsWorking && IsKeyRepairOffered;

    [RelayCommand(CanExecute = nameof(CanSetUpDeviceKey))]
    private async Task SetUpDeviceKeyAsync()
    {
        if (_service is null || !CanSetUpDeviceKey) return;
        IsWorking = true;
        Problem = null;
        string? refusal;
        try
        {
            var result = await _service.SetUpDeviceKeyAsync().ConfigureAwait(true);
            refusal = result.Refusal;
        }
        finally
        {
            IsWorking = false;
        }

        // Whether this created a key or was refused outright: either way the server's word is reread.
        await ReloadAsync().ConfigureAwait(true);
        if (refusal is not null) Problem = refusal;
    }

    private bool HasWebhook => !IsWorking && TriggerId != null;

    private bool CanCheckForUpdates => ShowCheckForUpdates;

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private Task CheckForUpdatesAsync() => CheckForUpdates is { } check && ShowCheckForUpdates ? check() : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(HasWebhook))]
    private Task RotateSigningSecretAsync() => RunAsync(id => _service!.RotateSigningSecretAsync(id), true);

    [RelayCommand(CanExecute = nameof(HasWebhook))]
    private Task RotateCallbackSecretAsync() => RunAsync(id => _service!.RotateCallbackSecretAsync(id), true);

    [RelayCommand(CanExecute = nameof(HasWebhook))]
    private Task TogglePauseAsync() => RunAsync(id => _service!.SetPausedAsync(id, !IsPaused), false);

    [RelayCommand(CanExecute = nameof(HasWebhook))]
    private async Task DeleteAsync()
    {
        // Without a confirm callback, delete goes ahead straight away.
        if (_confirmDelete != null && !await _confirmDelete().ConfigureAwait(true)) return;
        await RunAsync(id => _service!.DeleteAsync(id), false).ConfigureAwait(true);
    }

    private async Task RunAsync(Func<string, Task<WebhookResult>> operation, bool showSecrets)
    {
        // IsWorking blocks a second action while one is running, even if it arrives through a path
        // that skips CanExecute.
        if (_service is null || TriggerId is not { } id || IsWorking) return;
        IsWorking = true;
        Problem = null;
        try
        {
            var result = await operation(id).ConfigureAwait(true);
            if (!result.Succeeded)
            {
                Problem = result.Refusal;
                // A refusal returns before the reread, so the drawer keeps its last known state
                // together with the refusal text.
                return;
            }

            if (showSecrets && result.Secrets is { } fresh)
            {
                // A rotation answer may carry an empty URL; the URL already shown fills it, so the
                // secrets panel and CopyUrl always have one, or an empty string when none is
                // known.
                Secrets = fresh.Url.Length == 0 ? fresh with { Url = Url ?? "" } : fresh;
            }
        }
        finally
        {
            IsWorking = false;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The URL from fresh secrets is preferred over the stored one, and an empty one falls back to
    /// it.
    /// </summary>
    [RelayCommand]
    private Task CopyUrlAsync() => CopyAsync(Secrets?.Url is { Length: > 0 } u ? u : Url);

    [RelayCommand]
    private Task CopySigningSecretAsync() => CopyAsync(Secrets?.SigningSecret);

    [RelayCommand]
    private Task CopyCallbackSecretAsync() => CopyAsync(Secrets?.CallbackSecret);

    [RelayCommand]
    private void DismissSecrets() => Secrets = null;

    /// <summary>
    /// Empty or null text, or no copy function supplied by the view, makes copying a no-op.
    /// </summary>
    private Task CopyAsync(string? text) =>
        text is { Length: > 0 } && CopyText is { } copy ? copy(text) : Task.CompletedTask;

    partial void OnSelectedTargetChanged(WorkflowWebhookTarget? value)
    {
        // Picking a target resets the base branch to its default branch; a target with no default
        // branch keeps whatever was typed.
        if (value?.Target.BaseBranch is { Length: > 0 } branch)
            BaseBranch = branch;
    }
}
