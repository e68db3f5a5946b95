using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The published owner record of a folder session's single-writer lease: the holding process,
/// the lease's purpose, when it was acquired, and the claim it was acquired under.
/// </summary>
internal sealed record FolderSessionLeaseOwner(
    int Pid,
    DateTimeOffset? ProcessStart,
    string? ProcessName,
    FolderSessionLeasePurpose Purpose,
    DateTime AcquiredAt,
    Guid Claim);

/// <summary>The lease's collaborators, bundled so tests build the whole surface.</summary>
/// <param name="Probe">Probes the identity of a process by its identifier.</param>
/// <param name="OwnPid">The current runtime's process — a holder this names is recognized as alive.</param>
/// <param name="FallbackOnly">Forces the fallback break proof.</param>
/// <param name="FileSystem">The file system the lock and owner record are accessed through.</param>
internal sealed record FolderSessionLeaseSettings(
    Func<int, ProcessIdentity> Probe,
    int OwnPid,
    bool FallbackOnly,
    IFolderFileSystem FileSystem);
