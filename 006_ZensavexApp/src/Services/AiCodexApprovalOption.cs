/*
 * Immutable approval-choice record; omitted fields default to an empty description, a neutral tone
 * and false flags.
 */
namespace Zensavex.App.Services;

public sealed record AiCodexApprovalOption(
    string Id,
    string DisplayName,
    string Description = "",
    AiOptionTone Tone = AiOptionTone.Neutral,
    bool IsShortcut = false,
    bool ReplacesSandbox = false);
