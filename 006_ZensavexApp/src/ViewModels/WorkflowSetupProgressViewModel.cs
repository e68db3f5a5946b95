/*
 * Turns one SetupProgress snapshot into the texts and flags the assistant's progress card binds
 * to, with the wording taken from SetupTexts. Everything except Elapsed is fixed in the
 * constructor, so a later snapshot needs a new instance. Elapsed alone changes, when the card's
 * timer calls Tick, which formats the time since Progress.Since.
 */
using System.Globalization;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the assistant is doing while it thinks, as the card shows it.
/// </summary>
public sealed partial class WorkflowSetupProgressViewModel : ObservableObject
{
    /// <summary>
    /// The card's header text.
    /// </summary>
    public const string ZensavexHeader = "Zensavex · on this computer";

    [ObservableProperty]
    public partial string Elapsed { get; set; } = "0:00";

    public WorkflowSetupProgressViewModel(SetupProgress progress, SetupTexts texts, string agentLabel)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(texts);

        Progress = progress;

        // With no analyzer on the progress, the engine falls back to "claude", which also picks
        // Claude's brush.
        string engine = progress.Analyzer?.Engine ?? "claude";
        AgentEngine = engine;
        AgentBrushKey = WorkflowSetupAgents.BrushKeyFor(engine);
        AgentLabel = agentLabel;

        // A missing history keeps the card in the reading state whatever the stage says.
        IsReading = progress.Stage == SetupProgressStage.ReadingHistory || progress.History is null;
        // After at least one reading pass, the reading line reports what has been collected so far
        // instead of the generic reading text.
        ReadingText = progress.History is { ReadingPass: > 0 } ? texts.ProgressCollected(progress.History) : texts.ReadingHistory;

        // Without history, the collected, masked and sent texts stay null.
        if (progress.History is { } history)
        {
            CollectedText = texts.ProgressCollected(history);
            MaskedText = texts.ProgressMasked(history.Masks);
            SentText = texts.ProgressSent(history.Characters, engine);
        }

        IsAnalyzing = progress.Stage == SetupProgressStage.AnalyzingHistory;
        SearchingText = texts.ProgressSearching;
        UsuallyText = texts.ProgressUsually;
    }

    public SetupProgress Progress { get; }

    public bool IsReading { get; }
    public bool IsRead => !IsReading;
    public string ReadingText { get; }

    public string? CollectedText { get; }
    public string? MaskedText { get; }
    /// <summary>
    /// The masked line is shown only once reading has finished.
    /// </summary>
    public bool HasMasked => MaskedText is not null && IsRead;
    public string? SentText { get; }

    public bool IsAnalyzing { get; }
    public string AgentEngine { get; }

    /// <summary>The name of the agent's logo brush ("BrandClaudeBrush"/"BrandCodexBrush"), so the analysis rows carry this model's logo rather than a generic one.</summary>
    public string AgentBrushKey { get; }
    public string AgentLabel { get; }
    public string SearchingText { get; }
    public string UsuallyText { get; }

    /// <summary>Driven by the card's own timer.</summary>
    internal void Tick(DateTimeOffset now) => Elapsed = Format(now - Progress.Since);

    /// <summary>
    /// Under an hour this gives minutes:seconds, so 75 seconds is "1:15"; from an hour on it gives
    /// hours:minutes:seconds, so 3725 seconds is "1:02:05".
    /// </summary>
    internal static string Format(TimeSpan span)
    {
        // A Since later than now would give a negative span, which is shown as "0:00".
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }

        return span.TotalHours < 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalMinutes}:{span.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}");
    }
}
