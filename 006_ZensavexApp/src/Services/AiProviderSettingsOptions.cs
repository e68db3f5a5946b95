/*
 * Option records for AI provider settings choices, each with an id, display name and optional
 * description, plus a bar count or tone.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

public sealed record AiEffortOption(string Id, string DisplayName, string Description = "", int Bars = 0);

public sealed record AiPermissionModeOption(string Id, string DisplayName, string Description = "", AiOptionTone Tone = AiOptionTone.Neutral);

public sealed record AiCodexSandboxOption(string Id, string DisplayName, string Description = "", AiOptionTone Tone = AiOptionTone.Neutral);
