/*
 * Kinds of literal a report can carry (paths, URLs, names, identities, commands and titles),
 * numbered 0 to 16 with no gaps.
 */
namespace Zensavex.Domain.Dto;

public enum ReportLiteralKind
{
    RepositoryPath = 0,
    WorktreePath = 1,
    RemoteUrl = 2,
    RemoteName = 3,
    RepositoryUrl = 4,
    WebUrl = 5,
    ServerUrl = 6,
    Branch = 7,
    Command = 8,
    Title = 9,
    IssueKey = 10,
    RepositoryName = 11,
    Login = 12,
    UserId = 13,
    Email = 14,
    DisplayName = 15,
    FilePath = 16,
}
