namespace Zensavex.Application.Services;

/// <summary>
/// Metadata about one file or directory inside a skill folder. <see cref="RelativePath"/>
/// is returned relative to the skill directory, using forward slashes.
/// </summary>
public sealed record SkillFileEntry(
    string RelativePath,
    SkillFileKind Kind,
    long? SizeBytes);
