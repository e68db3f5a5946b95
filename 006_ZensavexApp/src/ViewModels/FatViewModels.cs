using Avalonia.Threading;
using Zensavex.App.Computers;
using Zensavex.App.FolderSessions;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Providers;
using Zensavex.Application.Dto.Skills;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The kind of folder-session recovery item being shown.
/// </summary>
public enum FolderSessionRecoveryKind
{
    /// <summary>
    /// Apply and Preparation are interrupted stages of an operation. The remaining values describe
    /// a session state that needs the user's decision.
    /// </summary>
    Apply, Preparation, Unreadable, NewerSchema,
    CleanupPending, OpenElsewhere, StoppedWithZensavex, PendingMerge
}

/// <summary>The actions offered for a folder-session recovery item.</summary>
public enum FolderSessionRecoveryAction
{
    /// <summary>
    /// Not every action fits every recovery kind. Each item offers only a subset.
    /// </summary>
    RollBack, FinishApplying, ShowBackups, MarkAsFixed, Discard, ShowFolder,
    Forget, RetryCleanup, ReviewChanges, RelaunchAgent, Resolve
}
