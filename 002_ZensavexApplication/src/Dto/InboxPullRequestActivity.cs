/*
 * Two immutable records describe pull request activity: one event with its actor, kind and
 * timestamps, and summary facts such as diff size, conflicts and check counts.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

public sealed record InboxPrEventItem(
    InboxPrEventKind Kind,
    string ActorLogin,
    DateTime OccurredAt,
    DateTime FirstSeenAt,
    string Summary,
    string? Detail,
    string? Url,
    string? BranchName,
    string DetailExternalId,
    bool IsReplyToMe);

/// <summary>
/// Every fact except ReviewSatisfied is nullable, and ReviewSatisfied is false when the caller
/// leaves it out.
/// </summary>
public sealed record InboxPrFacts(
    string? Body,
    int? ChangedFiles,
    int? Additions,
    int? Deletions,
    bool? HasConflicts,
    int? ChecksTotal,
    int? ChecksPassed,
    int? ChecksRunning,
    int? ChecksFailed,
    bool ReviewSatisfied = false);
