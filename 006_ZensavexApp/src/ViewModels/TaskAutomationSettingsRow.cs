/*
 * Keeps one account-and-surface pair's prompt setting as a selected mode plus an optional
 * remembered status, and turns it back into an IssueStatusPromptDecision through ToDecision. The
 * constructor and ApplyDecision both set the status first, then rebuild the mode list, then pick
 * the mode. A user's mode change raises SaveRequested, while loads through ApplyDecision stay
 * silent. SummaryOf folds many rows into one phrase.
 */
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One account × surface pair's automation-prompt mode + remembered
/// status: a three-way Ask/Change automatically/Never radio (the Change
/// automatically option only renders once the pair has a remembered status,
/// since it's meaningless until there's one) and a Reset that wipes both.
/// Mirrors InboxTypeFilterRow's shape.
/// </summary>
public partial class TaskAutomationSettingsRow : ObservableObject
{
    /// <summary>
    /// True only while ApplyDecision runs, so OnSelectedModeChanged skips the save that a
    /// programmatic load would otherwise request.
    /// </summary>
    private bool _suppress;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RememberedStatusDisplay))]
    private string? rememberedStatus;

    public Guid AccountId { get; }
    public IssueStatusSurface Surface { get; }
    public string AccountLabel { get; }
    public string SurfaceLabel { get; }
    public string RememberedStatusDisplay => RememberedStatus ?? "No status selected";
    public SettingsSaveState SaveState { get; } = new();

    [ObservableProperty]
    private IssueStatusModeOption selectedMode = Ask;

    [ObservableProperty]
    private IReadOnlyList<IssueStatusModeOption> modes = new[] { Ask, Never };

    internal Action? SaveRequested { get; set; }

    public TaskAutomationSettingsRow(
        Guid accountId,
        IssueStatusSurface surface,
        string accountLabel,
        string surfaceLabel,
        IssueStatusPromptDecision decision)
    {
        AccountId = accountId;
        Surface = surface;
        AccountLabel = accountLabel;
        SurfaceLabel = surfaceLabel;
        RememberedStatus = decision.RememberedStatus;
        RebuildModes();
        // SaveRequested is still null while the constructor runs, so this first assignment
        // requests no save; any unrecognized mode falls back to Ask.
        SelectedMode = decision.Mode switch
        {
            IssueStatusPromptMode.Always => Always,
            IssueStatusPromptMode.Never => Never,
            _ => Ask,
        };
    }

    public IssueStatusPromptDecision ToDecision() => new(SelectedMode.Mode, RememberedStatus);

    public static readonly IssueStatusModeOption Ask = new(IssueStatusPromptMode.AskEachTime, "Ask each time");
    public static readonly IssueStatusModeOption Always = new(IssueStatusPromptMode.Always, "Change automatically");
    public static readonly IssueStatusModeOption Never = new(IssueStatusPromptMode.Never, "Never offer");

    [RelayCommand]
    private void Reset()
    {
        ApplyDecision(new IssueStatusPromptDecision(IssueStatusPromptMode.AskEachTime, null));
        // The save is requested here explicitly because ApplyDecision suppresses the one the mode
        // change would otherwise raise.
        SaveRequested?.Invoke();
    }

    internal void ApplyDecision(IssueStatusPromptDecision decision)
    {
        _suppress = true;
        try
        {
            RememberedStatus = decision.RememberedStatus;
            // Rebuilding before SelectedMode is set lets an Always decision find its option in
            // Modes; a null status leaves only Ask and Never.
            RebuildModes();
            SelectedMode = decision.Mode switch
            {
                IssueStatusPromptMode.Always => Always,
                IssueStatusPromptMode.Never => Never,
                _ => Ask,
            };
        }
        finally
        {
            _suppress = false;
        }
    }

    private void RebuildModes() => Modes = RememberedStatus is null
        ? [Ask, Never]
        : [Ask, Always, Never];

    partial void OnSelectedModeChanged(IssueStatusModeOption value)
    {
        if (!_suppress)
            SaveRequested?.Invoke();
    }

    /// The collapsed-card summary: every account must agree, else "mixed".
    public static string SummaryOf(IReadOnlyList<TaskAutomationSettingsRow> rows)
    {
        // With no rows the summary is "ask each time".
        if (rows.Count == 0)
            return Ask.Label.ToLowerInvariant();
        var first = rows[0];
        // Rows agree when their modes match and, for Always only, their statuses match ordinally:
        // two Always rows holding "Done" and "done" give "mixed", while two Never rows with
        // different statuses give "never offer".
        return rows.All(row => row.SelectedMode.Mode == first.SelectedMode.Mode &&
                               (first.SelectedMode.Mode != IssueStatusPromptMode.Always ||
                                string.Equals(row.RememberedStatus, first.RememberedStatus, StringComparison.Ordinal)))
            ? first.SelectedMode.Label.ToLowerInvariant()
            : "mixed";
    }
}
