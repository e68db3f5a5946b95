using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// One entry a folder walk reports.
/// </summary>
internal readonly record struct FolderWalkEntry(FolderWalkEntryKind Kind, string RelativePath, FolderPathKey Key, string FullPath, FolderEntryStat Stat, string Detail = "", IReadOnlyList<string>? CollidingPaths = null);
