/*
 * Defines the contract for checking, reading the marketplace for, installing and uninstalling a
 * Codex plugin, plus the records those calls return. Two members have default bodies: the status
 * overload taking a CLI status calls the plain overload, and the marketplace read returns a Failed
 * probe.
 */
using Zensavex.Application.Services;

namespace Zensavex.Application.Services;

// Check plan: zensavex-codex-plugin-update-awareness — surfaces Codex marketplace drift without guessing Codex's internal
// cache version. Callers can supply a prechecked CLI status to keep cheap UI paths from launching a second --version probe.
public interface ICodexPluginService
{
    Task<CodexPluginStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The default ignores cliStatus, so an implementation that doesn't override it still runs its
    /// own full check.
    /// </summary>
    Task<CodexPluginStatus> GetStatusAsync(CliInstallStatus cliStatus, CancellationToken cancellationToken = default) =>
        GetStatusAsync(cancellationToken);

    /// <summary>
    /// Returns an already completed probe with a Missing origin and no configured source, rather
    /// than throwing.
    /// </summary>
    Task<CodexMarketplaceProbe> GetMarketplaceAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new CodexMarketplaceProbe(
            CodexMarketplaceProbeOutcome.Failed,
            PluginMarketplaceOrigin.Missing,
            null,
            "This implementation cannot read Codex marketplaces."));

    Task<CodexPluginInstallResult> InstallAsync(CancellationToken cancellationToken = default);

    Task<CodexPluginInstallResult> UninstallAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Only the first four fields are required.
/// </summary>
public sealed record CodexPluginStatus(
    bool CodexCliFound,
    string CodexCliPath,
    bool PluginInstalled,
    bool ZensavexCliOnPath,
    string? InstalledVersion = null,
    bool UpdateAvailable = false,
    string ShippedVersion = "",
    PluginMarketplaceOrigin Origin = PluginMarketplaceOrigin.Missing,
    bool PluginCheckFailed = false,
    string? CheckFailure = null,
    bool PluginsUnsupported = false);

public sealed record CodexPluginInstallResult(
    bool Success,
    string Message);

public sealed record CodexMarketplaceProbe(
    CodexMarketplaceProbeOutcome Outcome,
    PluginMarketplaceOrigin Origin,
    string? ConfiguredSource,
    string? Failure);
