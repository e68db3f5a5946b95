using System.Collections.ObjectModel;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Format;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>A point in the YAML text, one based, as the problems list reports it.</summary>
public readonly record struct WorkflowTextLocation(int Line, int Column);

/// <summary>
/// The tab's YAML surface: a plain text mirror of the working copy for
/// editing, scaffolding and pasting, parsed after a pause and written into the
/// working copy whole-document.
/// </summary>
public sealed partial class WorkflowYamlViewModel : ViewModelBase
{
    /// <summary>
    /// The pause after the last keystroke before a parse runs; every new edit restarts it.
    /// </summary>
    internal static readonly TimeSpan DefaultParseDebounce = TimeSpan.FromMilliseconds(300);

    private readonly WorkflowEditorSession _session;
    private CancellationTokenSource? _parseCts;
    private string _editorText = string.Empty;

    internal WorkflowYamlViewModel(WorkflowEditorViewModel owner, WorkflowEditorSession session)
    {
        Owner = owner;
        _session = session;
    }

    /// <summary>The editor this text belongs to, which commits its session.</summary>
    public WorkflowEditorViewModel Owner { get; }

    /// <summary>Fires when the text was replaced from outside the page (revert, discard) and the surface should replace its contents.</summary>
    public event EventHandler<string>? TextReplaced;

    /// <summary>Fires when a problem asks the surface to jump the caret to its line and column.</summary>
    public event EventHandler<WorkflowTextLocation>? RevealRequested;

    /// <summary>Fires on every user edit, so the owner can refresh its dirty state.</summary>
    public event EventHandler? Edited;

    /// <summary>Fires after every parse, success or fault.</summary>
    public event EventHandler? Parsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    public partial int ErrorCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    public partial int WarningCount { get; set; }

    [ObservableProperty]
    public partial bool IsReadOnly { get; set; }

    [ObservableProperty]
    public partial bool ShowFormattingHint { get; set; }

    [ObservableProperty]
    public partial bool CanRevert { get; set; }

    /// <summary>The editor's current text.</summary>
    public string Text => _editorText;

    /// <summary>The result of the last parse, or <c>null</c> while the text has never parsed.</summary>
    public WorkflowParseResult? LastParse { get; private set; }

    /// <summary>
    /// Test seam: the debounce window between an edit and its parse. Tests
    /// shorten it so the ordering test need not wait in real time.
    /// </summary>
    internal Func<CancellationToken, Task> ParseDebounce { get; set; } =
        ct => Task.Delay(DefaultParseDebounce, ct);

    /// <summary>The in-flight debounce wait, exposed so a test can await the parse deterministically.</summary>
    internal Task PendingParse { get; private set; } = Task.CompletedTask;

    /// <summary>True while a parse is queued but has not run, for a test to observe the debounce window.</summary>
    internal bool IsParsePending => _parseCts is not null;

    /// <summary>
    /// Where the surface must restore the caret after a pane-driven rewrite:
    /// rendering the working copy back into the text drops the caret to the
    /// start, so the rewriting pass records the position and clears it here
    /// once applied. <c>null</c> when no restore is pending.
    /// </summary>
    internal WorkflowTextLocation? CaretToRestore { get; set; }

    /// <summary>The parse's problems, errors first, warnings below.</summary>
    public ObservableCollection<WorkflowProblemViewModel> Problems { get; } = [];

    /// <summary>True when the current text has at least one problem.</summary>
    public bool HasProblems => ErrorCount + WarningCount > 0;

    /// <summary>
    /// The user typed: keep the text, write it into the working copy, and queue
    /// a parse after the pause, parsing only the latest text.
    /// </summary>
    public void OnUserEdited(string text)
    {
        // The comparison is ordinal, so an edit that changes only the case of a letter still
        // counts as an edit.
        ArgumentNullException.ThrowIfNull(text);
        if (string.Equals(text, _editorText, StringComparison.Ordinal))
            return;

        _editorText = text;
        // The session refuses a write to a run or a read-only workflow: keep
        // the text and queue no parse, since nothing changed.
        if (!_session.SetYamlText(text))
            return;
        // ScheduleParse runs before Edited is raised, so a handler of Edited already sees the
        // parse as pending.
        ScheduleParse();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Parse now, abandoning a queued debounce (Save's first step).</summary>
    public void FlushParse()
    {
        // With no parse queued, the last parse already matches the text, so Save does not parse
        // again.
        if (_parseCts is null)
            return;
        ParseNow();
    }

    [RelayCommand]
    private void Reveal(WorkflowProblemViewModel? problem)
    {
        // A problem with no line cannot be revealed. A missing column falls back to the start of
        // the line.
        if (problem?.Line is { } line)
            RequestReveal(line, problem.Column ?? 1);
    }

    internal void RequestReveal(int line, int column) =>
        RevealRequested?.Invoke(this, new WorkflowTextLocation(Math.Max(1, line), Math.Max(1, column)));

    /// <summary>
    /// Re-reads the session. The owner calls it after every state change:
    /// acceptance, revert and discard replace the working copy's text without
    /// going through the user-edit path.
    /// </summary>
    internal void Sync()
    {
        var text = _session.YamlText;
        // A session with no YAML text is shown as read-only as well.
        IsReadOnly = _session.IsReadOnly || text is null;
        CanRevert = _session.CanRevertYaml;

        // An outside replacement is pushed to the surface first and then parsed straight away,
        // with no debounce.
        if (text is not null && !string.Equals(text, _editorText, StringComparison.Ordinal))
        {
            _editorText = text;
            TextReplaced?.Invoke(this, text);
            ParseNow();
        }
        else if (LastParse is null && text is not null)
        {
            ParseNow();
        }
    }

    internal void ParseNow()
    {
        // Any queued debounce is cancelled and cleared first, so a later wake-up finds a stale
        // token and does not parse twice.
        _parseCts?.Cancel();
        _parseCts = null;

        var result = _session.ParsePending();
        LastParse = result;

        IReadOnlyList<WorkflowProblemViewModel> problems;
        if (result is not null)
        {
            problems = WorkflowProblemViewModel.From(result);
        }
        else
        {
            // No parse ran: a read-only run text the session could not edit.
            problems = _session.TextError is { } textError
                ? [WorkflowProblemViewModel.From(textError)]
                : [];
        }

        Problems.Clear();
        foreach (var problem in problems)
            Problems.Add(problem);
        ErrorCount = problems.Count(p => p.IsError);
        // Every problem that is not an error is counted as a warning, so the two counts always add
        // up to Problems.Count.
        WarningCount = problems.Count - ErrorCount;

        // The hint shows only for editable text whose parse produced a document that renders to
        // different text.
        ShowFormattingHint = !_session.IsReadOnly && result?.Document is { } document
            && !IsCanonical(document, _session.YamlText);
        Parsed?.Invoke(this, EventArgs.Empty);
    }

    private void ScheduleParse()
    {
        _parseCts?.Cancel();
        var cts = _parseCts = new CancellationTokenSource();
        PendingParse = ParseAfterPauseAsync(cts);
    }

    private async Task ParseAfterPauseAsync(CancellationTokenSource cts)
    {
        try
        {
            await ParseDebounce(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Both checks are needed. A superseded wait can finish without throwing, and a newer edit
        // may have replaced _parseCts after this wait began; only the latest source may parse.
        if (cts.IsCancellationRequested || cts != _parseCts)
            return;
        ParseNow();
    }

    /// <summary>
    /// Whether the text already equals the canonical re-emission of its own
    /// parse. A missing text or a document that cannot be rendered counts as
    /// canonical, so no formatting hint shows for it.
    /// </summary>
    private static bool IsCanonical(WorkflowDocument document, string? text)
    {
        if (text is null)
            return true;
        try
        {
            return string.Equals(WorkflowDocuments.Render(document), text, StringComparison.Ordinal);
        }
        catch (YamlWriteException)
        {
            return true;
        }
    }
}
