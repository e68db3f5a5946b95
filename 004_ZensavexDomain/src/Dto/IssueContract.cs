namespace Zensavex.Domain.Dto;

/// <summary>
/// Resolved status identity together with its status category key.
/// </summary>
public sealed record IssueStatusInfo(string Id, string Name, string CategoryKey);

/// <summary>Resolved Jira user.</summary>
public sealed record IssuePerson(
    string Id,
    string Login,
    string DisplayName,
    string? Email);

/// <summary>A comment on an issue.</summary>
public sealed record IssueComment(
    string Id,
    IssuePerson Author,
    string Body,
    DateTimeOffset? Created,
    DateTimeOffset? Updated,
    bool AuthorIsMe = false);

/// <summary>One status transition from the issue's history.</summary>
public sealed record IssueStatusChange(
    string Id,
    DateTimeOffset At,
    IssuePerson? Author,
    string FromStatusId,
    string FromStatusName,
    string ToStatusId,
    string ToStatusName);

/// <summary>An edge in Jira's workflow.</summary>
public sealed record IssueTransition(string Id, string Name, IssueStatusInfo To);

/// <summary>
/// All statuses on offer for one issue type.
/// </summary>
public sealed record ProjectIssueTypeStatuses(
    string IssueTypeId,
    string IssueTypeName,
    bool IsSubtask,
    IReadOnlyList<IssueStatusInfo> Statuses);
