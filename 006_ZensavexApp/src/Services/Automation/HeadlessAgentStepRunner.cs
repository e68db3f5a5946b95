using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Runs an Agent stage by launching its CLI as a subprocess (profiles/05-agent-stage-runner.md):
/// one resumable session per execution, bounded by a per-turn budget and an idle timeout,
/// streaming everything the agent says into the execution's feed, and answering "asked"/"done"
/// only on the report of the CLI that ran the turn.
/// </summary>
public sealed class HeadlessAgentStepRunner
    : IAgentStepRunner, IAgentVerbObserver, IDisposable
{
    /// <summary>The agent's session record, inside its execution folder.</summary>
    public const string SessionFileName = "session.json";

    /// <summary>Where every verb the turn's own process makes is recorded.</summary>
    public const string OutboxFileName = "outbox.jsonl";

    /// <summary>The CLI's standard error, retained as a diagnostic (not copied into run state).</summary>
    public const string StdErrFileName = "stderr.log";

    /// <summary>An outbox file larger than this is set aside, not replayed.</summary>
    internal const long MaxOutboxBytes = 8L * 1024 * 1024;

    /// <summary>NTFS creation times carry 100 ns of fraction; anything within seconds is one process.</summary>
    internal static readonly TimeSpan OrphanStartTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Session records are plain JSON, camelCase, nulls omitted.</summary>
    internal static readonly JsonSerializerOptions SessionJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        NewLine = "\n",
    };

    private readonly IRunStore _runs;
    private readonly IAgentFeedStore _feed;
    private readonly TimeProvider _time;
    private readonly Func<IRunAgentGateway> _gateway;
    private readonly AgentRunnerHost _host;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<StepKey, Turn> _turns = new();
    private int _disposed;

    /// <param name="runs">The run's files.</param>
    /// <param name="feed">The feed the UI shows a run from.</param>
    /// <param name="time">The seam for wall-clock reads (our own transition times; never a writer directory clock).</param>
    /// <param name="scopes">Resolves the session's services (the Claude profile provider) without holding them for the app's life.</param>
    /// <param name="gateway">The gateway every verb goes through.</param>
    /// <param name="logger">Failures (always logged; never silenced).</param>
    public HeadlessAgentStepRunner(
        IRunStore runs,
        IAgentFeedStore feed,
        TimeProvider time,
        IServiceScopeFactory scopes,
        Func<IRunAgentGateway> gateway,
        ILogger<HeadlessAgentStepRunner>? logger = null)
        : this(runs, feed, time, gateway, SystemHost(scopes), logger)
    {
    }

    /// <summary>The seam the tests drive: process, locator, profiles, PATH, stop grace.</summary>
    internal HeadlessAgentStepRunner(
        IRunStore runs,
        IAgentFeedStore feed,
        TimeProvider time,
        Func<IRunAgentGateway> gateway,
        AgentRunnerHost host,
        ILogger? logger = null)
    {
        _runs = runs ?? throw new ArgumentNullException(nameof(runs));
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _logger = logger ?? (ILogger)Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    private static AgentRunnerHost SystemHost(IServiceScopeFactory scopes)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        return new AgentRunnerHost(
            Processes: AgentProcesses.System,
            Locate: AgentCliLocator.Locate,
            ProfileDirectory: (name, ct) => ProfileDirectoryAsync(scopes, name, ct),
            AugmentedPath: CliInstaller.BuildAugmentedPath,
            ZensavexCli: CliInstaller.BundledCliPath(),
            ZensavexCliDirectory: CliInstaller.BundledCliDirectory(),
            StopGrace: AgentProcessLimits.DefaultStopGrace);
    }

    /// <summary>
    /// The config directory of the profile called <paramref name="name"/>: the empty string for the
    /// default profile (no override) and null for a name that is not a profile at all.
    /// </summary>
    private static async Task<string?> ProfileDirectoryAsync(
        IServiceScopeFactory scopes, string name, CancellationToken ct)
    {
        string wanted = name.Trim();
        using var scope = scopes.CreateScope();
        var profiles = scope.ServiceProvider.GetRequiredService<IClaudeProfileService>();
        foreach (var profile in await profiles.ListAsync(ct).ConfigureAwait(false))
        {
            if (string.Equals(profile.Name.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            {
                // A matching profile without its own directory maps to "" like the default, so the
                // caller applies no override.
                return profile.ConfigDirectory ?? "";
            }
        }
        var standard = await profiles.GetDefaultAsync(ct).ConfigureAwait(false);
        // "default" and the default profile's own name both mean no override; any other unknown
        // name returns null, which the caller refuses.
        return string.Equals(wanted, "default", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(standard.Name.Trim(), wanted, StringComparison.OrdinalIgnoreCase)
            ? ""
            : null;
    }

    /// <inheritdoc />
    public Task<AgentTurnResult> StartAsync(AgentStepRequest request, CancellationToken appLifetime)
        => TurnAsync(request, resumeSessionId: null, message: null, appLifetime);

    /// <inheritdoc />
    public Task<AgentTurnResult> ResumeAsync(
        AgentStepRequest request, string sessionId, string? message, CancellationToken appLifetime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        return TurnAsync(request, sessionId, message, appLifetime);
    }

    /// <inheritdoc />
    public bool IsRunning(StepKey key) => _turns.ContainsKey(key);

    /// <inheritdoc />
    public async Task StopAsync(StepKey key)
    {
        if (!_turns.TryGetValue(key, out var turn))
        {
            return; // Already over.
        }
        // A stop before the process exists is parked in PendingStop and applied by Attach or the
        // start check.
        turn.RequestStop(AgentTurnStop.Interrupted);
        await turn.Done.Task.ConfigureAwait(false);
    }

    /// <summary>What an agent's own process wrote, as the gateway reports each accepted verb (07 §2.8).</summary>
    public void Observed(RunVerb verb, RunVerbResult result)
    {
        // Only accepted verbs whose origin names a turn running here count; others are ignored.
        if (verb is not null && result is not null && result.Accepted
            && verb.Origin.Key is { } key && _turns.TryGetValue(key, out var turn))
        {
            turn.Note(verb.Op);
        }
    }

    private async Task<AgentTurnResult> TurnAsync(
        AgentStepRequest request, string? resumeSessionId, string? message, CancellationToken appLifetime)
    {
        ArgumentNullException.ThrowIfNull(request);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        appLifetime.ThrowIfCancellationRequested();

        var key = request.Key;
        var turn = new Turn();
        // At most one turn per execution at a time (05 §2.1): the caller's guard should already
        // ensure this, and a second attempt must not orphan the first's process.
        if (!_turns.TryAdd(key, turn))
        {
            throw new InvalidOperationException(
                $"An agent is already running for execution {key.ExecId} of run {key.RunId}.");
        }
        try
        {
            return await RunTurnAsync(turn, request, resumeSessionId, message, appLifetime).ConfigureAwait(false);
        }
        finally
        {
            // The pair overload removes the entry only while it still maps to this turn, so a
            // later turn that took the same key is never evicted by this one's cleanup.
            _turns.TryRemove(new KeyValuePair<StepKey, Turn>(key, turn));
            // Completed after removal, so a StopAsync or Dispose waiting on Done sees IsRunning
            // already false; the completion source runs continuations asynchronously, so waiters
            // never resume inline on this thread.
            turn.Done.TrySetResult();
        }
    }

    private async Task<AgentTurnResult> RunTurnAsync(
        Turn turn, AgentStepRequest request, string? resumeSessionId, string? message, CancellationToken appLifetime)
    {
        StepKey key = request.Key;
        bool codex = AgentHarnesses.IsCodex(request.Harness);
        string harness = codex ? "codex" : "claude";
        bool resume = resumeSessionId is not null;
        var execFolder = _runs.EnsureExecFolder(key);
        string outbox = Path.Combine(execFolder, OutboxFileName);

        // An earlier turn may already have reported a verb (the process dies after reporting, not
        // before), and that report may not have reached THIS process (so it restarts from here):
        // drain the outbox first and reconcile against the run's facts. A turn that had already
        // reported "finish" is complete on disk; one that had asked is answered with its next turn.
        var replayed = new ReplayedVerbs();
        await DrainOutboxAsync(key, outbox, replayed.Note).ConfigureAwait(false);
        // Either flag means the earlier turn already reported, so no process is started; the
        // classifier gets only the replayed flags and the caller's session id.
        if (replayed.Finished || replayed.Asked)
        {
            await FeedAsync(key, Note(
                replayed.Finished
                    ? "The agent's earlier turn had already reported its result to Zensavex; no new turn was started."
                    : "The agent's earlier turn had already asked Zensavex a question; it continues once that is answered."))
                .ConfigureAwait(false);
            return AgentTurnClassifier.Classify(new AgentTurnFacts(
                TurnEnded: null,
                SessionId: resumeSessionId,
                LastAssistantText: null,
                FinishedByVerb: replayed.Finished,
                AskedByVerb: replayed.Asked,
                ExitCode: null,
                Stop: AgentTurnStop.None,
                StdErrTail: null,
                AskAttempted: false));
        }

        // On resume the message is shown when given, else the prompt; a first turn always shows
        // the prompt.
        await FeedAsync(key, AgentFeedProjector.Input(resume ? message ?? request.Prompt : request.Prompt, Now, resume: resume))
            .ConfigureAwait(false);

        var cli = _host.Locate(harness);
        if (cli is null)
        {
            return await RefuseAsync(key, resumeSessionId,
                $"{DisplayName(harness)} is not installed on this computer: Zensavex found no “{harness}” command.")
                .ConfigureAwait(false);
        }
        string? profileDirectory = null;
        // Codex has no profiles here; the Length pattern and the whitespace test together skip
        // null, empty and blank names.
        if (!codex && request.ProfileName is { Length: > 0 } wanted && !string.IsNullOrWhiteSpace(wanted))
        {
            var directory = await _host.ProfileDirectory(wanted, appLifetime).ConfigureAwait(false);
            if (directory is null)
            {
                return await RefuseAsync(key, resumeSessionId,
                    $"No Claude profile is named “{wanted.Trim()}”. Add it in Settings or change the stage's profile.")
                    .ConfigureAwait(false);
            }
            // The default profile is the machine's Claude Code as the user has it (no override).
            profileDirectory = directory.Length == 0 ? null : directory;
        }

        // A fresh Claude session gets its id from Zensavex; a resumed one keeps the id it has.
        // Codex picks its own id and reports it in stream.
        string? ownedSessionId = codex || resume ? null : Guid.NewGuid().ToString();
        string protocol = RunProtocolText.ForRequest(
            request, bundledCliKnown: !string.IsNullOrEmpty(_host.ZensavexCli));
        AgentCommandLine line = AgentCommandLines.Build(
            request, protocol, execFolder, ownedSessionId, resumeSessionId, message);

        var start = AgentCliProcess.CreateStartInfo(
            cliPath: cli,
            augmentedPath: ChildPath(),
            arguments: line.Arguments,
            workingDirectory: request.WorktreePath,
            claudeConfigDir: profileDirectory,
            redirectStandardInput: true);
        ApplyRunEnvironment(start.Environment, key, request.Token, outbox,
            bundleExtractDir: AgentCommandLines.BundleExtractDirectory(request, execFolder));
        // A stale last-message file from an earlier turn must not be read as this one's answer.
        if (line.LastMessageFile is { } lastFile)
        {
            // Deleted before start, so a Codex turn that writes no message file falls back to no
            // final text rather than the previous turn's.
            TryDelete(lastFile);
        }

        // Recorded BEFORE the process can act: a stop that arrives while the CLI is still
        // starting must still end the run as stopped.
        string? session = ownedSessionId ?? resumeSessionId;
        // The session record is written with the temp-file-and-move in WriteSession, so a reader
        // never sees a half-written file.
        var record = new AgentSessionRecord(
            Schema: AgentSessionRecord.CurrentSchema,
            Harness: harness,
            SessionId: session!,
            State: "starting",
            ArgsVersion: 3,
            StartedAt: Now,
            Pid: null,
            ProcessName: null!,
            ProcessStartUtc: null,
            EndedAt: null,
            ExitCode: null,
            Stop: null!);
        WriteSession(execFolder, record);
        // PendingStop is read only after the "starting" record is written, so a stop arriving at
        // any point either lands here or reaches the host through Attach; it is never lost between
        // the two.
        if (turn.PendingStop != AgentTurnStop.None)
        {
            // A stop that raced the start ended it before anything ran; never start.
            WriteSession(execFolder, record with
            {
                SessionId = resumeSessionId,
                State = "interrupted",
                EndedAt = Now,
                Stop = Stops.Name(turn.PendingStop),
            });
            // On app shutdown the race ends as a cancellation rather than a Stopped result, so the
            // turn is rerun on the next start.
            appLifetime.ThrowIfCancellationRequested();
            return new AgentTurnResult(AgentTurnOutcome.Interrupted, resumeSessionId, null, null, [], null, false, null);
        }

        turn.MarkLive();
        AgentProcess process;
        try
        {
            process = _host.Processes.Start(start);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException
            or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Run {RunId}/{ExecId}: {Harness} could not be started",
                key.RunId, key.ExecId, harness);
            // Never started: the record keeps only the resumed id, since a new id was never used
            // by any process.
            WriteSession(execFolder, record with { SessionId = resumeSessionId, State = "ended", EndedAt = Now, Stop = "notStarted" });
            return await RefuseAsync(key, resumeSessionId,
                $"{DisplayName(harness)} could not be started: {ex.Message}").ConfigureAwait(false);
        }

        using (process)
        {
            record = record with
            {
                State = "running",
                Pid = process.Id,
                ProcessName = process.Name,
                ProcessStartUtc = process.StartedAt,
            };
            WriteSession(execFolder, record);
            _logger.LogInformation("Run {RunId}/{ExecId}: {Harness} turn started (pid {Pid}, {Kind})",
                key.RunId, key.ExecId, harness, process.Id, resume ? "resume" : "first");

            var parser = AgentStreamParsers.For(harness);
            var feed = new AgentFeedProjector();
            AgentStreamEvent.TurnEnded? ended = null;
            string? lastText = null;
            bool askAttempted = false;
            var sessionGate = new Lock();

            async Task WriteAsync(string text, bool overlong)
            {
                if (overlong)
                {
                    await FeedAsync(key, Note("A line of the agent's output was longer than 4 MiB; it was skipped.")).ConfigureAwait(false);
                    return;
                }
                foreach (var ev in parser.Parse(text))
                {
                    if (ev is AgentStreamEvent.SessionStarted started)
                    {
                        // AdoptSession may be called from stream parsing while other code reads
                        // session; sessionGate keeps the record and session id changing together.
                        AdoptSession(started.SessionId);
                    }
                    else if (ev is AgentStreamEvent.AssistantText said && said.ParentToolUseId is null)
                    {
                        // Only top-level text is kept; text from nested tool calls (with a parent
                        // id) is never taken as the turn's answer.
                        lastText = said.Text;
                    }
                    else if (ev is AgentStreamEvent.ToolStarted tool && tool.ParentToolUseId is null
                        && AgentFeedProjector.IsQuestionCommand(tool.Command))
                    {
                        // Records that a question command was tried even if no ask verb was
                        // accepted; the classifier receives it as AskAttempted.
                        askAttempted = true;
                    }
                    else if (ev is AgentStreamEvent.TurnEnded finished)
                    {
                        ended = finished;
                        AdoptSession(finished.SessionId);
                    }
                    foreach (var item in feed.Project(ev, Now))
                    {
                        await FeedAsync(key, item).ConfigureAwait(false);
                    }
                }
            }

            void AdoptSession(string? id)
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    return;
                }
                lock (sessionGate)
                {
                    // An unchanged id skips the write, so repeated session events do not rewrite
                    // the file.
                    if (string.Equals(id, session, StringComparison.Ordinal))
                    {
                        return;
                    }
                    // The id the CLI reports is the one the next resume must use.
                    session = id;
                    record = record with { SessionId = id };
                    WriteSession(execFolder, record);
                }
            }

            var host = new AgentProcessHost(process, _time,
                AgentProcessLimits.For(request.Timeout, request.IdleTimeout, _host.StopGrace), _logger);
            turn.Attach(host);
            AgentProcessOutcome outcome = await host.RunAsync(line.StandardInput, WriteAsync,
                Path.Combine(execFolder, StdErrFileName), appLifetime).ConfigureAwait(false);

            // Codex reports its final message in a file rather than the stream.
            if (codex && lastText is null && line.LastMessageFile is { } messageFile
                && ReadText(messageFile) is { Length: > 0 } finalMessage)
            {
                lastText = finalMessage;
            }

            // Only an interrupt caused by quitting counts; a timeout or idle timeout during
            // shutdown is still classified as the turn's result.
            bool quitting = (appLifetime.IsCancellationRequested || Volatile.Read(ref _disposed) != 0)
                && outcome.Stop == AgentTurnStop.Interrupted;
            // While quitting the outbox is left on disk: the gateway may already be disposed, and
            // the next start's recovery replays it.
            if (!quitting)
            {
                // Verbs the CLI reported during the turn pass through the gateway before the run is classified.
                await DrainOutboxAsync(key, outbox, turn.Note).ConfigureAwait(false);
            }
            var result = AgentTurnClassifier.Classify(new AgentTurnFacts(
                ended, session, lastText, turn.Finished, turn.Asked,
                outcome.ExitCode, outcome.Stop, outcome.StdErrTail, askAttempted));
            // The classifier's session id wins when present; otherwise the last adopted id is kept
            // for the next resume.
            WriteSession(execFolder, record with
            {
                SessionId = result.SessionId ?? session,
                State = outcome.Stop == AgentTurnStop.Interrupted ? "interrupted" : "ended",
                EndedAt = Now,
                ExitCode = outcome.ExitCode,
                Stop = outcome.Stop == AgentTurnStop.None ? null : Stops.Name(outcome.Stop),
            });
            // A failure with no closing event says so (06 §3.4): the user must never be left with a
            // silent dead end.
            if (ended is null)
            {
                await FeedAsync(key, EndNote(outcome, result)).ConfigureAwait(false);
            }
            _logger.LogInformation("Run {RunId}/{ExecId}: {Harness} turn ended: {Outcome} (exit {Exit}, stop {Stop})",
                key.RunId, key.ExecId, harness, result.Outcome, outcome.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "-", outcome.Stop);
            if (quitting)
            {
                // Cancellation is never a node result: the execution is interrupted and
                // the turn reruns with the same key on the next start (the app restarts).
                throw new OperationCanceledException("Zensavex is quitting; the agent's turn is resumed on the next start.", appLifetime);
            }
            return result;
        }
    }

    /// <summary>Answers a turn that never reached the CLI: the run ends no-node with the reason (09 §3.2).</summary>
    private async Task<AgentTurnResult> RefuseAsync(StepKey key, string? session, string why)
    {
        await FeedAsync(key, new AgentFeedItem(0, Now, AgentFeedKind.Error, why, null, null, null, true, false)).ConfigureAwait(false);
        // Failed with the reason as the error; the feed item is marked as a failure.
        return new AgentTurnResult(AgentTurnOutcome.Failed, session, null, null, [], why, false, null);
    }

    /// <summary>
    /// The closing line of a turn that did not report its own end (06 §3.4: a failure always
    /// writes the reason; the user is never left with a quietly dead execution).
    /// </summary>
    private AgentFeedItem EndNote(AgentProcessOutcome outcome, AgentTurnResult result)
    {
        string text = outcome.Stop switch
        {
            AgentTurnStop.Timeout => "Zensavex stopped the agent: its turn ran past the stage's timeout.",
            AgentTurnStop.IdleTimeout => "Zensavex stopped the agent: it wrote nothing for longer than the stage's idle timeout.",
            AgentTurnStop.Interrupted => "The agent was stopped.",
            _ => result.Outcome == AgentTurnOutcome.Failed
                ? result.Error ?? "The agent's CLI ended without finishing its turn."
                : "The agent's CLI ended without reporting the end of its turn.",
        };
        // Interrupted counts as a failure only when the classifier already said Failed.
        bool failed = outcome.Stop is AgentTurnStop.Timeout or AgentTurnStop.IdleTimeout
            || result.Outcome == AgentTurnOutcome.Failed;
        return new AgentFeedItem(0, Now, failed ? AgentFeedKind.Error : AgentFeedKind.TurnEnd, text, null, null, null, failed, false);
    }

    private string ChildPath()
    {
        // The bundled CLI directory goes first, so its command is found ahead of any same-named
        // one on the augmented PATH.
        var extra = _host.ZensavexCliDirectory;
        return extra is { Length: > 0 }
            ? extra + Path.PathSeparator + _host.AugmentedPath()
            : _host.AugmentedPath();
    }

    private void ApplyRunEnvironment(
        IDictionary<string, string> environment, StepKey key, string token, string outbox,
        string? bundleExtractDir)
    {
        foreach (var (name, value) in AgentCommandLines.RunEnvironment(key, token, outbox))
        {
            // A null value removes a variable the app inherited rather than passing a stale one to
            // the child.
            if (value is null)
            {
                environment.Remove(name);
            }
            else
            {
                environment[name] = value;
            }
        }
        // The bundled Zensavex CLI for the turn's own use; without one, a variable the app inherited is stripped.
        var cli = _host.ZensavexCli;
        if (cli is { Length: > 0 })
        {
            environment["ZENSAVEX_CLI"] = cli;
        }
        else
        {
            // Removed so the child never sees a ZENSAVEX_CLI inherited from the app's own
            // environment.
            environment.Remove("ZENSAVEX_CLI");
        }
        // The bundle extraction directory inside this execution's folder; absent when there is none.
        if (bundleExtractDir is not null)
        {
            environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = bundleExtractDir;
        }
    }

    /// <summary>
    /// The current gateway, or <see langword="null"/> when the app has not finished starting (the
    /// outbox then waits for the next turn's drain or for a rerun of this key).
    /// </summary>
    private IRunAgentGateway? Gateway()
    {
        try
        {
            return _gateway();
        }
        catch (ObjectDisposedException)
        {
            // Any other exception from the factory propagates to the caller.
            return null; // Disposed during quit: cancellation, not a result.
        }
    }

    /// <summary>
    /// Applies every verb file in this execution's outbox through the gateway, then deletes the
    /// files. An accepted verb of this execution is also handed to <paramref name="accepted"/>
    /// (the turn's report observer).
    /// </summary>
    private async Task DrainOutboxAsync(StepKey key, string outbox, Action<string> accepted)
    {
        var folder = Path.GetDirectoryName(outbox)!;
        List<string> drained;
        try
        {
            // Files a previous app run renamed and never finished applying come first.
            drained = Directory.EnumerateFiles(folder, "outbox.*.draining")
                .Order(StringComparer.Ordinal).ToList();
            if (File.Exists(outbox) && new FileInfo(outbox).Length > 0)
            {
                // Checked before the rename, so without a gateway the live outbox keeps its name
                // and is drained whole by the next pass.
                if (Gateway() is null)
                {
                    // No gateway yet (startup): the outbox waits for the next turn's drain, or for
                    // a rerun of this key; never thrown away.
                    _logger.LogInformation("Run {RunId}/{ExecId}: no run gateway yet; the agent's outbox is kept",
                        key.RunId, key.ExecId);
                    return;
                }
                // The rename freezes this batch, so lines the CLI appends later go to a fresh
                // outbox.jsonl and are never deleted unread; the GUID keeps two drains in the same
                // tick apart.
                string drainingPath = Path.Combine(
                    folder, $"outbox.{_time.GetUtcNow().UtcTicks:D19}.{Guid.NewGuid():N}.draining");
                File.Move(outbox, drainingPath);
                drained.Add(drainingPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Run {RunId}/{ExecId}: the agent's outbox could not be read", key.RunId, key.ExecId);
            return;
        }
        if (drained.Count == 0)
        {
            return;
        }
        var gateway = Gateway();
        if (gateway is null)
        {
            // Nothing was applied, so the files stay, untouched, for a later turn's drain or a
            // rerun of this key.
            _logger.LogInformation("Run {RunId}/{ExecId}: no run gateway yet; the agent's outbox is kept",
                key.RunId, key.ExecId);
            return;
        }
        foreach (var file in drained)
        {
            IReadOnlyList<IpcRunVerbParams> verbs;
            try
            {
                var info = new FileInfo(file);
                if (info.Length > MaxOutboxBytes)
                {
                    _logger.LogWarning("Run {RunId}/{ExecId}: an outbox of {Bytes} bytes is not replayed",
                        key.RunId, key.ExecId, info.Length);
                    // The oversized file is renamed out of the .draining pattern, so later drains
                    // skip it rather than retry it forever; the bytes are kept for inspection.
                    File.Move(file, Path.ChangeExtension(file, ".too-large"));
                    continue;
                }
                verbs = RunVerbOutbox.Read(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // The file is kept for a later pass.
                _logger.LogWarning(ex, "Run {RunId}/{ExecId}: an outbox file could not be read", key.RunId, key.ExecId);
                // Returning rather than continuing keeps the files after this one unapplied as
                // well, so the order of batches is preserved for the next pass.
                return;
            }
            foreach (var dto in verbs)
            {
                var verb = RunVerb.FromIpc(dto);
                RunVerbResult result;
                try
                {
                    // CancellationToken.None: a verb half-applied because of shutdown would
                    // otherwise be ambiguous; the apply runs to completion or throws.
                    result = await gateway.ApplyAsync(verb, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Never treated as a result: the file is kept.
                    _logger.LogWarning(ex, "Run {RunId}/{ExecId}: an outbox verb could not be applied; the outbox is kept",
                        key.RunId, key.ExecId);
                    // Any failure stops the whole drain, and the file is not deleted, so verbs
                    // before the failing one in this file are applied again on the next pass.
                    return;
                }
                if (!result.Accepted)
                {
                    _logger.LogInformation("Run {RunId}/{ExecId}: the outbox's {Op} was not accepted: {Error}",
                        key.RunId, key.ExecId, verb.Op, result.Forbidden ? "not this execution's token" : (result.Error ?? "-"));
                    // A refused verb is dropped with its file; it is not a failure to retry.
                    continue;
                }
                // The outbox is per execution, yet a verb may carry another execution's origin;
                // only this key's verbs count as this turn's report.
                if (verb.Origin.Key == key)
                {
                    accepted(verb.Op);
                }
            }
            // Deleted only after every verb was applied or refused; a failed delete means the
            // whole file is replayed next time.
            TryDelete(file);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<InterruptedStep>> RecoverAsync(CancellationToken ct)
    {
        var recovered = new List<InterruptedStep>();
        foreach (var run in await _runs.LoadActiveAsync(ct).ConfigureAwait(false))
        {
            foreach (var exec in run.Executions.Where(e => e.Status == ExecutionStatus.Running))
            {
                var key = new StepKey(run.Id, exec.Id);
                string folder = _runs.EnsureExecFolder(key);
                AgentSessionRecord? record = ReadSession(folder);
                // Only an agent turn leaves a session record; any other running step is no turn.
                if (record is null)
                {
                    continue;
                }

                // A turn this very process is still running is not an orphan.
                if (_turns.ContainsKey(key))
                {
                    recovered.Add(new InterruptedStep(key, record?.Harness, record?.SessionId, OrphanKilled: false));
                    continue;
                }

                // A process left running by an earlier app process is stopped.
                bool orphanKilled = false;
                if (record is { Schema: 1, State: "running" } r && IsOrphan(r))
                {
                    _logger.LogInformation("Stopping an agent turn left running by a previous app process: run {RunId}/{ExecId} (pid {Pid})",
                        run.Id, exec.Id, r.Pid);
                    // Stopped only when IsOrphan matched pid, name and start time, so a reused pid
                    // belonging to an unrelated process is never killed.
                    orphanKilled = _host.Processes.Kill(r.Pid!.Value);
                }
                // A turn an earlier process left running may have reported its own end into the
                // outbox: replay it first, so a finished run is never re-run. A turn that truly
                // did not finish still ends interrupted.
                await DrainOutboxAsync(key, Path.Combine(folder, OutboxFileName), _ => { }).ConfigureAwait(false);
                // Reloaded after the drain because the replayed verbs may have ended the
                // execution; the earlier snapshot would still say Running.
                var current = (await _runs.ReadAsync(run.Id, ct).ConfigureAwait(false))?.Executions.FirstOrDefault(e => e.Id == exec.Id);
                if (current is { Status: ExecutionStatus.Succeeded or ExecutionStatus.Failed or ExecutionStatus.Cancelled })
                {
                    continue;
                }
                recovered.Add(new InterruptedStep(key, record?.Harness, record?.SessionId, orphanKilled));
            }
        }
        return recovered;
    }

    /// <summary>
    /// True only when the process our record names is plainly the same process: the same pid
    /// with the same CLI name, starting within clock tolerance of when Zensavex launched it.
    /// </summary>
    private bool IsOrphan(AgentSessionRecord record)
    {
        if (record.Pid is not { } pid || record.ProcessStartUtc is not { } started)
        {
            return false;
        }
        var info = _host.Processes.Find(pid);
        if (info is null)
        {
            return false;
        }
        // Duration makes the check symmetric; for example, a recorded start of 10:00:00.0 matches
        // an observed 10:00:01.9 but not 10:00:02.1. A record with no name skips the name check.
        return (info.StartedAt - started).Duration() <= OrphanStartTolerance
            && (record.ProcessName is null || string.Equals(info.Name, record.ProcessName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Refuses new turns and waits (bounded) for running ones to stop.</summary>
    public void Dispose()
    {
        // Only the first Dispose stops turns; TurnAsync checks the same flag and refuses new turns
        // afterwards.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        var running = _turns.Values.ToList();
        foreach (var turn in running)
        {
            turn.RequestStop(AgentTurnStop.Interrupted);
        }
        if (running.Count > 0)
        {
            // Waits at most the stop grace plus two seconds; turns still running after that are
            // left to finish on their own.
            Task.WaitAll([.. running.Select(t => t.Done.Task)], _host.StopGrace + TimeSpan.FromSeconds(2));
        }
    }

    private DateTimeOffset Now => _time.GetUtcNow();

    private AgentFeedItem Note(string text) => new(0, Now, AgentFeedKind.Note, text, null, null, null, false, false);

    private async Task FeedAsync(StepKey key, AgentFeedItem item)
    {
        try
        {
            await _feed.AppendAsync(key, item).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(ex, "Run {RunId}/{ExecId}: a feed line was not written", key.RunId, key.ExecId);
        }
    }

    /// <summary>Reads the session record, or <see langword="null"/> when there is none or it is not ours.</summary>
    internal static AgentSessionRecord? ReadSession(string execFolder)
    {
        string path = Path.Combine(execFolder, SessionFileName);
        try
        {
            // A record over 64 KiB is treated as absent rather than parsed.
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024)
            {
                return null;
            }
            return JsonSerializer.Deserialize<AgentSessionRecord>(File.ReadAllText(path), SessionJson);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void WriteSession(string execFolder, AgentSessionRecord record)
    {
        string path = Path.Combine(execFolder, SessionFileName);
        string temp = Path.Combine(execFolder, $".{SessionFileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(record, SessionJson));
            // overwrite replaces the old record in one move; on failure the old record stays and
            // the temp file is removed.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The agent's session file could not be written in {Folder}", execFolder);
            TryDelete(temp);
        }
    }

    private static string? ReadText(string path)
    {
        try
        {
            // Files over 4 MiB and blank files both yield null, so the caller keeps the streamed
            // text.
            return File.Exists(path) && new FileInfo(path).Length <= 4 * 1024 * 1024
                ? File.ReadAllText(path).Trim() is { Length: > 0 } text ? text : null
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A harness's human name, for the user's own language (never a bare CLI name on screen).</summary>
    private static string DisplayName(string harness)
        => AgentHarnesses.IsCodex(harness) ? "Codex" : "Claude Code";

    /// <summary>Whether the verb reports the turn's result.</summary>
    private static bool IsResult(string op)
        => op == "finish";

    private static bool IsQuestion(string op)
        => op is "ask" or "propose";

    /// <summary>What an earlier turn had already reported through the outbox.</summary>
    private sealed class ReplayedVerbs
    {
        public bool Finished { get; private set; }

        public bool Asked { get; private set; }

        public void Note(string op)
        {
            if (IsResult(op))
            {
                Finished = true;
            }
            if (IsQuestion(op))
            {
                Asked = true;
            }
        }
    }

    private static class Stops
    {
        public static string Name(AgentTurnStop stop) => stop switch
        {
            AgentTurnStop.Timeout => "timeout",
            AgentTurnStop.IdleTimeout => "idleTimeout",
            AgentTurnStop.Interrupted => "interrupted",
            _ => "none",
        };
    }

    /// <summary>One running turn: its process owner (once started) and its stop/report state.</summary>
    private sealed class Turn
    {
        private readonly Lock _gate = new();
        private AgentProcessHost? _host;
        private volatile bool _live;
        private volatile bool _finished;
        private volatile bool _asked;

        public TaskCompletionSource Done { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool Finished => _finished;

        public bool Asked => _asked;

        public AgentTurnStop PendingStop { get; private set; }

        /// <summary>The process is up: verbs the CLI reports during the turn are the turn's report.</summary>
        public void MarkLive() => _live = true;

        /// <summary>Records a report the gateway accepted as coming from this turn's own process.</summary>
        public void Note(string op)
        {
            // The first drain of a turn passes this Note while the turn is not yet live, so an
            // earlier turn's replayed finish or ask never counts as this turn's own report;
            // ReplayedVerbs records those instead.
            if (!_live)
            {
                return; // Outbox replay before this turn's own process exists.
            }
            if (IsResult(op))
            {
                _finished = true;
            }
            if (IsQuestion(op))
            {
                _asked = true;
            }
        }

        public void Attach(AgentProcessHost host)
        {
            AgentTurnStop pending;
            lock (_gate)
            {
                _host = host;
                pending = PendingStop;
            }
            // The host is asked to stop outside the lock, so a stop recorded before attachment
            // still reaches the process and AgentProcessHost is never called while _gate is held.
            if (pending != AgentTurnStop.None)
            {
                host.RequestStop(pending);
            }
        }

        public void RequestStop(AgentTurnStop reason)
        {
            AgentProcessHost? host;
            lock (_gate)
            {
                host = _host;
                // Only the first stop before the host is attached is kept; a later reason never
                // overwrites it, and once a host exists the stop goes straight to it.
                if (host is null && PendingStop == AgentTurnStop.None)
                {
                    PendingStop = reason;
                }
            }
            host?.RequestStop(reason);
        }
    }
}
