using Zensavex.Application.Services.Settings;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>Why diagnostics capture is running.</summary>
public enum ReportTrigger
{
    /// <summary>Background capture.</summary>
    Silent,
    /// <summary>Capture for a specific incident; see <see cref="ReportRequest.Crash"/>.</summary>
    Incident
}

/// <summary>
/// Everything diagnostics capture needs to know about what triggered it.
/// </summary>
public sealed record ReportRequest(
    ReportTrigger Trigger,
    SessionSnapshot? Crash = null,
    string? StartupErrorText = null);
