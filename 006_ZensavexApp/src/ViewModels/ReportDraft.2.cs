using Zensavex.Application.Services.Diagnostics.Scrubbing;

namespace Zensavex.App.ViewModels
{
    /// <summary>
    /// The report flow's cross-step memory: the user's section ticks, their
    /// write-up and the placeholder map, kept so they survive moving between
    /// the wizard's steps.
    /// </summary>
    public sealed class ReportDraft
    {
        /// <summary>
        /// Keys are compared ordinally, so section ids that differ only in case are separate
        /// choices.
        /// </summary>
        private readonly Dictionary<string, bool> _choices = new(StringComparer.Ordinal);

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The placeholder map for the report.
        /// </summary>
        public PlaceholderMap Placeholders { get; private set; } = new();

        /// <summary>
        /// The user's remembered tick for a section, or null when they have not
        /// made one yet.
        /// </summary>
        public bool? ChoiceFor(string itemId) =>
            _choices.TryGetValue(itemId, out var included) ? included : null;

        /// <summary>
        /// Overwrites any earlier tick for the same section; the last choice wins.
        /// </summary>
        public void SetChoice(string itemId, bool included) => _choices[itemId] = included;

        /// <summary>Back to a blank form: no tick, no write-up, no placeholder map.</summary>
        public void Clear()
        {
            Description = string.Empty;
            // A new map replaces the old one instead of being emptied, so holders of the old
            // instance keep what it held.
            Placeholders = new PlaceholderMap();
            _choices.Clear();
        }
    }
}
