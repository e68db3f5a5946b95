using Zensavex.Application.Services;

namespace Zensavex.App.Services.Onboarding;

// The shared step that puts `zensavex` on the terminal's PATH - the one
// procedure behind both the Getting Started checklist row and the header-chip
// troubleshooting popover.
internal static class ZensavexCliStep
{
    // The message reported when the install is cancelled.
    internal const string CancelledMessage = "The zensavex command install was cancelled.";

    // Which repair the row is offering right now, if any: a shadowing copy on
    // PATH first, then a stale link, else none.
    internal static ZensavexCliRepair RepairFor(CliInstallStatus status) =>
        status.ShadowedByPath is not null ? ZensavexCliRepair.Shadowed
        : status.StaleLinkTarget is not null ? ZensavexCliRepair.StaleLink
        : ZensavexCliRepair.None;

    // Returns the outcome and the service's own failure text. Already-on-PATH
    // is a success and the installer is not called; `beforeInstall` runs just
    // before the install starts.
    internal static async Task<(bool Ok, string? Failure)> EnsureAsync(
        ICliInstaller installer, Action? beforeInstall = null)
    {
        ArgumentNullException.ThrowIfNull(installer);
        // An already reachable command skips both `beforeInstall` and the installer.
        if (installer.GetStatus().OnPath) return (true, null);
        beforeInstall?.Invoke();
        try
        {
            // No cancellation token is passed in, so the cancelled branch only fires when the
            // installer raises cancellation itself.
            var result = await installer.InstallAsync(CancellationToken.None);
            return (result.Success, result.Message);
        }
        catch (OperationCanceledException)
        {
            return (false, CancelledMessage);
        }
    }

    // Runs the repair the current status calls for: the shadowing repair, or a
    // fresh install over a stale link. Nothing to repair is a success.
    internal static async Task<(bool Ok, string? Failure)> RepairAsync(ICliInstaller installer)
    {
        ArgumentNullException.ThrowIfNull(installer);
        try
        {
            // Status is read once, so the repair chosen matches the state at this moment even if
            // it changes during the call.
            var result = RepairFor(installer.GetStatus()) switch
            {
                ZensavexCliRepair.Shadowed => await installer.RepairShadowingAsync(CancellationToken.None),
                // The install rewrites a stale link.
                ZensavexCliRepair.StaleLink => await installer.InstallAsync(CancellationToken.None),
                _ => null,
            };
            // A null result means nothing needed repair, and that is reported as success.
            return result is null ? (true, null) : (result.Success, result.Message);
        }
        catch (OperationCanceledException)
        {
            return (false, CancelledMessage);
        }
    }
}
