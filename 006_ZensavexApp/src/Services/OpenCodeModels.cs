using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Model catalogue rows shown in the AI Settings page for the OpenCode
/// harness: the Auto row followed by the models OpenCode offers.
///
/// Model IDs are in OpenCode's <c>provider/model</c> shape and are kept
/// verbatim as the row value.
/// </summary>
public static class OpenCodeModels
{
    /// <summary>
    /// The Auto row — clearing the customized model leaves the choice to
    /// OpenCode's own fallback (your last model, else the provider's default).
    /// </summary>
    public static AiModelOption AutoRow { get; } = new(
        string.Empty,
        "Auto",
        "OpenCode picks: your last model, else the provider's default",
        AiModelTier.Headline);

    /// <summary>
    /// Rows for the model ComboBox: Auto, then every catalogue model split
    /// into its model label and provider. A selected model that is not in the
    /// catalogue is appended so it stays selectable.
    /// </summary>
    public static IReadOnlyList<AiModelOption> Rows(OpenCodeCatalog catalog, AiModelOption selected)
    {
        var rows = new List<AiModelOption> { AutoRow };
        // A null catalogue is read as an empty one, so the result always holds at least the Auto
        // row.
        foreach (var model in (catalog ?? OpenCodeCatalog.Empty).Models)
        {
            // IndexOf finds the first slash, so "a/b/c" gives provider "a" and label "b/c".
            var slash = model.IndexOf('/');
            // Only a slash with text on both sides splits: "anthropic/claude" gives label "claude"
            // and provider "anthropic", while "/x", "x/" or "x" keep the whole ID as the label
            // with no provider.
            rows.Add(slash > 0 && slash < model.Length - 1
                ? new AiModelOption(model, model.Substring(slash + 1), model.Substring(0, slash), AiModelTier.Headline)
                : new AiModelOption(model, model, string.Empty, AiModelTier.Headline));
        }

        // A saved model may not be in the catalogue — keep it selectable
        // rather than clearing it.
        if (selected is not null && !selected.IsHeader && !selected.IsAction && !rows.Contains(selected))
        {
            // Headers and action rows are never appended, and Contains uses the option's own
            // equality, so an equal row already present is not added twice.
            rows.Add(selected);
        }

        return rows;
    }

    /// <summary>
    /// Rows for the Agent ComboBox: OpenCode's known agents, plus the selected
    /// agent when it is not among them.
    /// </summary>
    public static IReadOnlyList<AiOpenCodeAgentOption> AgentRows(AiOpenCodeAgentOption selected)
    {
        // Copied into a new list so appending the selected agent never changes the shared
        // known-agent list.
        var rows = new List<AiOpenCodeAgentOption>(AiHarness.OpenCodeAgents);

        // A declared agent whose project metadata has since gone away must
        // still show as selected — silently clearing it would be a surprise.
        if (selected is not null
            && !rows.Any(row => string.Equals(row.Id, selected.Id, StringComparison.Ordinal)))
        {
            // Agents match by ordinal, case-sensitive Id; a differently cased Id counts as a new
            // row.
            rows.Add(selected);
        }

        return rows;
    }
}
