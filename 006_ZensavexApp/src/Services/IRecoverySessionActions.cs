using Zensavex.App.ViewModels;

namespace Zensavex.App.Services;

/// <summary>
/// The run the app is about to act on in its place: why it is about to happen, which run it is
/// about, and -- while it runs -- where it has got to.
/// </summary>
public record FolderRecoveryActionPrompt(
    FolderSessionRecoveryAction Action,
    string SessionName,
    string FolderName,
    int Done = 0,
    int Total = 0,
    IReadOnlyList<string>? ChangedPaths = null,
    string? Detail = null);

/// <summary>
/// An offer covering one folder and the sessions in it; Kind is null when no recovery kind applies,
/// so callers must handle the missing case rather than assume one.
/// </summary>
public record FolderRecoveryOffer(
    string FolderName,
    IReadOnlyList<string> SessionNames,
    FolderSessionRecoveryKind? Kind);

/// <summary>The review prompt for runs a previous launch did not close.</summary>
public record AbandonedSessionSummary(
    bool ClosedUnexpectedly,
    DateTimeOffset? LastCrashUtc,
    int Count,
    DateTimeOffset FirstUtc);
