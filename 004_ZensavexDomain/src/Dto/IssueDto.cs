using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Cache-backed representation of a work item, optionally with its parent's identity hydrated
/// from the cached payload at read time. Provider-specific status values are preserved in
/// <see cref="StatusName"/>.
/// </summary>
/// <param name="Provider">Source provider.</param>
/// <param name="ExternalId">Provider's stable handle for the issue.</param>
/// <param name="Number">Per-repo human-facing number (GitHub issue number / ADO work item ID).</param>
/// <param name="ExternalUrl">Browser URL for the issue.</param>
/// <param name="Title">Issue title.</param>
/// <param name="Body">Issue body. Provider-native markup; renderers convert as needed.</param>
/// <param name="RepositoryName">Display name of the source repository.</param>
/// <param name="RepositoryUrl">Browser URL of the source repository.</param>
/// <param name="State">Normalized state.</param>
/// <param name="Labels">Applied tags or labels in display order.</param>
/// <param name="CreatedAt">Creation timestamp.</param>
/// <param name="UpdatedAt">Last-update timestamp.</param>
/// <param name="ParentExternalId">Parent's <see cref="ExternalId"/> when wired, otherwise <see langword="null"/>.</param>
/// <param name="ParentRepositoryName">Parent's repository name when known, otherwise <see langword="null"/>.</param>
/// <param name="Images">Cached image references from the issue body, in source order.</param>
/// <param name="StatusName">
/// Provider-native workflow status (e.g. <c>"Backlog"</c>, <c>"Active"</c>, <c>"Doing"</c>)
/// preserved verbatim, or <see langword="null"/> when no status has been cached.
/// </param>
/// <param name="Ancestors">
/// Walk-up chain rehydrated from cached payloads at read time, ordered immediate-parent first –
/// root last.
/// </param>
/// <param name="ClosedAt">
/// When the provider completed this work item, if known.
/// </param>
/// <param name="StateUnverified">
/// <see langword="true"/> when <see cref="ClosedAt"/> was populated by a degraded
/// resolution path rather than an explicit completion field.
/// </param>
/// <param name="IssueType">
/// Provider-native work-item type, or <see langword="null"/> when the provider does not
/// surface one.
/// </param>
/// <param name="IsSubtask">
/// <see langword="true"/> when the provider surfaced an explicit parent link for this
/// work item; <see langword="false"/> for top-level material or providers without
/// a hierarchy concept.
/// </param>
public record IssueDto(
    ProviderKind Provider,
    string ExternalId,
    int Number,
    string ExternalUrl,
    string Title,
    string Body,
    string RepositoryName,
    string RepositoryUrl,
    IssueState State,
    IReadOnlyList<string> Labels,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? ParentExternalId = null,
    string? ParentRepositoryName = null,
    IReadOnlyList<IssueImageRef>? Images = null,
    string? StatusName = null,
    IReadOnlyList<IssueAncestorRef>? Ancestors = null,
    DateTimeOffset? ClosedAt = null,
    bool StateUnverified = false,
    string? IssueType = null,
    bool IsSubtask = false);
