/*
 * Reads the plugin's install status and installs or uninstalls it; every call returns a status or
 * result object.
 */
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IOpenCodePluginService
{
    Task<OpenCodePluginStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload takes a CliInstallStatus the caller already holds.
    /// </summary>
    Task<OpenCodePluginStatus> GetStatusAsync(CliInstallStatus cliStatus, CancellationToken cancellationToken = default);
    Task<OpenCodePluginInstallResult> InstallAsync(CancellationToken cancellationToken = default);
    Task<OpenCodePluginInstallResult> UninstallAsync(CancellationToken cancellationToken = default);
}
