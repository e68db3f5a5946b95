using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The second page of the runs console: one agent's session.
/// </summary>
/// <remarks>
/// <para>
/// It subscribes first, then reads the whole feed. The subscription has to be open before the
/// first read, or a line written between the two would be lost; a line written twice is skipped
/// by its <see cref="AgentFeedItem.Seq"/> the second time.
/// </para>
/// <para>
/// The page keeps reading until a page comes back short rather than stopping at one
/// <see cref="PageSize"/> page. Lines that arrive during the read are held back and merged in
/// behind the history by their sequence number.
/// </para>
/// </remarks>
public sealed partial class AgentFeedViewModel : ObservableObject
{
    /// <summary>
    /// Lines taken from the store at once while the feed's history is read.
    /// </summary>
    public const int PageSize = 2000;
    private readonly WorkflowRunPorts _ports;
    private IDisposable? _subscription;
    private bool _historyRead;
    private bool _closed;
    private long _lastSeq;
    private string? _pinnedText;
    private WorkflowGraph? _graph;
    private bool _stateAgain;

    /// <param name="agent">The agent whose feed to open.</param>
    /// <param name="ports">The engine's services; <see cref="WorkflowRunPorts.None"/> when the engine is not wired up.</param>
    public AgentFeedViewModel(WorkflowRunAgentRef agent, WorkflowRunPorts ports)
    {
        Agent = agent ?? throw new ArgumentNullException(nameof(agent));
        // A null ports falls back to None, so the rest of the page tests each port rather than
        // ports itself.
        _ports = ports ?? WorkflowRunPorts.None;
        HarnessName = WorkflowRunPresentation.HarnessName(agent.HarnessKind);
    }

    /// <summary>The agent whose feed this is.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinueInTerminal), nameof(IsHandedOff), nameof(TerminalButtonText)), NotifyCanExecuteChangedFor(nameof(ContinueInTerminalCommand))]
    private WorkflowRunAgentRef agent;

    /// <summary>The key of the agent's step.</summary>
    public StepKey Key => Agent.Key;

    /// <summary>The backend's own name for this agent's harness.</summary>
    public string HarnessName { get; }

    /// <summary>The stage this agent is running, once known.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    private string stageName = string.Empty;

    /// <summary>
    /// The window's caption: the harness, followed by the stage once it is known.
    /// </summary>
    public string WindowTitle => string.IsNullOrEmpty(StageName) ? HarnessName : $"{HarnessName} · {StageName}";

    /// <summary>The agent's state in words.</summary>
    [ObservableProperty]
    private string stateText = "Loading…";

    /// <summary>The colour <see cref="StateText"/> is shown in.</summary>
    [ObservableProperty]
    private NavTone stateTone = NavTone.Muted;

    /// <summary>How long the agent has been running, or ran.</summary>
    [ObservableProperty]
    private string elapsedText = string.Empty;

    /// <summary>The lines on screen, oldest first.</summary>
    public ObservableCollection<AgentFeedItemViewModel> Items { get; } = [];

    /// <summary>Whether there is nothing to show.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// Whether the feed is pinned to its newest line.
    /// </summary>
    /// <remarks>
    /// Pinning itself lives in the view's code-behind, which scrolls to the end when a line
    /// arrives and no one asked it to do otherwise; it clears this flag when someone does
    /// ask and sets it again when they return to the bottom. A new line moves the view only
    /// while this is set.
    /// </remarks>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowJumpToLatest))]
    private bool isFollowing = true;

    /// <summary>Whether a line arrived while the feed was not following it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowJumpToLatest))]
    private bool hasUnseen;

    /// <summary>Shown when the feed is scrolled away from its end and something new arrived.</summary>
    public bool ShowJumpToLatest => !IsFollowing && HasUnseen;

    /// <summary>
    /// Raised when the view should scroll to the newest line: after the history is read, when a
    /// line arrives while following, and on a jump to the latest line.
    /// </summary>
    public event EventHandler? ScrollToEndRequested;

    /// <summary>The question the agent is waiting on, when there is one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingQuestion), nameof(ReplyPlaceholder), nameof(CanTypeReply)), NotifyCanExecuteChangedFor(nameof(SendReplyCommand))]
    private WorkflowRunQuestion? pendingQuestion;

    /// <summary>Whether there is a question to answer.</summary>
    public bool HasPendingQuestion => PendingQuestion is not null;

    /// <summary>Whether the answer can be a line of free text rather than one of <see cref="Options"/>.</summary>
    public bool CanTypeReply => PendingQuestion?.AllowFreeText == true;

    /// <summary>The reply box's placeholder, reflecting what the pending question accepts.</summary>
    public string ReplyPlaceholder =>
        PendingQuestion is null ? "Nothing to answer right now"
        : !PendingQuestion.AllowFreeText ? "Choose one of the answers above"
        : "Answer the agent's question";

    /// <summary>The pending question's options, one button each.</summary>
    public ObservableCollection<WorkflowRunOptionViewModel> Options { get; } = [];

    /// <summary>Whether <see cref="Options"/> has anything to show.</summary>
    public bool HasOptions => Options.Count > 0;

    /// <summary>
    /// Whether <paramref name="option"/> is what <paramref name="recommendation"/> leads with, so
    /// that button can be highlighted.
    /// </summary>
    /// <remarks>
    /// The recommendation is free text and usually opens with the option it endorses, and an agent
    /// may phrase it with a punctuation mark or a suffix after the option's word, so the match is
    /// a prefix one.
    /// </remarks>
    private static bool IsRecommendation(string? recommendation, string option) =>
        !string.IsNullOrWhiteSpace(recommendation) &&
        recommendation.Trim().StartsWith(option, StringComparison.OrdinalIgnoreCase);

    /// <summary>The reply box's contents.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendReplyCommand))]
    private string replyText = string.Empty;

    /// <summary>Whether the inbox is busy; the reply controls are disabled meanwhile.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendReplyCommand), nameof(ContinueInTerminalCommand))]
    private bool isBusy;

    /// <summary>Why the last reply or hand-off went wrong, when it did.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? error;

    /// <summary>Whether there is an error to show.</summary>
    public bool HasError => Error is not null;

    /// <summary>What a failed "Continue in terminal" says.</summary>
    public const string TerminalFailedText = "Zensavex could not open the terminal for this session.";

    /// <summary>What the hand-off says when the engine did not take the step's pause; the step went back to waiting.</summary>
    public const string NotHandedOffText = "The step is no longer waiting, so it stays with the automation.";

    /// <summary>The status of the stage this agent runs, once known.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinueInTerminal)), NotifyCanExecuteChangedFor(nameof(ContinueInTerminalCommand))]
    private WorkflowNodeRunStatus? stageStatus;

    /// <summary>
    /// Whether this agent's instance is handed off to a terminal; the
    /// <see cref="WorkflowRunAgentRef"/> carries it already, as its
    /// <see cref="WorkflowRunAgentRef.IsPaused"/>.
    /// </summary>
    public bool IsHandedOff => Agent.IsPaused;

    /// <summary>
    /// Whether to offer to resume this agent's session in the user's own terminal.
    /// </summary>
    /// <remarks>
    /// Nothing is offered while the agent is live, since a running session is one being written
    /// to. A handed off instance offers the return instead; otherwise the step must be waiting
    /// and still have a <see cref="WorkflowRunAgentRef.SessionId"/> to resume.
    /// </remarks>
    public bool CanContinueInTerminal =>
        !Agent.IsLive &&
        (Agent.IsPaused || (StageStatus == WorkflowNodeRunStatus.Waiting && !string.IsNullOrWhiteSpace(Agent.SessionId)));

    /// <summary>The <see cref="CanContinueInTerminal"/> button's label; a handed off step says what pressing it does.</summary>
    public string TerminalButtonText => Agent.IsPaused ? "Return to automation" : "Continue in terminal";

    /// <summary>
    /// The host's hook for opening <paramref name="agent"/>'s resumed session in the user's own
    /// terminal: <see langword="null"/> on success, and an error message when the program to
    /// resume with is not on the machine or the terminal could not be opened.
    /// </summary>
    public Func<WorkflowRunAgentRef, Task<string?>>? ContinueInTerminal { get; set; }

    /// <summary>
    /// Reads the agent's feed and subscribes to new lines from there on.
    /// </summary>
    public async Task OpenAsync()
    {
        // A closed page opens nothing, so no subscription is left behind after the window shut.
        if (_closed)
        {
            return;
        }

        // The notifier and the query port arrive together with the engine; without them the
        // page reads the feed and says nothing about the run around it.
        if (_ports.Notifier is { } notifier)
        {
            // Close removes this handler. It is attached before the first state read, so a change
            // during OpenAsync is not missed.
            notifier.RunChanged += OnRunChanged;
        }

        if (_ports.Feeds is { } feeds)
        {
            // The subscription is opened before the read: a line written in the gap would be
            // lost, and one written twice is skipped by its sequence number. The agent's state
            // is read once, after the feed.
            _subscription = feeds.Subscribe(Key, item => Post(() => OnAppended(item)));
            try
            {
                // Keep reading until a page comes back short.
                long after = 0;
                // Close sets _closed while a read is awaited, so a page that finishes after the
                // window shut stops the loop before the next read.
                while (!_closed)
                {
                    // Resuming on the captured context keeps Add, and so Items, on the UI thread.
                    var items = await feeds.ReadAsync(Key, after, PageSize, CancellationToken.None).ConfigureAwait(true);
                    foreach (var item in items)
                    {
                        Add(item);
                    }

                    // A short page means the history is exhausted. When the history is an exact
                    // multiple of PageSize, the loop costs one more read that returns nothing. For
                    // example, 4000 lines take three reads: 2000, 2000, then 0.
                    if (items.Count < PageSize)
                    {
                        break;
                    }

                    // Pages are keyed by sequence number, not by offset: the next read asks for
                    // lines after the last one taken. This assumes each page comes back in
                    // ascending Seq order.
                    after = items[^1].Seq;
                }
            }
            catch (Exception)
            {
                // Lines added before the failure stay on screen. The held-back lines are still
                // merged in below, so the feed shows what it has.
                Error = "Zensavex could not read this agent's feed.";
            }

            // This is set even after a failed read. Otherwise OnAppended would keep holding lines
            // in _early forever.
            _historyRead = true;
            // Live lines were queued in arrival order through Post, so they are sorted here. Add
            // drops any that the history already covered, because their Seq is at or below
            // _lastSeq.
            foreach (var early in _early.OrderBy(static i => i.Seq))
            {
                Add(early);
            }

            _early.Clear();
            Tick();
            // After the history, the view lands at the end, whatever IsFollowing says.
            ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Error = "Runs need the run engine, which this build of Zensavex does not include yet.";
        }

        // State is read after the feed, so Tick and the state text see the loaded lines.
        await RefreshStateAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Releases the page's engine-facing holds: the tail subscription, which would otherwise
    /// keep appending this session's lines through <see cref="Post"/> after the window shut,
    /// and the notifier's change handler, which would re-read state on behalf of a window that
    /// no longer exists. Safe to call twice.
    /// </summary>
    public void Close()
    {
        // Set before disposing, so callbacks already posted to the UI thread return without
        // touching Items.
        _closed = true;
        _subscription?.Dispose();
        _subscription = null;
        if (_ports.Notifier is { } notifier)
        {
            notifier.RunChanged -= OnRunChanged;
        }
    }

    /// <summary>
    /// The feed's tick: refreshes the elapsed counter, which runs on while the agent is alive
    /// and stops at the last line when it is not.
    /// </summary>
    public void Tick()
    {
        // With no lines there is no start time to measure from, so the counter is blank.
        if (Items.Count == 0)
        {
            ElapsedText = string.Empty;
            return;
        }

        // A live agent counts up to the clock. A finished one stops at its last line. For example,
        // a first line at 10:00:00 and a last at 10:03:20 give a span of 200 seconds.
        var end = Agent.IsLive ? Clock() : Items[^1].Item.At;
        ElapsedText = WorkflowRunPresentation.Elapsed(end - Items[0].Item.At);
    }

    [RelayCommand]
    private void JumpToLatest()
    {
        // Returning to following also clears HasUnseen, through OnIsFollowingChanged.
        IsFollowing = true;
        HasUnseen = false;
        ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnAppended(AgentFeedItem item)
    {
        if (_closed)
        {
            return;
        }

        if (!_historyRead)
        {
            // A line written while the history was still being read is held back until
            // <see cref="OpenAsync"/> has taken the history and merges this in behind it.
            _early.Add(item);
            return;
        }

        if (Add(item))
        {
            Tick();
            if (IsFollowing)
            {
                ScrollToEndRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HasUnseen = true;
            }
        }
    }

    private bool Add(AgentFeedItem item)
    {
        // Sequence numbers must rise strictly. A repeat, or a line older than the newest shown, is
        // dropped. Because _lastSeq starts at 0, a line with Seq 0 or below never appears.
        if (item.Seq <= _lastSeq)
        {
            return false;
        }

        _lastSeq = item.Seq;
        Items.Add(new AgentFeedItemViewModel(item));
        // Items only grows here and is never cleared, so IsEmpty can change only on the first
        // line.
        if (Items.Count == 1)
        {
            OnPropertyChanged(nameof(IsEmpty));
        }

        return true;
    }

    private void OnRunChanged(object? sender, string runId)
    {
        if (string.Equals(runId, Key.RunId, StringComparison.Ordinal))
        {
            // RunChanged can come from the engine's side, so the refresh is posted to the UI
            // thread. Its task is not awaited, because RefreshStateAsync serialises reads itself.
            Post(() => _ = RefreshStateAsync());
        }
    }
    // One reader at a time: a change fires for every section the write touched, a few in a row,
    // and two reads racing would land in whichever order they finish.
    private Task _stateRead = Task.CompletedTask;

    /// <summary>
    /// Reads the run's view from the query port and applies it to this agent's own part of
    /// it, so that a feed opened before its step started, or whose session was only just
    /// recorded, does not stay stale until it is opened again.
    /// </summary>
    public Task RefreshStateAsync()
    {
        // While a read is in flight, a further request only flags one more pass and shares the
        // running task. Bursts of changes therefore cost at most one extra read, not one each.
        if (!_stateRead.IsCompleted)
        {
            _stateAgain = true;
            return _stateRead;
        }

        _stateRead = StateLoopAsync();
        return _stateRead;
    }

    /// <summary>Re-reads until no change arrived while reading; bounded by how often the engine writes.</summary>
    private async Task StateLoopAsync()
    {
        do
        {
            // The flag is cleared before the read, so a change that arrives during the await sets
            // it again and earns another pass.
            _stateAgain = false;
            // This is checked on every pass, so a page closed mid-loop stops re-reading. Without
            // the engine, state is never read and StateText stays at its initial text.
            if (_closed || _ports.Query is not { } query)
            {
                return;
            }

            WorkflowRunView? view;
            try
            {
                view = await query.GetAsync(Key.RunId, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // A failed read is skipped. The loop repeats only if another change came in
                // meanwhile, otherwise it ends with the old state on screen.
                continue;
            }

            if (view is not null)
            {
                ApplyState(view);
            }
        }
        while (_stateAgain);
    }

    /// <summary>Applies a view's state to this page and is exposed for testing.</summary>
    internal void ApplyState(WorkflowRunView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        // The instance's exec id matches an execution stage; fall back to the flat steps
        // list for any that does not.
        var stage = view.Stages.FirstOrDefault(s => s.Agent?.ExecId == Key.ExecId);
        // Stages are searched first, then the flat steps. Assigning Agent raises the terminal
        // button's properties and its command state.
        if (stage?.Agent is { } agent)
        {
            Agent = agent;
        }
        else if (view.Steps.Select(static s => s.Agent).FirstOrDefault(a => a?.ExecId == Key.ExecId) is { } stepAgent)
        {
            Agent = stepAgent;
        }
        else if (Agent.IsLive)
        {
            // An agent found in neither list is marked as no longer live, so the elapsed counter
            // stops instead of running on forever.
            Agent = Agent with { IsLive = false };
        }

        // The workflow's definition is in the run for good, so the graph is parsed once per
        // distinct text rather than on every refresh.
        if (!string.Equals(_pinnedText, view.WorkflowText, StringComparison.Ordinal))
        {
            _pinnedText = view.WorkflowText;
            _graph = WorkflowRunViewMapper.GraphOf(view.WorkflowText);
        }

        // This becomes null when no stage matches, which also withdraws the "Continue in terminal"
        // offer for a waiting step.
        StageStatus = stage?.Status;
        // Without a stage, the name can still come from a question asked by this instance. With
        // neither, the last known StageName is kept.
        var name = stage?.NodeId ?? view.Questions.FirstOrDefault(q => q.ExecId == Key.ExecId)?.NodeId;
        if (name is not null)
        {
            var node = _graph?.FindNode(name);
            StageName = node is not null ? WorkflowRunViewMapper.StageNameOf(node) : name;
        }

        // The oldest unanswered question for this instance is the one shown. The state text below
        // checks live first, then a pending question, then hand-off, then stage status. "Finished"
        // is the fallback for any other status, including none.
        PendingQuestion = view.Questions
            .Where(q => q.AnsweredVia is null && q.ExecId == Key.ExecId)
            .OrderBy(static q => q.AskedAt)
            .FirstOrDefault();

        (StateText, StateTone) = Agent switch
        {
            { IsLive: true } => ("Running", NavTone.Accent),
            _ when PendingQuestion is not null => ("Waiting for your answer", NavTone.Amber),
            { IsPaused: true } => ("Continued in a terminal", NavTone.Blue),
            _ when stage?.Status == WorkflowNodeRunStatus.Failed => ("Failed", NavTone.Red),
            _ when stage?.Status == WorkflowNodeRunStatus.Waiting => ("Waiting", NavTone.Blue),
            _ => ("Finished", NavTone.Green)
        };

        // Agent may have just changed IsLive, which moves the end point of the elapsed time.
        Tick();
    }

    /// <summary>
    /// Whether <see cref="SendReplyCommand"/> can fire.
    /// </summary>
    private bool CanSendReply() => !IsBusy && PendingQuestion?.AllowFreeText == true && !string.IsNullOrWhiteSpace(ReplyText);

    /// <summary>Sends the reply box's contents as the free-text answer to the pending question.</summary>
    [RelayCommand(CanExecute = nameof(CanSendReply))]
    private async Task SendReplyAsync()
    {
        // The command can be invoked directly, so its guard is checked again, and the question is
        // captured before the await.
        if (!CanSendReply() || PendingQuestion is not { } question)
        {
            return;
        }

        // Only the text is sent, with no option, because this path exists only for free-text
        // questions.
        await AnswerAsync(question, option: null, ReplyText.Trim()).ConfigureAwait(true);
    }

    /// <summary>Chooses <paramref name="option"/> as the answer to the pending question.</summary>
    private async Task ChooseOptionAsync(string option)
    {
        if (IsBusy || PendingQuestion is not { } question)
        {
            return;
        }

        // A choice question may still carry typed text alongside the choice; send whatever
        // is typed with it, as the engine treats the two as independent answer parts.
        var text = question.AllowFreeText && !string.IsNullOrWhiteSpace(ReplyText) ? ReplyText.Trim() : null;
        await AnswerAsync(question, option, text).ConfigureAwait(true);
    }

    private async Task AnswerAsync(WorkflowRunQuestion question, string? option, string? text)
    {
        if (_ports.Inbox is not { } inbox)
        {
            Error = "Runs need the run engine, which this build of Zensavex does not include yet.";
            return;
        }

        // IsBusy disables both commands until the inbox answers, so a double click cannot send
        // twice.
        IsBusy = true;
        Error = null;
        try
        {
            var failure = await inbox
                .AnswerAsync(Key.RunId, question.QuestionId, new RunAnswer(option, text, "feed", "zensavex"), CancellationToken.None)
                .ConfigureAwait(true);
            if (failure is null)
            {
                ReplyText = string.Empty;
                // The question is cleared locally at once, so its buttons go away before the
                // refresh confirms it.
                PendingQuestion = null;
            }
            else
            {
                // The inbox reports a refusal as a message, not an exception. The question and the
                // typed text stay, so the user can retry.
                Error = failure;
            }
        }
        catch (Exception)
        {
            Error = "Zensavex could not send the answer.";
        }
        finally
        {
            IsBusy = false;
        }

        // Refreshing even after a failure picks up whatever the engine now holds, for example a
        // question answered elsewhere.
        await RefreshStateAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Whether <see cref="ContinueInTerminalCommand"/> can run.
    /// </summary>
    private bool CanUseTerminal() => !IsBusy && CanContinueInTerminal;

    /// <summary>
    /// Opens this agent's session in the user's own terminal, marking the instance as handed
    /// off so the run carries on without it, or returns a handed off instance to the automation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseTerminal))]
    private async Task ContinueInTerminalAsync()
    {
        if (!CanUseTerminal())
        {
            return;
        }

        if (_ports.Inbox is not { } inbox)
        {
            Error = "Runs need the run engine, which this build of Zensavex does not include yet.";
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            // Either path returns null on success, which clears Error, or a message to show.
            Error = Agent.IsPaused
                ? await inbox.SetHandedOffAsync(Key, false, CancellationToken.None).ConfigureAwait(true)
                : await HandOffAsync(inbox).ConfigureAwait(true);
        }
        catch (Exception)
        {
            Error = "Zensavex could not hand the step to a terminal.";
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshStateAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Hands the instance off, then opens its session in the terminal; a failed open undoes the
    /// hold, so an instance is never left handed off only because no terminal would open.
    /// </summary>
    private async Task<string?> HandOffAsync(IRunInbox inbox)
    {
        if (ContinueInTerminal is not { } open)
        {
            return TerminalFailedText;
        }

        // The agent already has what opening needs, so a missing path is known without a round
        // trip: the terminal would not know where to go.
        if (string.IsNullOrWhiteSpace(Agent.WorktreePath))
        {
            return "Zensavex does not know this agent's worktree, so it cannot open a terminal there.";
        }

        // The hold comes first: to open the terminal before it existed would leave Zensavex
        // resuming a session the run still believed it owned.
        var handOff = await inbox.SetHandedOffAsync(Key, true, CancellationToken.None).ConfigureAwait(true);
        if (handOff is not null)
        {
            return handOff;
        }

        // The hold has to be read back before the terminal opens: when the engine did not take
        // it, the step is back to waiting, and a terminal for the same session would then write
        // into it.
        await RefreshStateAsync().ConfigureAwait(true);
        // The refresh above has replaced Agent with the engine's view. If the view could not be
        // read, Agent is unchanged, IsPaused is still false, and the open is refused.
        if (!Agent.IsPaused)
        {
            return NotHandedOffText;
        }

        try
        {
            // The refreshed Agent is passed, so the host sees the session and worktree the engine
            // now records.
            var failure = await open(Agent).ConfigureAwait(true);
            if (failure is null)
            {
                return null;
            }

            // The terminal could not be opened, so put the step back with the engine; a failure
            // to undo leaves the open's own explanation.
            try
            {
                await inbox.SetHandedOffAsync(Key, false, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }

            // The host's own message is kept over any trouble undoing the hold.
            return failure;
        }
        catch (Exception)
        {
            try
            {
                await inbox.SetHandedOffAsync(Key, false, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }

            // A throwing open is reported with the fixed text. The hold is undone the same way as
            // for a reported failure.
            return TerminalFailedText;
        }
    }

    /// <summary>Lines that arrived while <see cref="_historyRead"/> was still false.</summary>
    private readonly List<AgentFeedItem> _early = [];

    /// <summary>
    /// The console's time source, for the elapsed counter of an agent that is still running.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; init; } = static () => DateTimeOffset.Now;

    /// <summary>
    /// How work is handed to the UI thread; the UI dispatcher by default, and a stand-in in tests.
    /// </summary>
    public Action<Action> Post { get; init; } = static action => Dispatcher.UIThread.Post(action);

    partial void OnIsFollowingChanged(bool value)
    {
        if (value)
        {
            // Once the user is back at the end, nothing counts as unseen.
            HasUnseen = false;
        }
    }

    partial void OnPendingQuestionChanged(WorkflowRunQuestion? oldValue, WorkflowRunQuestion? newValue)
    {
        // A refresh that brings back the same question with the same options keeps its buttons
        // rather than rebuilding them.
        if (oldValue is not null && newValue is not null && oldValue.QuestionId == newValue.QuestionId && oldValue.Options.SequenceEqual(newValue.Options))
        {
            return;
        }

        Options.Clear();
        if (newValue is not null)
        {
            foreach (var option in newValue.Options)
            {
                // Each button calls back into ChooseOptionAsync, which rechecks IsBusy and the
                // current question.
                Options.Add(new WorkflowRunOptionViewModel(option, IsRecommendation(newValue.Recommendation, option), ChooseOptionAsync));
            }
        }

        OnPropertyChanged(nameof(HasOptions));
    }
}
