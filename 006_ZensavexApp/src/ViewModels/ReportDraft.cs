namespace Zensavex.App.ViewModels;

using Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>The editable state of an unsent report. Bound to the sheet's controls.</summary>
public sealed class ReportDraft
{
    /// <summary>The include/exclude choice for one item, or <c>null</c> to use its default.</summary>
    public bool? ChoiceFor(string itemId) => this._choices.TryGetValue(itemId, out var included) ? included : null;

    /// <summary>
    /// A later choice for the same id overwrites the earlier one.
    /// </summary>
    public void SetChoice(string itemId, bool included) => this._choices[itemId] = included;

    public void Clear()
    {
        this.Description = string.Empty;
        // A new map replaces the old one, so anyone still holding the previous instance keeps its
        // old mapping.
        this.Placeholders = new PlaceholderMap();
        this._choices.Clear();
    }

    /// <summary>
    /// Ids match ordinally, so ids differing only by case are separate entries. An id with no entry
    /// falls back to the item's default.
    /// </summary>
    private readonly Dictionary<string, bool> _choices = new(StringComparer.Ordinal);

    /// <summary>What the person says, shown first in the report.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>The placeholder mapping — built fresh per preview and never persisted.</summary>
    public PlaceholderMap Placeholders { get; private set; } = new();
}
