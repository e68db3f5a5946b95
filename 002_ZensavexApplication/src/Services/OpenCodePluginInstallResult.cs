/*
 * Holds whether a plugin install succeeded, plus a message about it.
 */
namespace Zensavex.Application.Services;

public sealed record OpenCodePluginInstallResult(bool Success, string Message);
