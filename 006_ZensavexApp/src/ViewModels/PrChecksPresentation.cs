using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Combined-status presentation math shared by <see cref="PrListItemViewModel"/> (list rows) and
/// <see cref="PrDetailPanelViewModel"/> (detail header) — one place for the §5 aggregation glyph,
/// colour and word, mirroring the ci-status.css encoding the web dashboard uses.
/// </summary>
internal static class PrChecksPresentation
{
    /// <summary>Tooltip listing truncates beyond this many checks; the rest is summarised as "… and N more".</summary>
    internal const int TooltipMaxChecks = 20;

    /// <summary>Glyph for an aggregate: ● success, ◐ pending, ✕ failure, none for None.</summary>
    public static string GlyphFor(PrChecksAggregate aggregate) => aggregate switch
    {
        PrChecksAggregate.Success => "●",
        PrChecksAggregate.Pending => "◐",
        PrChecksAggregate.Failure => "✕",
        _ => string.Empty,
    };

    /// <summary>Resource key for the glyph's foreground brush. Failure is the highest-impact
    /// aggregate, so it reads red; all-neutral reads red too.</summary>
    public static string ColorKeyFor(PrChecksAggregate aggregate) => aggregate switch
    {
        PrChecksAggregate.Success => "BadgeAddedBrush",
        PrChecksAggregate.Pending => "BadgeModifiedBrush",
        PrChecksAggregate.Failure => "BadgeRemovedBrush",
        _ => "BadgeRemovedBrush",
    };

    /// <summary>Short word for the aggregate (detail header): CI: {word}.</summary>
    public static string SummaryFor(PrChecksAggregate aggregate) => aggregate switch
    {
        PrChecksAggregate.Success => "All checks passed",
        PrChecksAggregate.Pending => "Checks pending",
        PrChecksAggregate.Failure => "Checks failed",
        _ => string.Empty,
    };

    /// <summary>
    /// Short per-check state word — reuses the §5 words already consumed in
    /// this display for aggregation (one word model); the GitHub-only canonical states (Neutral /
    /// Skipped / Canceled) keep their natural lowercase word.
    /// </summary>
    public static string StateWord(PrCheckState state) => state switch
    {
        PrCheckState.Success => "passed",
        PrCheckState.Failure => "failed",
        PrCheckState.Error => "error",
        PrCheckState.Pending => "pending",
        PrCheckState.Neutral => "neutral",
        PrCheckState.Canceled => "canceled",
        PrCheckState.Skipped => "skipped",
        _ => state.ToString().ToLowerInvariant(),
    };

    /// <summary>Accessible-name value for the badge (accessibility and click discoverability):
    /// the failed count when any check failed, otherwise the plain total — "N checks".</summary>
    public static string BadgeTextFor(IReadOnlyList<PrCheck> checks)
    {
        // An empty list gives no badge text instead of "0 checks".
        if (checks.Count == 0)
        {
            return string.Empty;
        }

        var failed = 0;
        foreach (var check in checks)
        {
            // Error counts as failed together with Failure, matching the red colour the check rows
            // give both states.
            if (check.State is PrCheckState.Failure or PrCheckState.Error)
            {
                failed++;
            }
        }

        // Example: with 2 of 5 failing the text is "2 of 5 failed"; with none failing it is "5
        // checks", or "1 check" for a single one.
        return failed > 0
            ? $"{failed} of {checks.Count} failed"
            : checks.Count == 1 ? "1 check" : $"{checks.Count} checks";
    }

    /// <summary>
    /// The indicator tooltip: summary line + one "Name: state" line per check,
    /// truncated past <see cref="TooltipMaxChecks"/> with an "… and N more" tail.
    /// </summary>
    public static string BuildTooltip(IReadOnlyList<PrCheck> checks)
    {
        if (checks.Count == 0)
        {
            return string.Empty;
        }

        var failed = 0;
        foreach (var check in checks)
        {
            if (check.State is PrCheckState.Failure or PrCheckState.Error)
            {
                failed++;
            }
        }

        // The plural suffix is applied only to the failure summary and the fallback summary.
        var plural = checks.Count == 1 ? "" : "s";
        // The aggregate comes from PrListItemViewModel.Aggregate, while the failed count is
        // computed here; the failure line relies on the two agreeing.
        var summary = PrListItemViewModel.Aggregate(checks) switch
        {
            PrChecksAggregate.Failure => $"{failed} of {checks.Count} check{plural} failed",
            PrChecksAggregate.Pending => "Checks running",
            PrChecksAggregate.Success => "All checks passed",
            _ => $"{checks.Count} check{plural}",
        };

        var lines = new System.Text.StringBuilder(summary);
        // Example: with 23 checks, 20 lines are listed and the tail reads "… and 3 more".
        var shown = Math.Min(checks.Count, TooltipMaxChecks);
        for (var i = 0; i < shown; i++)
        {
            // Checks are listed in the order given; no sorting puts failures first.
            lines.Append('\n').Append(checks[i].Name).Append(": ").Append(StateWord(checks[i].State));
        }

        if (checks.Count > shown)
        {
            lines.Append('\n').Append($"… and {checks.Count - shown} more");
        }

        return lines.ToString();
    }
}
