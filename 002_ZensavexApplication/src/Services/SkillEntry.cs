/*
 * Immutable description of one skill location; the trailing fields are optional and take defaults
 * when omitted.
 */
namespace Zensavex.Application.Services;

public sealed record SkillEntry(
    string Path,
    string RootPath,
    SkillOrigin Origin,
    string HarnessKind,
    IReadOnlyList<string> SeenBy,
    string? LinkTarget,
    SkillEntryState State = SkillEntryState.Readable,
    IReadOnlyList<string>? ProfileLabels = null,
    string? RepositoryName = null,
    bool IsMainCheckoutFallback = false);
