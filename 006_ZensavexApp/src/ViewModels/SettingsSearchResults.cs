using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A selectable setting's current value, rendered as a chip beside the result.
/// <see cref="IsWarning"/> marks a value that needs attention.
/// </summary>
public sealed record SettingsSearchValue(string Text, bool IsWarning = false);

/// <summary>
/// One styled run of a title or address. Matched tokens stand on their own
/// runs, so the UI keeps its own emphasis resource on them — the row decides
/// how to draw a match rather than being handed pre-fed colours.
/// </summary>
public sealed record SettingsSearchTextSegment(string Text, bool IsMatch);

/// <summary>
/// The heading of one pane group in the results list.
/// </summary>
public sealed record SettingsSearchGroupHeader(string Label, bool IsFirst);

/// <summary>
/// One row of the results list. Built fresh by the filter pass over the
/// immutable index, so the only mutable state here is the current value and
/// the highlighted row.
/// </summary>
public sealed partial class SettingsSearchResultViewModel : ObservableObject
{
    public SettingsSearchResultViewModel(
        SettingsSearchEntry entry,
        IReadOnlyList<string> tokens,
        bool isFirstInGroup,
        SettingsSearchValue? currentValue)
    {
        Entry = entry;
        IsFirstInGroup = isFirstInGroup;
        TitleSegments = Highlight(entry.Title, tokens);
        // The address carries the description when it has one — a control's
        // description says what the setting does, far more worth reading than
        // its pane's own lead line.
        AddressSegments = entry.Description is { } description
            ? new[] { new SettingsSearchTextSegment(entry.Breadcrumb + " · ", false) }
                .Concat(Highlight(description, tokens))
                .ToArray()
            : [new SettingsSearchTextSegment(entry.Breadcrumb, false)];
        Value = currentValue;
    }

    public SettingsSearchEntry Entry { get; }

    /// <summary>Settings only; null for an action row, which has no value to show.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValue), nameof(ValueText), nameof(IsValueWarning), nameof(AccessibleName))]
    public partial SettingsSearchValue? Value { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string Title => Entry.Title;

    /// <summary>
    /// Breadcrumb, plus the description when there is one — the same line the
    /// <see cref="AddressSegments"/> highlight the matched words out of.
    /// </summary>
    public string Address =>
        Entry.Description is { } description ? $"{Entry.Breadcrumb} · {description}" : Entry.Breadcrumb;

    /// <summary>
    /// Title split so each matched token stands on its own run, letting the
    /// view emphasise the exact words that earned the row its place.
    /// </summary>
    public IReadOnlyList<SettingsSearchTextSegment> TitleSegments { get; }

    public IReadOnlyList<SettingsSearchTextSegment> AddressSegments { get; }

    /// <summary>The first row of its group draws the group's header.</summary>
    public bool IsFirstInGroup { get; }

    public bool HasValue => Value is not null;

    public string? ValueText => Value?.Text;

    public bool IsValueWarning => Value?.IsWarning ?? false;

    /// <summary>
    /// What a screen reader hears — the segment runs are adjacent labels, which
    /// leaves the heading without the breadcrumb or the value the eye gets.
    /// </summary>
    public string AccessibleName =>
        Value is { } value ? $"{Title}, {Address}, {value.Text}" : $"{Title}, {Address}";

    /// <summary>
    /// Splits <paramref name="text"/> into contiguous match / non-match runs
    /// for each token, case-insensitively.
    /// </summary>
    public static IReadOnlyList<SettingsSearchTextSegment> Highlight(string text, IReadOnlyList<string> tokens)
    {
        // An empty text yields no runs at all, not a single empty run.
        if (text.Length == 0)
        {
            return [];
        }

        var matched = new bool[text.Length];
        // Empty tokens are dropped because an empty string matches at every index, and stepping
        // past the last one would start the search beyond the end of the text.
        foreach (var token in tokens.Where(t => t.Length > 0))
        {
            var from = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            while (from >= 0)
            {
                // Marks exactly the token's length. Under OrdinalIgnoreCase a hit is as long as
                // the token, so the fill stays inside the text.
                Array.Fill(matched, true, from, token.Length);
                // Restarting one character on, rather than after the match, also finds overlapping
                // hits: "aa" in "aaa" matches at 0 and 1, so all three characters are marked.
                from = text.IndexOf(token, from + 1, StringComparison.OrdinalIgnoreCase);
            }
        }

        var segments = new List<SettingsSearchTextSegment>();
        var start = 0;
        // The loop starts at 1 because the first run opens at 0. It runs to text.Length inclusive
        // so the final run is flushed. For "Dark mode" with token "mode", the runs are ("Dark ",
        // false) and ("mode", true).
        for (var i = 1; i <= text.Length; i++)
        {
            // A run continues while each character has the same matched flag as the run's first
            // character. Adjacent hits from different tokens therefore merge into a single run.
            if (i < text.Length && matched[i] == matched[start])
            {
                continue;
            }
            segments.Add(new SettingsSearchTextSegment(text.Substring(start, i - start), matched[start]));
            start = i;
        }
        return segments;
    }
}
