namespace Zensavex.Application.Services;

/// <summary>A preview of one shipped skill file: its full path, how it is rendered, its size, its text body and an
/// optional frontmatter block.</summary>
public sealed record SkillFilePreview(
    SkillFilePreviewKind Kind,
    string FullPath,
    long? SizeBytes,
    string? Text,
    string? Frontmatter);
