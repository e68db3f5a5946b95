namespace Zensavex.App.ViewModels;

/// <summary>
/// One change-request row on the Lineage board — the
/// implementation layer's chain as pure data. The state glyph is a token; the numbers and
/// branch are sealed server facts; <see cref="Next"/> is the row's own sentence for what is
/// keeping it moving; the tones (<see cref="StateTone"/>, <see cref="ChecksTone"/>) and
/// <see cref="Primary"/> arrive decided, never reconstructed from the strings.
/// </summary>
public sealed record ReviewItem(
    NavTone StateTone,
    string State,
    string Pr,
    string Branch,
    string Author,
    string Reviewed,
    double Pct,
    string Drafts,
    string Unresolved,
    NavTone ChecksTone,
    string Checks,
    string Next,
    bool Primary,
    string Reviewers);
