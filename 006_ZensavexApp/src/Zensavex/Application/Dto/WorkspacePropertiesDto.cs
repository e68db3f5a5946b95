/*
 * Init-only record of stored workspace properties. The panel replaces PullRequest through
 * with-expressions when the checked-out branch has another PR, and derives launch details and the
 * prompt preview from HarnessCommand and InitialPrompt.
 */
namespace Zensavex.Application.Dto;

public sealed record WorkspacePropertiesDto
{
    public Guid WorkspaceId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string BranchName { get; init; } = string.Empty;
    public string? BaseBranch { get; init; }
    public string Status { get; init; } = string.Empty;
    public Domain.Enums.WorktreePurpose? Purpose { get; init; }
    public Guid? RepositoryId { get; init; }
    public string? RepositoryName { get; init; }
    /// <summary>
    /// The panel treats both timestamps as UTC, forcing the kind before converting to local time.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime LastActivityAt { get; init; }
    public WorkspacePrInfo? PullRequest { get; init; }
    public string? TicketRef { get; init; }
    public Domain.ValueObjects.SourceIssueRef? SourceIssue { get; init; }
    public string? InitialPrompt { get; init; }
    public string? CloudSessionUrl { get; init; }
    public string? HarnessCommand { get; init; }
    public WorkspaceClaudeAccount? ClaudeAccount { get; init; }
}
