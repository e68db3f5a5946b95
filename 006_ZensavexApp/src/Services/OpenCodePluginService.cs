namespace Zensavex.App.Services;

using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Application.Services;

/// <summary>
/// Installs and removes Zensavex's OpenCode status plugin: a copy of the embedded
/// <c>zensavex-status.js</c> written into OpenCode's <c>plugin/</c> directory
/// (an existing copy under <c>plugins/</c> is found and updated in place).
/// An installed file is current when it matches the embedded text, line
/// endings aside.
/// </summary>
public sealed class OpenCodePluginService : IOpenCodePluginService
{
    /// <summary>The installed plugin's filename.</summary>
    internal const string PluginFileName = "zensavex-status.js";

    internal const string EmbeddedResourceName = "Zensavex.App.opencode.zensavex-status.js";

    private const string MissingOpenCodeMessage =
        "Couldn't find the 'opencode' CLI. Install OpenCode first, then try again.";

    private readonly ICliInstaller _cliInstaller;
    private readonly Func<string?> _locateOpenCode;
    private readonly string _configDirectory;

    public OpenCodePluginService(ICliInstaller cliInstaller)
        : this(cliInstaller, LocateOpenCode, OpenCodePaths.ConfigDirectory())
    {
    }

    internal OpenCodePluginService(ICliInstaller cliInstaller, Func<string?> locateOpenCode, string configDirectory)
    {
        _cliInstaller = cliInstaller;
        _locateOpenCode = locateOpenCode;
        _configDirectory = configDirectory;
    }

    public Task<OpenCodePluginStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(ReadStatus(IsZensavexCliOnPath()));

    public Task<OpenCodePluginStatus> GetStatusAsync(CliInstallStatus cliStatus, CancellationToken cancellationToken = default)
        => Task.FromResult(ReadStatus(cliStatus.OnPath));

    private OpenCodePluginStatus ReadStatus(bool zensavexOnPath)
    {
        var cliPath = SafeLocateOpenCode();
        var installed = FindInstalledPlugin();
        // Freshness is only read for a file that exists; a missing plugin is reported as not
        // current.
        var isCurrent = installed != null && IsCurrent(installed);
        return new OpenCodePluginStatus(
            IsInstalled: cliPath != null,
            CliPath: cliPath,
            PluginInstalled: installed != null,
            PluginIsCurrent: isCurrent,
            PluginPath: installed ?? DefaultPluginPath,
            ZensavexCliOnPath: zensavexOnPath,
            ShippedPluginVersion: ShippedPluginVersion.Value);
    }

    public async Task<OpenCodePluginInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        if (SafeLocateOpenCode() == null)
            return new OpenCodePluginInstallResult(false, MissingOpenCodeMessage);

        try
        {
            // Updates rewrite the plugin where it already is; the default
            // plugin/ path is the fallback.
            var existing = FindInstalledPlugin();
            // FindInstalledPlugin checks plugin/ before plugins/, so if both exist only the
            // plugin/ copy is rewritten.
            var target = existing ?? DefaultPluginPath;
            // Rewriting a file that is already current still reports "Installed", not "Updated".
            var updated = existing != null && !IsCurrent(existing);
            await AtomicFile.WriteAllTextAsync(target, EmbeddedPluginText(), cancellationToken);

            var verb = updated ? "Updated" : "Installed";
            return new OpenCodePluginInstallResult(
                true,
                $"{verb} the zensavex-status plugin at {target}. It applies to new OpenCode sessions.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new OpenCodePluginInstallResult(false, ex.Message);
        }
    }

    public Task<OpenCodePluginInstallResult> UninstallAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var removed = false;
            // Both candidate locations are deleted, so a copy left in either folder is removed.
            foreach (var path in CandidatePaths())
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    removed = true;
                }
            }

            return Task.FromResult(new OpenCodePluginInstallResult(
                true,
                removed ? "Removed the zensavex-status plugin." : "The zensavex-status plugin wasn't installed."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Task.FromResult(new OpenCodePluginInstallResult(false, ex.Message));
        }
    }

    /// <summary>The shipped plugin text — what installation writes and what freshness compares against.</summary>
    internal static string EmbeddedPluginText()
    {
        using var stream = typeof(OpenCodePluginService).Assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{EmbeddedResourceName}' is missing; check the EmbeddedResource item in Zensavex.App.csproj.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private string DefaultPluginPath =>
        Path.Combine(_configDirectory, "plugin", PluginFileName);

    private IEnumerable<string> CandidatePaths()
    {
        yield return DefaultPluginPath;
        yield return Path.Combine(_configDirectory, "plugins", PluginFileName);
    }

    private string? FindInstalledPlugin()
    {
        foreach (var path in CandidatePaths())
            if (File.Exists(path))
                return path;

        return null;
    }

    private static bool IsCurrent(string installedPath)
    {
        try
        {
            // Only CRLF is folded to LF, so a checkout with CRLF endings still counts as current;
            // any other difference, including trailing whitespace, reads as stale.
            return NormalizeLineEndings(File.ReadAllText(installedPath)) ==
                   NormalizeLineEndings(EmbeddedPluginText());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string NormalizeLineEndings(string text)
        => text.Replace("\r\n", "\n");

    private bool IsZensavexCliOnPath()
    {
        try
        {
            return _cliInstaller.GetStatus().OnPath;
        }
        catch
        {
            // A CLI probe that can't run reads as "not installed" rather than
            // taking down the settings screen's refresh.
            return false;
        }
    }

    private string? SafeLocateOpenCode()
    {
        try
        {
            return _locateOpenCode();
        }
        catch
        {
            return null;
        }
    }

    private static string? LocateOpenCode()
        => AgentCliLocator.Locate("opencode");

    /// <summary>
    /// The version the shipped plugin stamps, or null when the resource can't be
    /// read or holds no version. Lazy, so the manifest read and the regex run
    /// once, not on every refresh.
    /// </summary>
    internal static readonly Lazy<string?> ShippedPluginVersion = new(() =>
    {
        try
        {
            // Takes the first PLUGIN_VERSION = "..." assignment in the shipped text; the captured
            // group excludes the quotes.
            var match = Regex.Match(EmbeddedPluginText(), @"\bPLUGIN_VERSION\s*=\s*""([^""]+)""");
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (InvalidOperationException)
        {
            // A missing resource is a build/test-layout problem; the install
            // and freshness paths already fail loud on it, so the banner must
            // not turn each refresh into a throw.
            return null;
        }
    });
}
