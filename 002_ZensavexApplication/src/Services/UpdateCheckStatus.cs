namespace Zensavex.Application.Services;

/// <summary>Outcome of an on-demand update check.</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Available,
    Unavailable,
    Unsupported,
    Failed
}
