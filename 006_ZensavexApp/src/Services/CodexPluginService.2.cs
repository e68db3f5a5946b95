/*
 * Drives the codex CLI as a child process to report on, install and remove the bundled status
 * plugin. GetStatusAsync is a read-only probe of `plugin list --json`. InstallAsync and
 * UninstallAsync hold the AgentConfigGate for the Codex key around their core steps. An install
 * writes the bundle to disk, inspects the marketplace of the same name, then removes and re-adds
 * it as needed from the bundle's parent directory. It then adds the plugin and judges the outcome
 * from a second listing before looking at exit codes. Static JSON helpers accept several listing
 * shapes and classify marketplace sources against the bundle's root.
 */
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// Installs, removes and inspects Zensavex's bundled Codex lifecycle plugin
/// through the codex CLI's plugin and marketplace commands.
///
/// Before adding the bundled marketplace, Zensavex inspects any marketplace
/// already configured under the same name. One whose source can't be
/// classified is reported rather than removed, so a user's own marketplace
/// isn't replaced.
public sealed class CodexPluginService : ICodexPluginService
{
    internal const string MarketplaceName = "zensavex";
    /// <summary>
    /// Plugin and marketplace name joined by "@"; object entries can also match by "name"
    /// "zensavex-status" plus "marketplaceName" equal to MarketplaceName.
    /// </summary>
    internal const string PluginId = "zensavex-status@zensavex";
    /// <summary>
    /// Compared through Version.TryParse with what the listing reports; a parsable lower version
    /// makes status inconsistent and fails an install.
    /// </summary>
    internal const string ShippedPluginVersion = "0.2.0";
    /// <summary>
    /// Applied by the runner to every CLI invocation this class makes.
    /// </summary>
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromMinutes(2);
    private readonly ICliInstaller _cliInstaller;
    private readonly Func<string?> _locateCodex;
    private readonly ICodexCommandRunner _runner;
    private readonly string _codexRoot;

    public CodexPluginService(ICliInstaller cliInstaller)
        : this(
            cliInstaller,
            LocateCodex,
            new CodexCommandRunner(),
            BundledAgentPlugins.CodexRoot)
    {
    }

    /// <summary>
    /// Init-only and defaults to AgentConfigGate.Shared; install and uninstall both enter it under
    /// the same Codex key.
    /// </summary>
    internal AgentConfigGate Gate { get; init; } = AgentConfigGate.Shared;

    internal CodexPluginService(
        ICliInstaller cliInstaller,
        Func<string?> locateCodex,
        ICodexCommandRunner runner,
        string codexRoot)
    {
        _cliInstaller = cliInstaller;
        _locateCodex = locateCodex;
        _runner = runner;
        // Normalized to a full path because the marketplace source is classified against it and
        // both derived path properties below are computed from it.
        _codexRoot = Path.GetFullPath(codexRoot);
    }

    /// <summary>
    /// Trimming the trailing separator matters: for "/a/b/codex/" the working directory becomes
    /// "/a/b" and MarketplaceArgument "./codex", while untrimmed the file name would be empty.
    /// </summary>
    private string MarketplaceWorkingDirectory =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(_codexRoot))!;

    /// The relative source Codex is asked to add, resolved against
    /// MarketplaceWorkingDirectory.
    internal string MarketplaceArgument =>
        "./" + Path.GetFileName(Path.TrimEndingDirectorySeparator(_codexRoot));

    public async Task<CodexPluginStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // Without a codex executable, status still reports whether the app's own CLI is on PATH.
        var codex = SafeLocateCodex();
        var zensavexOnPath = IsZensavexCliOnPath();
        if (codex is null)
        {
            return new CodexPluginStatus(
                false, null, false, zensavexOnPath, null, false,
                ShippedPluginVersion, PluginMarketplaceOrigin.Absent);
        }

        var isInstalled = false;
        InstalledZensavexPlugin? installedPlugin = null;
        try
        {
            // A nonzero exit leaves the plugin reported as not installed, with no version and an
            // Absent origin.
            var result = await RunAsync(
                codex,
                cancellationToken,
                "plugin",
                "list",
                "--json").ConfigureAwait(false);
            if (result.ExitCode == 0)
            {
                isInstalled = IsZensavexPluginInstalled(result.StdOut);
                if (isInstalled)
                {
                    installedPlugin =
                        TryReadInstalledZensavexPlugin(result.StdOut) ??
                        // The listing reported it installed, so it is. It just
                        // reports no version or source to judge either by.
                        new InstalledZensavexPlugin(null, null, null);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The plugin probe is read-only. Its failure should not prevent
            // the CLI and enabled-status display from rendering.
        }

        var version = installedPlugin?.Version;
        // An installed entry with neither a source type nor a source gives Absent rather than
        // Ambiguous.
        var origin = installedPlugin is null ? PluginMarketplaceOrigin.Absent : OriginOf(installedPlugin);
        // Inconsistent means installed but either older than shipped, or recorded from a non-Zensavex
        // source. An unparseable version or an Absent origin does not count.
        var inconsistent =
            installedPlugin is not null &&
            (IsOlderThanShipped(version) ||
             origin == PluginMarketplaceOrigin.Other);
        return new CodexPluginStatus(
            true,
            codex,
            isInstalled,
            zensavexOnPath,
            version,
            inconsistent,
            ShippedPluginVersion,
            origin);
    }

    public async Task<CodexPluginInstallResult> InstallAsync(
        CancellationToken cancellationToken = default)
    {
        // The gate is held for the whole install and released when the handle is disposed.
        using var _ = await Gate
            .EnterAsync(AgentConfigGate.CodexKey(), cancellationToken)
            .ConfigureAwait(false);
        return await InstallCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<CodexPluginInstallResult> InstallCoreAsync(
        CancellationToken cancellationToken)
    {
        var codex = SafeLocateCodex();
        if (codex is null)
        {
            return new CodexPluginInstallResult(
                false,
                "Couldn't find the 'codex' CLI. Install or update Codex first, "
                + "then try again.");
        }

        try
        {
            // The bundle is written before any marketplace change, so a write failure returns with
            // the CLI's configuration untouched.
            var writeResult = BundledAgentPlugins.EnsureWritten(_codexRoot, "codex");
            if (writeResult.Error is not null)
            {
                return new CodexPluginInstallResult(
                    false,
                    "Couldn't write the plugin bundled with Zensavex to "
                    + _codexRoot + ". " + writeResult.Error);
            }

            // Inspect the configured marketplace of the same name first: one
            // whose source can't be classified is reported rather than removed.
            var marketplaceList = await RunAsync(
                codex,
                cancellationToken,
                "plugin",
                "marketplace",
                "list",
                "--json").ConfigureAwait(false);
            if (marketplaceList.ExitCode != 0)
            {
                // Failure appends the first non-blank line of stderr, else of stdout.
                return Failure("Couldn't inspect configured Codex marketplaces.", marketplaceList);
            }
            PluginMarketplaceOrigin originType;
            if (!TryInspectZensavexMarketplace(
                marketplaceList.StdOut,
                _codexRoot,
                origin: out originType,
                configuredSource: out var source))
            {
                return new CodexPluginInstallResult(
                    false,
                    "Codex returned an invalid marketplace list. No changes were made.");
            }
            // Ambiguous covers an unrecognised source type, a missing source object and several
            // entries with this name; none of these are removed.
            if (originType == PluginMarketplaceOrigin.Ambiguous)
            {
                var shown = string.IsNullOrWhiteSpace(source)
                    ? "an unknown source"
                    : "'" + source + "'";
                return new CodexPluginInstallResult(
                    false,
                    $"A Codex marketplace named '{MarketplaceName}' is already configured from {shown}. " +
                    $"Zensavex won't replace it: run `codex plugin marketplace remove {MarketplaceName}`, then Install again.");
            }

            // Only legacy Zensavex and Other sources are removed. Ambiguous returned above, and
            // Bundled needs no change.
            if (originType is PluginMarketplaceOrigin.ZensavexLegacy or PluginMarketplaceOrigin.Other)
            {
                // The existing same-named marketplace has to go before the bundled one can be
                // added under that name.
                var previous = await RunAsync(
                    codex,
                    cancellationToken,
                    "plugin",
                    "marketplace",
                    "remove",
                    MarketplaceName,
                    "--json").ConfigureAwait(false);
                if (previous.ExitCode != 0)
                {
                    return Failure("Couldn't remove the old zensavex Codex marketplace.", previous);
                }
            }

            // Absent, legacy and Other all need the add; only Bundled is already in place.
            if (originType != PluginMarketplaceOrigin.Bundled)
            {
                // Run from the bundle's parent directory so the relative "./name" argument
                // resolves to the bundle root.
                var marketplace = await RunInAsync(
                    codex,
                    MarketplaceWorkingDirectory,
                    cancellationToken,
                    "plugin",
                    "marketplace",
                    "add",
                    MarketplaceArgument,
                    "--json").ConfigureAwait(false);
                if (marketplace.ExitCode != 0)
                {
                    // The message tells the user whether an old marketplace was already removed,
                    // since in that case none is left configured.
                    return Failure(
                        originType == PluginMarketplaceOrigin.Absent
                            ? "Couldn't add the zensavex Codex marketplace bundled with Zensavex."
                            : "Removed the old zensavex Codex marketplace but couldn't add the one bundled with Zensavex. " +
                              "Install the plugin again from Settings > Agents.",
                        marketplace);
                }
            }

            // This exit code is looked at only after the listing, so a failed add with the plugin
            // still listed ends in the listing's verdict.
            var install = await RunAsync(
                codex,
                cancellationToken,
                "plugin",
                "add",
                PluginId,
                "--json").ConfigureAwait(false);

            var check = await RunAsync(
                codex,
                cancellationToken,
                "plugin",
                "list",
                "--json").ConfigureAwait(false);
            // The second listing decides first; exit codes are consulted only when the plugin
            // isn't listed.
            if (check.ExitCode == 0 && IsZensavexPluginInstalled(check.StdOut))
            {
                // A listing that names the plugin only as a string has no details, so a blank
                // record stands in and its origin is Absent.
                var listed = TryReadInstalledZensavexPlugin(check.StdOut) ??
                    new InstalledZensavexPlugin(null, null, null);
                var installedOrigin = OriginOf(listed);
                // An older listed version fails the install even though Codex reports it
                // installed.
                if (IsOlderThanShipped(listed.Version))
                {
                    return new CodexPluginInstallResult(
                        false,
                        $"Codex still lists zensavex-status {listed.Version}, not " +
                        $"{ShippedPluginVersion}. Try again.");
                }

                // The version alone doesn't prove the installed copy is the
                // bundled one, so its recorded source is checked as well.
                if (installedOrigin is not (PluginMarketplaceOrigin.Absent or PluginMarketplaceOrigin.Bundled))
                {
                    return new CodexPluginInstallResult(
                        false,
                        "Codex lists zensavex-status from '" +
                        listed.MarketplaceSource +
                        "', not the copy bundled with Zensavex.");
                }

                // A switch happened when a legacy or Other marketplace was removed above; the
                // message then also points the user to /hooks.
                var switchedSource =
                    originType is PluginMarketplaceOrigin.ZensavexLegacy or PluginMarketplaceOrigin.Other;
                return new CodexPluginInstallResult(
                    true,
                    switchedSource
                        ? "Switched the zensavex-status plugin to the copy bundled with Zensavex (v"
                          + (listed.Version ?? ShippedPluginVersion)
                          + "). It applies to new Codex sessions; if its status doesn't show, review the hooks in /hooks."
                        : "The zensavex-status plugin (v"
                          + (listed.Version ?? ShippedPluginVersion)
                          + ") is installed. It applies to new Codex sessions.");
            }

            // Only reached when the plugin isn't listed: the install's failure is reported first,
            // then the listing's, then a generic mismatch.
            if (install.ExitCode != 0)
            {
                return Failure("Codex plugin install failed.", install);
            }

            if (check.ExitCode != 0)
            {
                return Failure(
                    "Codex couldn't verify the plugin installation.",
                    check);
            }

            return new CodexPluginInstallResult(
                false,
                "The install reported success, but Codex doesn't list "
                + "zensavex-status as installed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception becomes a failed result carrying its message; cancellation still
            // propagates to the caller.
            return new CodexPluginInstallResult(false, ex.Message);
        }
    }

    public async Task<CodexPluginInstallResult> UninstallAsync(
        CancellationToken cancellationToken = default)
    {
        using var _ = await Gate
            .EnterAsync(AgentConfigGate.CodexKey(), cancellationToken)
            .ConfigureAwait(false);
        return await UninstallCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<CodexPluginInstallResult> UninstallCoreAsync(
        CancellationToken cancellationToken)
    {
        var codex = SafeLocateCodex();
        if (codex is null)
        {
            return new CodexPluginInstallResult(
                false, "Couldn't find the 'codex' CLI.");
        }

        try
        {
            // The removal's exit code is checked only after the listing, so a failed remove still
            // counts as success when the plugin no longer appears.
            var result = await RunAsync(
                codex,
                cancellationToken,
                "plugin",
                "remove",
                PluginId,
                "--json").ConfigureAwait(false);
            var check = await RunAsync(
                codex,
                cancellationToken,
                "plugin",
                "list",
                "--json").ConfigureAwait(false);
            if (check.ExitCode == 0 &&
                !IsZensavexPluginInstalled(check.StdOut))
            {
                return new CodexPluginInstallResult(
                    true, "Removed the zensavex-status plugin.");
            }
            if (result.ExitCode != 0)
            {
                return Failure("Codex plugin removal failed.", result);
            }
            if (check.ExitCode != 0)
            {
                return Failure(
                    "Codex couldn't verify the plugin removal.", check);
            }

            return new CodexPluginInstallResult(
                false,
                "The removal reported success, but Codex still lists "
                + "zensavex-status as installed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CodexPluginInstallResult(false, ex.Message);
        }
    }

    /// Parses Codex's plugin list rather than trusting a name-like field.
    /// Accepts a bare array of entries, or an object holding them in an
    /// "installed" or "plugins" array.
    internal static bool IsZensavexPluginInstalled(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                return ContainsInstalledPlugin(root);
            }

            if (root.ValueKind != JsonValueKind.Object) return false;
            // When both arrays are present, "installed" wins; an "installed" that isn't an array
            // falls through to "plugins".
            if (root.TryGetProperty("installed", out var installed) &&
                installed.ValueKind == JsonValueKind.Array)
            {
                return ContainsInstalledPlugin(installed);
            }

            return root.TryGetProperty("plugins", out var plugins) &&
                plugins.ValueKind == JsonValueKind.Array &&
                ContainsInstalledPlugin(plugins);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool ContainsInstalledPlugin(JsonElement plugins)
    {
        foreach (var plugin in plugins.EnumerateArray())
        {
            // A string entry matches only the exact full plugin id.
            if (plugin.ValueKind == JsonValueKind.String)
            {
                if (string.Equals(
                    plugin.GetString(), PluginId, StringComparison.Ordinal))
                {
                    return true;
                }
                continue;
            }

            // Object entries match by plugin id, or by name together with
            // marketplace name; an explicit false installed or enabled flag
            // rules the entry out.
            if (plugin.ValueKind != JsonValueKind.Object ||
                HasExplicitFalse(plugin, "installed") ||
                HasExplicitFalse(plugin, "enabled"))
                continue;
            // A matching pluginId suffices, whatever name or marketplaceName the entry carries.
            var pluginId = TryGetString(plugin, "pluginId");
            if (pluginId is not null &&
                string.Equals(pluginId, PluginId, StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(
                TryGetString(plugin, "name"),
                "zensavex-status",
                StringComparison.Ordinal) &&
                string.Equals(
                    TryGetString(plugin, "marketplaceName"),
                    MarketplaceName,
                    StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static string? TryGetString(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    // True only for a present boolean property whose value is false.
    private static bool HasExplicitFalse(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False &&
        !value.GetBoolean();

    /// Finds Zensavex's installed entry in the same JSON shapes
    /// IsZensavexPluginInstalled accepts, and pulls out what that copy reports
    /// about itself. A plain id string carries neither version nor source.
    internal static InstalledZensavexPlugin? TryReadInstalledZensavexPlugin(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (InstalledCollection(document.RootElement) is not { } plugins)
                return null;
            // Returns the first matching object entry, so a later duplicate is never read.
            foreach (var plugin in plugins.EnumerateArray())
            {
                // String entries are skipped here, since they carry no version or source.
                // IsZensavexPluginInstalled can therefore be true while this returns null.
                if (plugin.ValueKind != JsonValueKind.Object ||
                    HasExplicitFalse(plugin, "installed") ||
                    HasExplicitFalse(plugin, "enabled"))
                {
                    continue;
                }
                var isZensavex =
                    string.Equals(
                        TryGetString(plugin, "pluginId"),
                        PluginId,
                        StringComparison.Ordinal) ||
                    (string.Equals(
                        TryGetString(plugin, "name"),
                        "zensavex-status",
                        StringComparison.Ordinal) &&
                     string.Equals(
                        TryGetString(plugin, "marketplaceName"),
                        MarketplaceName,
                        StringComparison.Ordinal));
                if (!isZensavex) continue;
                // Version and source are each optional.
                string? sourceType = null, source = null;
                // A marketplaceSource that is missing or not an object leaves both source fields
                // null, which OriginOf treats as Absent.
                if (plugin.TryGetProperty("marketplaceSource", out var src) &&
                    src.ValueKind == JsonValueKind.Object)
                {
                    sourceType = TryGetString(src, "sourceType");
                    source = TryGetString(src, "source");
                }
                return new InstalledZensavexPlugin(
                    TryGetString(plugin, "version"), sourceType, source);
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// The same container resolution IsZensavexPluginInstalled applies.
    private static JsonElement? InstalledCollection(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root;
        }
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (root.TryGetProperty("installed", out var installed) &&
            installed.ValueKind == JsonValueKind.Array)
        {
            return installed;
        }
        if (root.TryGetProperty("plugins", out var plugins) &&
            plugins.ValueKind == JsonValueKind.Array)
        {
            return plugins;
        }
        return null;
    }

    /// <summary>
    /// False when either version fails to parse, so a null version is never older. Version compares
    /// unset parts as -1, so "0.2" counts as older than "0.2.0", while "0.2.0" itself does not.
    /// </summary>
    internal static bool IsOlderThanShipped(string? installedVersion) =>
        Version.TryParse(installedVersion, out var installed) &&
        Version.TryParse(ShippedPluginVersion, out var shipped) &&
        installed < shipped;

    /// <summary>
    /// Absent only when both fields are missing; a source without a type is classified and so comes
    /// out Ambiguous.
    /// </summary>
    private PluginMarketplaceOrigin OriginOf(InstalledZensavexPlugin plugin) =>
        plugin.MarketplaceSourceType is null && plugin.MarketplaceSource is null
            ? PluginMarketplaceOrigin.Absent
            : ClassifyMarketplaceSource(
                plugin.MarketplaceSourceType,
                plugin.MarketplaceSource,
                _codexRoot);

    /// <summary>
    /// Any source type other than "local" or "git", including null, is Ambiguous.
    /// </summary>
    internal static PluginMarketplaceOrigin ClassifyMarketplaceSource(
        string? sourceType,
        string? source,
        string bundledRoot) =>
        sourceType switch
        {
            "local" => PluginMarketplaceSources.ClassifyDirectory(source, bundledRoot, "codex"),
            "git" => PluginMarketplaceSources.ClassifyGitUrl(source),
            _ => PluginMarketplaceOrigin.Ambiguous,
        };

    /// Finds the marketplace named MarketplaceName in Codex's marketplace list
    /// and classifies its source. Returns false only when the list can't be
    /// read; no matching entry leaves the origin Absent.
    internal static bool TryInspectZensavexMarketplace(
        string json,
        string bundledRoot,
        out PluginMarketplaceOrigin origin,
        out string? configuredSource)
    {
        // Both outputs are set before parsing so every return leaves them defined.
        origin = PluginMarketplaceOrigin.Absent;
        configuredSource = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            JsonElement marketplaces;
            if (root.ValueKind == JsonValueKind.Array)
            {
                marketplaces = root;
            }
            else if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("marketplaces", out var listed) &&
                listed.ValueKind == JsonValueKind.Array)
            {
                marketplaces = listed;
            }
            else
            {
                return false;
            }

            var matches = 0;
            foreach (var entry in marketplaces.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object ||
                    !string.Equals(
                        TryGetString(entry, "name"),
                        MarketplaceName,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                matches++;
                if (matches > 1)
                {
                    origin = PluginMarketplaceOrigin.Ambiguous;
                    configuredSource = "multiple configured sources";
                    return true;
                }

                // An entry without a source object gives Ambiguous with a null source, which the
                // install message shows as an unknown source.
                if (!entry.TryGetProperty("marketplaceSource", out var src) ||
                    src.ValueKind != JsonValueKind.Object)
                {
                    origin = PluginMarketplaceOrigin.Ambiguous;
                    return true;
                }

                configuredSource = TryGetString(src, "source");
                origin = ClassifyMarketplaceSource(
                    TryGetString(src, "sourceType"),
                    configuredSource,
                    bundledRoot);
            }
            // With no matching entry the origin stays Absent and the list still counts as read.
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private Task<CodexCommandResult> RunAsync(
        string codexPath, CancellationToken cancellationToken,
        params string[] arguments) =>
        RunInAsync(codexPath, null, cancellationToken, arguments);

    /// <summary>
    /// Every run gets the installer's augmented PATH and the two-minute timeout; RunAsync passes no
    /// working directory.
    /// </summary>
    private Task<CodexCommandResult> RunInAsync(
        string codexPath, string? workingDirectory, CancellationToken cancellationToken,
        params string[] arguments) =>
        _runner.RunAsync(
            codexPath,
            CliInstaller.BuildAugmentedPath(),
            ProcessTimeout,
            arguments,
            workingDirectory,
            cancellationToken);

    /// <summary>
    /// Any exception from locating the executable is treated as not found.
    /// </summary>
    private string? SafeLocateCodex()
    {
        try
        {
            return _locateCodex();
        }
        catch
        {
            return null;
        }
    }

    private bool IsZensavexCliOnPath()
    {
        try
        {
            // A status lookup that throws reports the CLI as not on PATH.
            return _cliInstaller.GetStatus().OnPath;
        }
        catch
        {
            return false;
        }
    }

    private static string? LocateCodex() => AgentCliLocator.Locate("codex");

    private static CodexPluginInstallResult Failure(
        string prefix, CodexCommandResult result) =>
        new(false, prefix + " " + FirstLine(result.StdErr, result.StdOut));

    /// <summary>
    /// Takes the first non-blank candidate in order, so stderr beats stdout. For stderr "\n error:
    /// x\nmore" the result is "error: x"; if every candidate is blank, a fixed hint is returned.
    /// </summary>
    private static string FirstLine(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var line = candidate?.Trim();
            if (!string.IsNullOrEmpty(line))
            {
                return line.Split(
                    '\n',
                    StringSplitOptions.RemoveEmptyEntries)[0].Trim();
            }
        }

        return "See Codex for details.";
    }
}

/// What plugin/list reports about Zensavex's installed copy itself.
internal sealed record InstalledZensavexPlugin(
    string? Version,
    string? MarketplaceSourceType,
    string? MarketplaceSource);
