namespace Zensavex.Application.Dto;

/// <summary>
/// Per-account issue-type picker state for the kanban Filters modal. The server
/// owns the persisted <c>HiddenIssueTypes</c> list, so the client hands us this DTO at
/// React hydration to populate the picker's seen-types checkbox group and to
/// pre-check sub-tasks against <c>HideSubtasks</c>.
/// </summary>
public sealed record IssueTypeFilterInfo(
    Guid AccountId,
    IReadOnlyList<string> SeenTypes,
    IReadOnlyList<string> HiddenTypes,
    bool HideSubtasks);
