using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One listed choice in a chooser card's menu. Exactly one of
/// <see cref="IsSelected"/> holds per card, which is what makes this a choice
/// and not two independent switches.
/// </summary>
public sealed partial class WorkflowSetupChoiceViewModel(
    WorkflowSetupPickKind kind,
    string key,
    string label,
    bool isSelected,
    System.Action<WorkflowSetupChoiceViewModel>? picked = null,
    string? detail = null,
    string? engine = null,
    bool isEnabled = true,
    string? reason = null,
    string? tip = null)
    : ObservableObject
{
    /// <summary>
    /// Null means picks are never reported, for a row built outside a card.
    /// </summary>
    private readonly System.Action<WorkflowSetupChoiceViewModel>? _picked = picked;
    private bool _applying;

    /// <summary>
    /// Whether this row is the card's current choice. Choosing an enabled
    /// row reports it to the card.
    /// </summary>
    [ObservableProperty]
    private bool isSelected = isSelected;

    /// <summary>
    /// Which question this answers, so equal keys in different columns never
    /// compare equal.
    /// </summary>
    public WorkflowSetupPickKind Kind { get; } = kind;

    /// <summary>
    /// The saved value itself, not its label.
    /// </summary>
    public string Key { get; } = key ?? throw new System.ArgumentNullException(nameof(key));

    /// <summary>
    /// Key and Label must not be null; an empty Key is allowed and appears as "default" in
    /// AutomationId.
    /// </summary>
    public string Label { get; } = label ?? throw new System.ArgumentNullException(nameof(label));

    /// <summary>
    /// A second line under the label: the models a harness, what a fixed step
    /// must be given. Null when the label says everything there is to say.
    /// </summary>
    public string? Detail { get; } = string.IsNullOrWhiteSpace(detail) ? null : detail;

    /// <summary>
    /// Whether the detail line exists at all, so the row can hide it rather
    /// than leaving an empty text block under a one-line label.
    /// </summary>
    public bool HasDetail => Detail is not null;

    /// <summary>
    /// The engine this entry launches, which decides the coloured mark in
    /// front of it. Null for a row that launches no engine.
    /// </summary>
    public string? Engine { get; } = engine;

    /// <summary>
    /// Whether the row carries a brand mark. A row with no engine shows no
    /// mark, not a grey one.
    /// </summary>
    public bool HasBrand => Engine is not null;

    /// <summary>
    /// The mark's palette brush, picked by engine. A disabled entry drops the
    /// colour, because a colour is how a working setup is told apart from a
    /// broken one and the menu must not claim otherwise.
    /// </summary>
    public string BrandBrushKey => IsEnabled ? Engine switch
    {
        "codex" => "BrandCodexBrush",
        "opencode" => "BrandOpenCodeBrush",
        _ => "BrandClaudeBrush"
    } : "TextFaintBrush";

    /// <summary>
    /// A harness exists but has nothing usable on it. The menu shows the row
    /// rather than removing it, because a control that disappears cannot say
    /// why it is missing.
    /// </summary>
    public bool IsEnabled { get; } = isEnabled;

    /// <summary>
    /// Why <see cref="IsEnabled"/> is false, worded for the person staring at
    /// the row. Null when the entry works.
    /// </summary>
    public string? Reason { get; } = string.IsNullOrWhiteSpace(reason) ? null : reason;

    /// <summary>
    /// The explanation shown on hover, whether or not the row is disabled:
    /// why it cannot be chosen when it cannot, and what it does when it can.
    /// One property backs both the affordance and the screen reader, so the
    /// two never describe the row differently. Null when there is nothing to
    /// say beyond the label.
    /// </summary>
    public string? Tip { get; } = reason is null || string.IsNullOrWhiteSpace(reason)
        ? (string.IsNullOrWhiteSpace(tip) ? null : tip)
        : reason;

    /// <summary>
    /// Whether there is an explanation to show, for a trigger that has
    /// nothing to attach a tip to unless there is.
    /// </summary>
    public bool HasTip => Tip is not null;

    /// <summary>
    /// The name a screen reader announces for the row.
    /// </summary>
    public string AutomationName => string.Join(", ", new[]
    {
        Label,
        Detail,
        Reason
    }.Where(part => part is not null));

    /// <summary>
    /// A stable handle for automation, distinct per row even when two columns
    /// share a key name (the empty Default option, most of all).
    /// </summary>
    public string AutomationId => "SetupChooser-" + Kind + "-" + (Key.Length == 0 ? "default" : Key);

    /// <summary>
    /// Sets <see cref="IsSelected"/> without reporting the pick to the card,
    /// for a bulk sync of the card's state.
    /// </summary>
    internal void SetQuietly(bool value)
    {
        // The flag is read by OnIsSelectedChanged, which runs synchronously inside the setter
        // below.
        _applying = true;
        try
        {
            IsSelected = value;
        }
        finally
        {
            // Cleared in finally so a throwing handler cannot leave the row permanently silent.
            _applying = false;
        }
    }

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a row turning on, not off, reports a pick; SetQuietly suppresses it during a bulk
        // sync, and a disabled row never reports even if selected.
        if (value && !_applying && IsEnabled)
            _picked?.Invoke(this);
    }
}
