
namespace Zensavex.Application.Services.Diagnostics;

/// <summary>Why diagnostics capture is running.</summary>
public enum ReportTrigger
{
    /// <summary>Background capture.</summary>
    Silent,
    /// <summary>Capture for a specific incident; see <see cref="ReportRequest.Crash"/>.</summary>
    Incident,
    /// <summary>The command line's <c>zensavex report</c>.</summary>
    Manual,
    /// <summary>The command line's self-test report.</summary>
    OverviewSelfTest,
    /// <summary>The startup error screen.</summary>
    StartupError,
    /// <summary>A startup that failed before the window.</summary>
    StartupFailure,
    /// <summary>Offered at shutdown.</summary>
    Shutdown,
    /// <summary>Offered after the previous session ended unexpectedly.</summary>
    UnexpectedExit,
    /// <summary>The "Report a problem" menu item.</summary>
    UserMenu,
    /// <summary>The help menu.</summary>
    Help,
}

/// <summary>
/// Everything diagnostics capture needs to know about what triggered it.
/// </summary>
public sealed record ReportRequest(
    ReportTrigger Trigger,
    SessionSnapshot? Crash = null,
    string? StartupErrorText = null);
