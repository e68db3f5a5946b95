using Zensavex.Application.Services.CodeHosts;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One repository in the clone dialog's list, as <see cref="RemoteRepositoryPickerViewModel"/> builds it
/// from each streamed <see cref="RemoteRepositoryItem"/> and the picker's list shows it. Written from
/// those callers: the repository itself, whether Zensavex already has it, and when it last moved,
/// measured against the load's one timestamp.
/// </summary>
public sealed class RemoteRepositoryRow(RemoteRepositoryItem item, DateTime now)
{
    public RemoteRepository Repository { get; } = item.Repository;

    /// <summary>The Zensavex repository already connected to this remote, if any.</summary>
    public Guid? ExistingRepositoryId { get; } = item.ExistingRepositoryId;

    public string Name => Repository.Name;

    public string FullName => Repository.FullName;

    public bool IsInZensavex => ExistingRepositoryId is not null;

    /// <summary>Private and internal repositories both need a credential to clone.</summary>
    public bool IsPrivate => Repository.Visibility is RepositoryVisibility.Private or RepositoryVisibility.Internal;

    /// <summary>"Updated 3 days ago"; empty when the host reported no activity time.</summary>
    public string UpdatedText { get; } = item.Repository.LastActivityAt is { } at ? "Updated " + Ago(now - at.UtcDateTime) : string.Empty;

    public bool HasUpdatedText => UpdatedText.Length > 0;

    private static string Ago(TimeSpan span) => span switch
    {
        { TotalMinutes: < 1 } => "just now",
        { TotalHours: < 1 } => $"{(int)span.TotalMinutes} min ago",
        { TotalDays: < 1 } => $"{(int)span.TotalHours} h ago",
        { TotalDays: < 2 } => "yesterday",
        { TotalDays: < 31 } => $"{(int)span.TotalDays} days ago",
        { TotalDays: < 365 } => $"{(int)(span.TotalDays / 30)} months ago",
        _ => $"{(int)(span.TotalDays / 365)} years ago",
    };
}
