using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The projection an overlay-rendered chip (menu rows and the trigger pill) binds to — all values in; the view keeps no agent, variant, or availability knowledge on either path.
/// </summary>
/// <param name="Axis">The dimension this chip selects — independent of the menu-row group it is displayed under.</param>
/// <param name="Id">The choice's stable id.</param>
/// <param name="Label">Display label.</param>
/// <param name="Description">Compact explanatory text supplied by the launcher catalogs.</param>
/// <param name="IsSelected">True when this choice is the chip's current value.</param>
/// <param name="IsHeader">True for a non-selectable section header.</param>
/// <param name="IsAction">True for a launcher action such as Settings.</param>
/// <param name="Tone">
/// Semantic action tone. <see cref="Zensavex.App.Services.AiOptionTone.Danger" />
/// names a destructive choice.
/// </param>
/// <param name="IsAvailable">False for a choice whose command cannot run.</param>
/// <param name="Icon">Companion glyph rendered on the row.</param>
public sealed record ChipMenuRow(
    ChipAxis Axis,
    string Id,
    string Label,
    string Description,
    bool IsSelected,
    bool IsHeader = false,
    bool IsAction = false,
    Zensavex.App.Services.AiOptionTone Tone = Zensavex.App.Services.AiOptionTone.Neutral,
    bool IsAvailable = true,
    bool HasIcon = false,
    LucideIconKind Icon = LucideIconKind.None)
{
    /// <summary>
    /// Selectable means both not a header and command-available.
    /// </summary>
    public bool IsEnabled => !IsHeader && IsAvailable;

    /// <summary>
    /// This reads only Tone. An unavailable row still reports true, so a danger style and a
    /// disabled state can apply together. HasIcon is likewise passed in rather than derived from
    /// Icon, so a caller must set both for a glyph to be shown.
    /// </summary>
    public bool IsDanger => Tone == Zensavex.App.Services.AiOptionTone.Danger;

    /// <summary>
    /// Screen-reader name — the row's label, suffixed with "selected" when it is
    /// the chip's current value.
    /// </summary>
    public string AccessibleLabel => IsSelected ? Label + ", selected" : Label;
}
