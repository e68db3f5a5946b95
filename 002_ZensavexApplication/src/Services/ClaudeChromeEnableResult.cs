namespace Zensavex.Application.Services;

/// <summary>What turning Claude in Chrome on by default for a profile did; <see cref="Error"/> says why it failed.</summary>
public sealed record ClaudeChromeEnableResult(ClaudeChromeEnableOutcome Outcome, string? Error = null);
