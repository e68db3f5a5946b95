using System;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// One line per install, naming the harness and the path written, so an install can be traced or
/// undone.
/// </summary>
public sealed record CatalogInstallRecord(
    string Id, // e.g. "claude:gopls-lsp@claude-plugins-official"
    string Kind, // CatalogItemKind, as a string, so the file stays readable
    string Name,
    string Harness, // "claude" | "codex"
    string SourceRepo,
    string? SourcePath,
    string? Ref,
    string? Sha,
    string TargetPath,
    string? Scope, // "user" | "project" | null
    string? ConfigDir,
    DateTimeOffset InstalledAt,
    string? ContentSha256);
