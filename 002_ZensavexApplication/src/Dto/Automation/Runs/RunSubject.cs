namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A one-per-run subject the holder resolved at walk time and the engine took from it
/// to pre-fill a task value ({subject}). Id-shaped and human-facing.
/// </summary>
public sealed record RunSubject(
    string? Kind,
    string? Connection,
    string? Key,
    string? Project,
    string? Title,
    string? Url);
