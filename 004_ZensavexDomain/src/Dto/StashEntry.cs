using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>A stash entry as read from stash@{n}.</summary>
public record StashEntry(int Index, string Ref, Sha Sha, string Message, DateTimeOffset CreatedAt);
