using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Production implementation of <see cref="IOpenCodePluginService"/>: keeps the
/// Zensavex status plugin in the OpenCode configuration directory in sync with the
/// copy embedded in this binary.
///
/// Where the plugin lives
/// ──────────────────────
/// The plugin is written as <c>zensavex-status.js</c> into the <c>plugin/</c>
/// folder of the OpenCode configuration directory; an existing copy in the
/// plural <c>plugins/</c> folder is recognised too.
///
/// Install writes the embedded bytes over an existing copy, or to the default
/// location when there is none.
///
/// Uninstall removes the plugin file from every known location.
/// </summary>
public sealed class OpenCodePluginService : IOpenCodePluginService
{
    /// <summary>The filename OpenCode loads.</summary>
    internal const string PluginFileName = "zensavex-status.js";

    /// <summary>The embedded resource holding the plugin.</summary>
    internal const string EmbeddedResourceName = "Zensavex.App.opencode.zensavex-status.js";

    private const string MissingOpenCodeMessage =
        "Couldn't find the 'opencode' CLI. Install OpenCode first, then try again.";

    /// <summary>
    /// The PLUGIN_VERSION shipped in this build, read lazily from the embedded
    /// bytes on first access. Null when the plugin carries no PLUGIN_VERSION
    /// constant or the embedded resource is missing.
    /// </summary>
    internal static readonly Lazy<string?> ShippedPluginVersion = new(() =>
    {
        try
        {
            // Captures the first quoted value assigned to PLUGIN_VERSION, e.g. PLUGIN_VERSION =
            // "1.2" gives "1.2"; an empty quoted value does not match.
            var match = Regex.Match(
                EmbeddedPluginText(),
                @"\bPLUGIN_VERSION\s*=\s*""([^""]+)""");
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (InvalidOperationException)
        {
            // The embedded resource is missing — a build error, not a runtime one.
            return null;
        }
    });

    private readonly ICliInstaller _cliInstaller;
    private readonly Func<string?> _locateOpenCode;
    private readonly string _configDirectory;

    public OpenCodePluginService(ICliInstaller cliInstaller)
        : this(cliInstaller, LocateOpenCode, OpenCodePaths.ConfigDirectory())
    {
    }

    /// <summary>
    /// Internal test seam: a fake locator and an isolated config directory.
    /// </summary>
    internal OpenCodePluginService(ICliInstaller cliInstaller, Func<string?> locateOpenCode, string configDirectory)
    {
        _cliInstaller = cliInstaller;
        _locateOpenCode = locateOpenCode;
        _configDirectory = configDirectory;
    }

    public Task<OpenCodePluginStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var executable = SafeLocateOpenCode();
        var cliOnPath = IsZensavexCliOnPath();
        var installedPath = FindInstalledPlugin();
        // Reading the file is skipped when nothing is installed, and a read failure counts as not
        // current.
        var installedAndCurrent = installedPath is not null && IsCurrent(installedPath);

        return Task.FromResult(new OpenCodePluginStatus(
            executable is not null,
            executable,
            installedPath is not null,
            installedAndCurrent,
            installedPath ?? DefaultPluginPath,
            cliOnPath,
            ShippedPluginVersion.Value));
    }

    public async Task<OpenCodePluginInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        // Install refuses to write anything unless the opencode executable is found.
        if (SafeLocateOpenCode() is null)
        {
            return new OpenCodePluginInstallResult(false, MissingOpenCodeMessage);
        }

        try
        {
            // Wherever a copy already stands gets overwritten.
            var existing = FindInstalledPlugin();
            // An existing copy keeps its folder, singular or plural, so no second copy appears in
            // the other one.
            var path = existing ?? DefaultPluginPath;
            // Computed before the write, because afterwards the file always matches the embedded
            // text.
            var updated = existing is not null && !IsCurrent(existing);

            await AtomicFile.WriteAllTextAsync(path, EmbeddedPluginText(), cancellationToken);

            var verb = updated ? "Updated" : "Installed";
            return new OpenCodePluginInstallResult(true, $"{verb} the zensavex-status plugin at {path}. It applies to new OpenCode sessions.");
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
            // Every candidate is checked, so copies in both folders are all removed; a delete
            // failure stops the loop and earlier deletions stay done.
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

    /// <summary>The plugin bytes this release ships.</summary>
    internal static string EmbeddedPluginText()
    {
        var assembly = typeof(OpenCodePluginService).Assembly;
        using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{EmbeddedResourceName}' is missing; check the EmbeddedResource item in Zensavex.App.csproj.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>The default install location.</summary>
    private string DefaultPluginPath => Path.Combine(_configDirectory, "plugin", PluginFileName);

    /// <summary>
    /// Every place the plugin may exist, default location first. Both the
    /// singular and plural plugin directories are checked.
    /// </summary>
    private IEnumerable<string> CandidatePaths()
    {
        // The default comes first, so when both folders hold a copy, status and install act on the
        // singular one.
        yield return DefaultPluginPath;
        yield return Path.Combine(_configDirectory, "plugins", PluginFileName);
    }

    /// <summary>The existing install to act on, or null when there is none anywhere.</summary>
    private string? FindInstalledPlugin()
    {
        foreach (var path in CandidatePaths())
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// True when the text on disk is exactly what this release ships.
    /// Compared after line-ending normalisation so a CRLF copy still counts
    /// as current.
    /// </summary>
    private static bool IsCurrent(string installedPath)
    {
        try
        {
            // Only CRLF is normalised; any other difference, including a trailing newline, makes
            // the copy stale.
            return NormalizeLineEndings(File.ReadAllText(installedPath)) == NormalizeLineEndings(EmbeddedPluginText());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string NormalizeLineEndings(string text) => text.Replace("\r\n", "\n");

    private bool IsZensavexCliOnPath()
    {
        try
        {
            // Any failure from the installer reads as the CLI not being on the path.
            return _cliInstaller.GetStatus().OnPath;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A throw from the locator must read as "not installed", not crash the page.</summary>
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

    private static string? LocateOpenCode() => AgentCliLocator.Locate("opencode");
}
