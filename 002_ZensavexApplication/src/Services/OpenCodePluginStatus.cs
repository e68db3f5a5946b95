namespace Zensavex.Application.Services;

/// <summary>
/// Where the OpenCode CLI and Zensavex's OpenCode plugin stand: whether the CLI was found (and
/// where), whether the plugin is installed and current, and whether the <c>zensavex</c> CLI is on PATH.
/// </summary>
public sealed record OpenCodePluginStatus(
    bool IsInstalled,
    string? CliPath,
    bool PluginInstalled,
    bool PluginIsCurrent,
    string PluginPath,
    bool ZensavexCliOnPath,
    string ShippedPluginVersion);
