using Avalonia;
using Avalonia.Media;
using Zensavex.Application.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Projection of a <see cref="PrChangedFile"/> into view-ready pieces: single status character +
/// resolved brush and pre-extracted filename view the Files changed tab binds single-level paths through
/// (no <c>Item.</c> prefix), mirroring <see cref="PrListItemViewModel"/>.
/// </summary>
public sealed class PrChangedFileViewModel
{
    /// <summary>Wraps a changed file.</summary>
    public PrChangedFileViewModel(PrChangedFile item)
    {
        // Glyph and brush are fixed here, so a status change on the item later would not show;
        // StatusBadge instead maps anything other than A, D or R to "M", a copy included.
        Item = item;
        (StatusGlyph, StatusBrush) = ResolveGlyph(item.Status);
    }

    /// <summary>The underlying changed-file item.</summary>
    public PrChangedFile Item { get; }

    /// <summary>Full new path shown in the entry.</summary>
    public string FilePath => Item.FilePath;

    /// <summary>The status letter as text (M / A / D / R) — what <c>PrChangedFileRow.axaml</c> binds.</summary>
    public string StatusBadge => Item.Status switch
    {
        "A" => "A",
        "D" => "D",
        "R" => "R",
        _ => "M",
    };

    /// <summary>Pre-resolved status glyph (＋ − → ● ⎘) bound by <c>PrChangedFileRow.axaml</c>.</summary>
    public string StatusGlyph { get; }

    /// <summary>Pre-resolved status glyph brush (<c>BadgeAdded/Removed/ModifiedBrush</c> / <c>BadgeRenamedBrush</c>) bound by the row.</summary>
    public IBrush StatusBrush { get; }

    /// <summary>True only for added files.</summary>
    public bool IsAdded => Item.Status == "A";

    /// <summary>True for deleted files.</summary>
    public bool IsDeleted => Item.Status == "D";

    /// <summary>
    /// A copy ("C") reuses the renamed brush with its own glyph, and any other status, including
    /// null, falls back to the modified look.
    /// </summary>
    private static (string, IBrush) ResolveGlyph(string status) => status switch
    {
        "A" => ("＋", LookupBrush("BadgeAddedBrush")),
        "D" => ("−", LookupBrush("BadgeRemovedBrush")),
        "R" => ("→", LookupBrush("BadgeRenamedBrush")),
        "C" => ("⎘", LookupBrush("BadgeRenamedBrush")),
        _ => ("●", LookupBrush("BadgeModifiedBrush")),
    };

    // Same look-up as PrListItemViewModel.LookupBrush: TryGetResource
    // whenever the app exists, neutral hard-coded fallback only when no app/resource is available.
    private static IBrush LookupBrush(string key)
    {
        // Resolved against the current theme variant once, in the constructor, so a later theme
        // switch does not recolour rows that already exist.
        if (Avalonia.Application.Current?.TryGetResource(key, Avalonia.Application.Current.ActualThemeVariant, out var resource) == true
            && resource is IBrush brush)
        {
            return brush;
        }

        // The fallback is a neutral grey, used when there is no running application or the key is
        // missing or is not a brush; a fresh brush is made on every call.
        return new SolidColorBrush(Color.Parse("#586069"));
    }
}
