/*
 * Backs one settings row that chooses how a status prompt behaves for an account surface and holds
 * its remembered status. The constructor and ApplyDecision both map a decision onto one of the
 * three shared mode options, rebuilding the option list first. A change to the picked mode
 * requests a save through SaveRequested unless _suppress is set, so decisions loaded in code do
 * not save back. The Change automatically option is offered only when a remembered status exists.
 */
using System.Collections.Generic;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One settings row for a provider surface's remembered status remap, with a
/// mode picker and a reset. Picking a mode requests an immediate save.
/// </summary>
public partial class TaskAutomationSettingsRow : ObservableObject
{
    /// <summary>
    /// Set while ApplyDecision loads a decision so the resulting SelectedMode change is not
    /// reported as a user edit.
    /// </summary>
    private bool _suppress;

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
        // Runs before SelectedMode is set so the list already contains Always when that mode is
        // picked.
        RebuildModes();
        // Any mode other than Always or Never falls back to Ask. SaveRequested is still null
        // during construction, so this assignment requests no save.
        SelectedMode = decision.Mode == IssueStatusPromptMode.Always
            ? Always
            : decision.Mode == IssueStatusPromptMode.Never ? Never : Ask;
    }

    public Guid AccountId { get; }
    public IssueStatusSurface Surface { get; }
    public string AccountLabel { get; }
    public string SurfaceLabel { get; }

    /// <summary>
    /// The remembered remap's label for display, or a "none selected"
    /// placeholder when there is none.
    /// </summary>
    public string? RememberedStatusDisplay => RememberedStatus ?? "No status selected";

    /// <summary>
    /// This row's own save state, shown under its mode picker.
    /// </summary>
    public SettingsSaveState SaveState { get; } = new();

    /// <summary>Raised to save immediately.</summary>
    internal Action? SaveRequested { get; set; }

    public static readonly IssueStatusModeOption Ask =
        new(IssueStatusPromptMode.Ask, "Ask each time");
    public static readonly IssueStatusModeOption Always =
        new(IssueStatusPromptMode.Always, "Change automatically");
    public static readonly IssueStatusModeOption Never =
        new(IssueStatusPromptMode.Never, "Never offer");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RememberedStatusDisplay))]
    private string? rememberedStatus;

    [ObservableProperty]
    private IssueStatusModeOption selectedMode = Ask;

    [ObservableProperty]
    private IReadOnlyList<IssueStatusModeOption> modes = new[] { Ask, Never };

    internal void ApplyDecision(IssueStatusPromptDecision decision)
    {
        _suppress = true;
        try
        {
            RememberedStatus = decision.RememberedStatus;
            RebuildModes();
            SelectedMode = decision.Mode == IssueStatusPromptMode.Always
                ? Always
                : decision.Mode == IssueStatusPromptMode.Never ? Never : Ask;
        }
        finally { _suppress = false; }
    }

    public IssueStatusPromptDecision ToDecision() =>
        new(SelectedMode.Mode, RememberedStatus);

    [RelayCommand]
    private void Reset()
    {
        // Clearing RememberedStatus also drops Always from Modes; the save is invoked here
        // explicitly because the suppression in ApplyDecision hides the mode change.
        ApplyDecision(new IssueStatusPromptDecision(IssueStatusPromptMode.Ask, null));
        SaveRequested?.Invoke();
    }

    /// <summary>
    /// Example: RememberedStatus "Done" gives Ask, Always, Never; null gives only Ask and Never.
    /// </summary>
    private void RebuildModes() => Modes =
        RememberedStatus is null ? new[] { Ask, Never } : new[] { Ask, Always, Never };

    partial void OnSelectedModeChanged(IssueStatusModeOption value)
    {
        if (!_suppress)
            SaveRequested?.Invoke();
    }
}
