/*
 * Categories of literal value a report carries, from paths and URLs to user identities;
 * RepositoryPath is zero and so the default.
 */
namespace Zensavex.Domain.Dto;

public enum ReportLiteralKind
{
    RepositoryPath,
    WorktreePath,
    RemoteUrl,
    RemoteName,
    RepositoryUrl,
    WebUrl,
    ServerUrl,
    Branch,
    Command,
    Title,
    IssueKey,
    RepositoryName,
    Login,
    UserId,
    Email,
    DisplayName,
    FilePath
}
