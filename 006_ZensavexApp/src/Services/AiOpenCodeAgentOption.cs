/*
 * Immutable agent-choice record; an omitted description and tone default to empty and neutral.
 */
namespace Zensavex.App.Services;

public sealed record AiOpenCodeAgentOption(
    string Id,
    string DisplayName,
    string Description = "",
    AiOptionTone Tone = AiOptionTone.Neutral);
