/*
 * Sealed records hold item counts, account entries with provider, status and optional base URL,
 * and an optional database size, where null differs from zero bytes.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

public sealed record SetupCounts(
    int Repositories,
    int Worktrees,
    int AgentWorkspaces,
    int OpenPullRequests,
    int InboxPrs,
    int OpenAssignedIssues,
    int Folders,
    int FolderSessions,
    IReadOnlyList<SetupAccount> Accounts,
    long? DatabaseBytes);

public sealed record SetupAccount(ProviderKind Provider, IntegrationAccountStatus Status, string? BaseUrl);
