using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// One PR seen on the account in the open set by
/// <see cref="IInboxPrSyncService.ReconcileAsync"/>. The triple locates the
/// matching repository (remote-URL authority; normalised-path fallback) —
/// <see cref="ExternalUrl"/> is persisted verbatim on the inbox row and may
/// be <see langword="null"/> when the provider cannot supply one.
/// </summary>
public readonly record struct InboxPrRef(
    ProviderKind Provider,
    string ExternalId,
    string? ExternalUrl,
    string RepositoryRemoteUrl);

/// <summary>
/// Counts from one reconcile pass; a failing account lands in Failures instead of stopping the
/// report.
/// </summary>
public record InboxPrSyncReport(
    int Added,
    int Updated,
    int Closed)
{
    /// <summary>
    /// Defaults to an empty array so callers never see null when no account failed.
    /// </summary>
    public IReadOnlyList<AccountSyncFailure> Failures { get; init; } = Array.Empty<AccountSyncFailure>();
}
