using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Installs Zensavex's bundled Codex plugin with the user's Codex CLI.
/// </summary>
/// <remarks>
/// <para>
/// Invokes the user's installed <c>codex</c> applications: <c>plugin marketplace
/// {add|remove|list} --json</c> and <c>plugin {add|remove|list} --json</c>. Zensavex asks Codex to
/// inspect each configured marketplace, replaces only a Zensavex marketplace it recognises as its
/// own, and never overwrites an unrelated source. Installation uses the explicit
/// marketplace-qualified plugin id. After every install attempt Zensavex reads Codex's authoritative
/// plugin inventory rather than treating a successful command as proof of installation.
/// </para>
/// <para>
/// This deliberately does not edit <c>config.toml</c>, cache directories, or Codex approval
/// state. Users may need to review the plugin hooks in <c>/hooks</c> according to their local
/// Codex approval policy.
/// </para>
/// </remarks>
public sealed class CodexPluginService : ICodexPluginService
{
    internal const string MarketplaceName = "zensavex";
    internal const string PluginId = "zensavex-status@zensavex";
    internal const string ShippedPluginVersion = "0.2.0";
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromMinutes(2);
    // A local inventory read for the Settings panel, not an install or upgrade — it has to come back.
    internal static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(15);

    private readonly ICliInstaller _cliInstaller;
    private readonly Func<string?> _locateCodex;
    private readonly ICodexCommandRunner _runner;
    private readonly string _codexRoot;

    /// <summary>
    /// Initializes a new instance with real process-launching dependencies and Zensavex's
    /// Codex plugin directory.
    /// </summary>
    /// <param name="cliInstaller">Provides OS-specific executable-discovery paths.</param>
    public CodexPluginService(ICliInstaller cliInstaller)
        : this(cliInstaller, LocateCodex, new CodexCommandRunner(), BundledAgentPlugins.CodexRoot)
    {
    }

    /// <summary>
    /// Serializes agent configuration changes across integrations.
    /// </summary>
    internal AgentConfigGate Gate { get; init; } = AgentConfigGate.Shared;

    /// <summary>
    /// Test seam that redirects Codex lookup, process execution, and plugin output to
    /// isolated doubles/directories.
    /// </summary>
    internal CodexPluginService(
        ICliInstaller cliInstaller,
        Func<string?> locateCodex,
        ICodexCommandRunner runner,
        string codexRoot)
    {
        _cliInstaller = cliInstaller;
        _locateCodex = locateCodex;
        _runner = runner;
        // The root is made absolute once so that later directory comparisons and the derived
        // working directory and selector do not depend on the current directory.
        _codexRoot = Path.GetFullPath(codexRoot);
    }

    /// <summary>
    /// Marketplace roots are added from the parent directory of Zensavex's Codex plugin root. Codex
    /// resolves this add operation's relative source from the process directory rather than as a
    /// root-relative marketplace source.
    /// </summary>
    private string MarketplaceWorkingDirectory =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(_codexRoot))!;

    /// <summary>
    /// The exact local selector Codex understands: the plugin root's directory name, relative to
    /// <see cref="MarketplaceWorkingDirectory"/>.
    /// </summary>
    internal string MarketplaceArgument =>
        "./" + Path.GetFileName(Path.TrimEndingDirectorySeparator(_codexRoot));

    /// <inheritdoc />
    public Task<CodexPluginStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => GetStatusCoreAsync(IsZensavexCliOnPath(), cancellationToken);

    /// <remarks>
    /// Reuses the caller's CLI-installation probe, which shells out synchronously to locate
    /// <c>zensavex</c> and must not be repeated on an already-loaded settings page.
    /// </remarks>
    /// <inheritdoc />
    public Task<CodexPluginStatus> GetStatusAsync(CliInstallStatus cliStatus, CancellationToken cancellationToken = default)
        => GetStatusCoreAsync(cliStatus.OnPath, cancellationToken);

    /// <summary>
    /// The zensavex-on-path flag is passed in so that this path never launches the CLI probe itself.
    /// </summary>
    private async Task<CodexPluginStatus> GetStatusCoreAsync(bool zensavexOnPath, CancellationToken cancellationToken)
    {
        var codex = SafeLocateCodex();
        InstalledZensavexPlugin? plugin = null;
        string? failure = null;
        // A binary that has no plugin subcommand at all is not Codex; that is reported as
        // unsupported rather than as a failed inventory read.
        Boolean unsupported = false;
        // With no codex binary found, the status reports CodexOnPath false and nothing else as
        // failed.
        if (codex != null)
        {
            try
            {
                var result = await RunInAsync(codex, null, StatusTimeout, cancellationToken, "plugin", "list", "--json");
                if (result.ExitCode == 0)
                {
                    // A legacy inventory can list the plugin as a bare id string, which has no
                    // version or source to read, so the fallback record keeps Installed true with
                    // a null version and an Absent origin.
                    if (IsZensavexPluginInstalled(result.StdOut))
                        plugin = TryReadInstalledZensavexPlugin(result.StdOut) ?? new InstalledZensavexPlugin(null, null, null);
                }
                else if (LacksPluginCommand(result))
                {
                    unsupported = true;
                }
                else
                {
                    // When stderr is empty, stdout is used for the reason, so a failure always
                    // carries some text.
                    failure = FirstLine(result.StdErr, result.StdOut);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is let through so the caller sees it; any other launch or read
                // error becomes an inventory failure shown in Settings.
                failure = ex.Message;
            }
        }

        // Origin is worked out only from the installed entry's own source fields; when the plugin
        // is not listed it is Absent.
        var origin = plugin == null ? PluginMarketplaceOrigin.Missing : OriginOf(plugin);
        return new CodexPluginStatus(
            CodexCliFound: codex != null,
            CodexCliPath: codex,
            PluginInstalled: plugin != null,
            ZensavexCliOnPath: zensavexOnPath,
            InstalledVersion: plugin?.Version,
            UpdateAvailable: plugin != null && (IsOlderThanShipped(plugin.Version) || origin == PluginMarketplaceOrigin.Dev),
            ShippedVersion: ShippedPluginVersion,
            Origin: origin,
            PluginCheckFailed: failure != null,
            CheckFailure: failure,
            PluginsUnsupported: unsupported);
    }

    /// <inheritdoc />
    public async Task<CodexMarketplaceProbe> GetMarketplaceAsync(CancellationToken cancellationToken = default)
    {
        var codex = SafeLocateCodex();
        if (codex == null)
            return Unable("Couldn't find the 'codex' CLI.");

        try
        {
            // Even a no-op `add` rewrites Codex's marketplace registration. Treat users' current
            // source configuration as observable data; this probe only lists it.
            var list = await RunInAsync(
                codex,
                null,
                StatusTimeout,
                cancellationToken,
                "plugin", "marketplace", "list", "--json");
            // A failed marketplace list comes back as Unable, not as Absent, so the caller does
            // not take it for "no marketplace".
            if (list.ExitCode != 0)
                return Unable(FirstLine(list.StdErr, list.StdOut));

            // Unparseable output is also Unable; this probe never changes Codex state.
            if (!TryInspectZensavexMarketplace(list.StdOut, _codexRoot, out var origin, out var source))
                return Unable("Codex returned an invalid marketplace list.");

            return new CodexMarketplaceProbe(
                CodexMarketplaceProbeOutcome.Read,
                origin,
                source,
                Failure: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Unable(ex.Message);
        }
    }

    /// <summary>
    /// True when <paramref name="result"/> is Codex telling Zensavex the subcommand isn't there at
    /// all, as opposed to being refused.
    /// </summary>
    /// <remarks>
    /// This is how a wrong binary announces itself: a tool named <c>codex</c> that is not Codex,
    /// given <c>plugin list --json</c>, exits 2 and reports an unrecognized subcommand or an
    /// unexpected <c>plugin</c> argument. That means there is no Codex here, which is not a reason
    /// to call the user's tool broken. A matching stderr message is required beyond the exit
    /// code, as the exit code is also 2 when clap refuses something Zensavex passed itself, and that
    /// still says Codex is present and misbehaving.
    /// </remarks>
    internal static bool LacksPluginCommand(CodexCommandResult result)
        => result.ExitCode == 2
            && (result.StdErr.Contains("unrecognized subcommand", StringComparison.OrdinalIgnoreCase)
                || result.StdErr.Contains("unexpected argument 'plugin'", StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    public async Task<CodexPluginInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        // The settings panel runs every per-agent install together off one button, so two of them
        // can reach here at once; the marketplace replacement below is a list followed by a remove,
        // and a second list would read the gap mid-swap.
        using var _ = await Gate.EnterAsync(AgentConfigGate.CodexKey(), cancellationToken);
        return await InstallCoreAsync(cancellationToken);
    }

    private async Task<CodexPluginInstallResult> InstallCoreAsync(CancellationToken cancellationToken)
    {
        var codex = SafeLocateCodex();
        if (codex is null)
            return new CodexPluginInstallResult(false,
                "Couldn't find the 'codex' CLI. Install or update Codex first, then try again.");

        try
        {
            // The bundled files are written before Codex is asked about marketplaces, so an add or
            // Self classification points at files that exist on disk.
            var written = BundledAgentPlugins.EnsureWritten(_codexRoot, "codex");
            if (written.Error != null)
                return new CodexPluginInstallResult(false,
                    "Couldn't write the plugin bundled with Zensavex to " + _codexRoot + ". " + written.Error);

            var list = await RunAsync(codex, cancellationToken, "plugin", "marketplace", "list", "--json");
            if (list.ExitCode != 0)
                return Failure("Couldn't inspect configured Codex marketplaces.", list);

            // A list Zensavex cannot parse stops the install before any remove, because without a
            // known origin Zensavex could remove a source it does not own.
            if (!TryInspectZensavexMarketplace(list.StdOut, _codexRoot, out var origin, out var configuredSource))
                return new CodexPluginInstallResult(false,
                    "Codex returned an invalid marketplace list. No changes were made.");

            // Zensavex owns its marketplace name, but never a source merely because the name is named
            // "zensavex". Only the two verified Zensavex sources may be replaced automatically; any other
            // source under this owned name is user or organization configuration.
            if (origin == PluginMarketplaceOrigin.Unknown)
            {
                // A blank source becomes readable text rather than an empty pair of quotes.
                var sourceDescription = string.IsNullOrWhiteSpace(configuredSource)
                    ? "an unknown source"
                    : "'" + configuredSource + "'";
                return new CodexPluginInstallResult(false,
                    $"A Codex marketplace named '{MarketplaceName}' is already configured from {sourceDescription}. " +
                    $"Zensavex won't replace it: run `codex plugin marketplace remove {MarketplaceName}`, then Install again.");
            }

            // `Self` is already the copy bundled with Zensavex; the other verified Zensavex origins are
            // removed because Codex's marketplace add command does not expose force/upgrade semantics.
            if (origin is PluginMarketplaceOrigin.Official or PluginMarketplaceOrigin.Dev)
            {
                var remove = await RunAsync(codex, cancellationToken,
                    "plugin", "marketplace", "remove", MarketplaceName, "--json");
                if (remove.ExitCode != 0)
                    return Failure("Couldn't remove the old zensavex Codex marketplace.", remove);
            }

            // Absent needs an add, and FromGitHub and Diverged need one after the remove above;
            // Self is skipped because its registration already points at the bundled copy.
            if (origin != PluginMarketplaceOrigin.Bundled)
            {
                var add = await RunInAsync(codex, MarketplaceWorkingDirectory, cancellationToken,
                    "plugin", "marketplace", "add", MarketplaceArgument, "--json");
                if (add.ExitCode != 0)
                    return Failure(origin == PluginMarketplaceOrigin.Missing
                            ? "Couldn't add the zensavex Codex marketplace bundled with Zensavex."
                            : "Removed the old zensavex Codex marketplace but couldn't add the one bundled with Zensavex. Install the plugin again from Settings > Agents.",
                        add);
            }

            // Codex's "already ..." messages are outcomes, not failures, so the exit code of the
            // plugin add is less reliable than the state it is meant to reach; Zensavex verifies the
            // target through the inventory instead.
            var install = await RunAsync(codex, cancellationToken, "plugin", "add", PluginId, "--json");

            // Verify the plugin Codex will actually load. This catches a command that
            // reports success but leaves the plugin absent, and a marketplace
            // source which exposes a root maintained outside Zensavex.
            var verified = await RunAsync(codex, cancellationToken, "plugin", "list", "--json");
            // Inventory state is checked before any exit code, so a plugin add that exits non-zero
            // but leaves the plugin listed still counts as installed.
            if (verified.ExitCode == 0 && IsZensavexPluginInstalled(verified.StdOut))
            {
                var installed = TryReadInstalledZensavexPlugin(verified.StdOut) ?? new InstalledZensavexPlugin(null, null, null);
                var resultOrigin = OriginOf(installed);

                // A version that does not parse is not counted as older here, so such an entry can
                // pass this check and be judged only by its source.
                if (IsOlderThanShipped(installed.Version))
                    return new CodexPluginInstallResult(false,
                        $"Codex still lists zensavex-status {installed.Version}, not {ShippedPluginVersion}. Try again.");
                // Absent is accepted because an entry with no source fields cannot be shown to
                // come from elsewhere.
                if (resultOrigin is not (PluginMarketplaceOrigin.Missing or PluginMarketplaceOrigin.Bundled))
                    return new CodexPluginInstallResult(false,
                        "Codex lists zensavex-status from '" + installed.MarketplaceSource + "', not the copy bundled with Zensavex.");

                return new CodexPluginInstallResult(true,
                    origin is PluginMarketplaceOrigin.Official or PluginMarketplaceOrigin.Dev
                        ? "Switched the zensavex-status plugin to the copy bundled with Zensavex (v" + (installed.Version ?? ShippedPluginVersion) + "). It applies to new Codex sessions; if its status doesn't show, review the hooks in /hooks."
                        : "The zensavex-status plugin (v" + (installed.Version ?? ShippedPluginVersion) + ") is installed. It applies to new Codex sessions.");
            }

            // These checks run only when the inventory does not show the plugin; the command's own
            // error is reported before the verification error because it is the likelier cause.
            if (install.ExitCode != 0)
                return Failure("Codex plugin install failed.", install);
            if (verified.ExitCode != 0)
                return Failure("Codex couldn't verify the plugin installation.", verified);

            return new CodexPluginInstallResult(false,
                "The install reported success, but Codex doesn't list zensavex-status as installed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CodexPluginInstallResult(false, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<CodexPluginInstallResult> UninstallAsync(CancellationToken cancellationToken = default)
    {
        // Same lock as `Install`, for the same reason.
        using var _ = await Gate.EnterAsync(AgentConfigGate.CodexKey(), cancellationToken);
        return await UninstallCoreAsync(cancellationToken);
    }

    private async Task<CodexPluginInstallResult> UninstallCoreAsync(CancellationToken cancellationToken)
    {
        var codex = SafeLocateCodex();
        if (codex is null)
            return new CodexPluginInstallResult(false, "Couldn't find the 'codex' CLI.");

        try
        {
            var remove = await RunAsync(codex, cancellationToken,
                "plugin", "remove", PluginId, "--json");
            var verified = await RunAsync(codex, cancellationToken, "plugin", "list", "--json");
            // A removal counts as done only when a successful inventory read no longer lists the
            // plugin, whatever exit code the remove command gave.
            if (verified.ExitCode == 0 && !IsZensavexPluginInstalled(verified.StdOut))
                return new CodexPluginInstallResult(true, "Removed the zensavex-status plugin.");

            // The remove error comes first here too, and a clean remove with a failed list is
            // still reported as a failure to verify.
            if (remove.ExitCode != 0)
                return Failure("Codex plugin removal failed.", remove);
            if (verified.ExitCode != 0)
                return Failure("Codex couldn't verify the plugin removal.", verified);

            return new CodexPluginInstallResult(false,
                "The removal reported success, but Codex still lists zensavex-status as installed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CodexPluginInstallResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Accepts three inventory shapes: a bare array, an object with "installed", or an object with
    /// "plugins". "installed" is checked first, and only when it is an array. Malformed JSON counts
    /// as not installed, never as an exception.
    /// </summary>
    internal static bool IsZensavexPluginInstalled(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
                return ContainsInstalledPlugin(root);
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            if (root.TryGetProperty("installed", out var installed)
                && installed.ValueKind == JsonValueKind.Array)
            {
                return ContainsInstalledPlugin(installed);
            }
            return root.TryGetProperty("plugins", out var plugins)
                   && plugins.ValueKind == JsonValueKind.Array
                   && ContainsInstalledPlugin(plugins);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recognizes Codex's plugin identity across current and legacy inventory schemas. Newer
    /// responses expose <c>installed</c> plus <c>enabled</c>; older list responses
    /// exposed the plugin identity as a string. Disabled/inactive entries are not installed.
    /// </summary>
    private static bool ContainsInstalledPlugin(JsonElement plugins)
    {
        // An entry matches by exact ordinal id, by pluginId, or by name plus marketplaceName;
        // matching is case-sensitive, so "Zensavex-status@zensavex" does not match.
        foreach (var plugin in plugins.EnumerateArray())
        {
            if (plugin.ValueKind == JsonValueKind.String)
            {
                if (string.Equals(plugin.GetString(), PluginId, StringComparison.Ordinal))
                    return true;
                continue;
            }
            if (plugin.ValueKind != JsonValueKind.Object
                || HasExplicitFalse(plugin, "installed")
                || HasExplicitFalse(plugin, "enabled"))
                continue;

            var id = TryGetString(plugin, "pluginId");
            // When pluginId is present it decides the match, and the name and marketplace fields
            // are ignored even if they would match.
            if (id != null)
            {
                if (string.Equals(id, PluginId, StringComparison.Ordinal))
                    return true;
                continue;
            }

            if (string.Equals(TryGetString(plugin, "name"), "zensavex-status", StringComparison.Ordinal)
                && string.Equals(TryGetString(plugin, "marketplaceName"), MarketplaceName, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only a JSON boolean false excludes an entry; a missing property, null, or the string "false"
    /// leaves it in.
    /// </summary>
    private static bool HasExplicitFalse(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var value)
           && value.ValueKind is JsonValueKind.False or JsonValueKind.True
           && !value.GetBoolean();

    /// <summary>
    /// Returns the first active Zensavex entry from the same collection IsZensavexPluginInstalled reads;
    /// string entries are skipped because they carry no version or source.
    /// </summary>
    internal static InstalledZensavexPlugin? TryReadInstalledZensavexPlugin(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var installed = InstalledCollection(document.RootElement);
            if (installed == null)
                return null;

            foreach (var plugin in installed.Value.EnumerateArray())
            {
                if (plugin.ValueKind != JsonValueKind.Object
                    || HasExplicitFalse(plugin, "installed")
                    || HasExplicitFalse(plugin, "enabled"))
                    continue;

                // New schema first, then the old marker-object schema.
                if (!string.Equals(TryGetString(plugin, "pluginId"), PluginId, StringComparison.Ordinal)
                    && !(string.Equals(TryGetString(plugin, "name"), "zensavex-status", StringComparison.Ordinal)
                         && string.Equals(TryGetString(plugin, "marketplaceName"), MarketplaceName, StringComparison.Ordinal)))
                    continue;

                // Both values stay null when marketplaceSource is absent or not an object, which
                // OriginOf then treats as Absent.
                string? sourceType = null, source = null;
                if (plugin.TryGetProperty("marketplaceSource", out var marketplaceSource)
                    && marketplaceSource.ValueKind == JsonValueKind.Object)
                {
                    sourceType = TryGetString(marketplaceSource, "sourceType");
                    source = TryGetString(marketplaceSource, "source");
                }

                return new InstalledZensavexPlugin(
                    Version: TryGetString(plugin, "version"),
                    MarketplaceSourceType: sourceType,
                    MarketplaceSource: source);
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same precedence as IsZensavexPluginInstalled, "installed" before "plugins", so the two
    /// readers agree on which list to look at.
    /// </summary>
    private static JsonElement? InstalledCollection(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
            return root;
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        if (root.TryGetProperty("installed", out var installed) && installed.ValueKind == JsonValueKind.Array)
            return installed;
        return root.TryGetProperty("plugins", out var plugins) && plugins.ValueKind == JsonValueKind.Array
            ? plugins
            : null;
    }

    /// <summary>
    /// True when the installed <paramref name="installedVersion"/> is a parseable version strictly
    /// below the shipped version. Unparseable versions are not. An unparseable version there
    /// would otherwise never satisfy the upgrade action, and the button would guarantee a failure
    /// the moment it was followed.
    /// </summary>
    internal static bool IsOlderThanShipped(string? installedVersion)
        => Version.TryParse(installedVersion, out var installed)
           && Version.TryParse(ShippedPluginVersion, out var shipped)
           && installed < shipped;

    /// <summary>
    /// Only when both source fields are null is the origin Absent; a type without a source still
    /// goes to classification.
    /// </summary>
    private PluginMarketplaceOrigin OriginOf(InstalledZensavexPlugin plugin)
        => plugin.MarketplaceSourceType != null || plugin.MarketplaceSource != null
            ? ClassifyMarketplaceSource(plugin.MarketplaceSourceType, plugin.MarketplaceSource, _codexRoot)
            : PluginMarketplaceOrigin.Missing;

    /// <summary>
    /// Only "local" and "git" can be recognised as Zensavex's; any other or missing source type is
    /// Unrelated, so Zensavex never replaces it.
    /// </summary>
    internal static PluginMarketplaceOrigin ClassifyMarketplaceSource(
        string? sourceType, string? source, string bundledRoot) => sourceType switch
        {
            "local" => PluginMarketplaceSources.ClassifyDirectory(source, bundledRoot, "codex"),
            "git" => PluginMarketplaceSources.ClassifyGitUrl(source),
            _ => PluginMarketplaceOrigin.Unknown,
        };

    /// <summary>
    /// Returns false only for empty or unparseable input, or a root with no usable array; every
    /// parsed list yields an origin.
    /// </summary>
    internal static Boolean TryInspectZensavexMarketplace(
        String json,
        String bundledRoot,
        out PluginMarketplaceOrigin origin,
        out String? configuredSource)
    {
        // The out values are set first so that every false return still leaves them defined as
        // Absent and null.
        origin = PluginMarketplaceOrigin.Missing;
        configuredSource = null;
        if (String.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            // `codex plugin marketplace list --json` may return a bare array or an object with a
            // `marketplaces` array. Zensavex accepts both shapes; accepting only one would make every
            // machine with the other appear to have no marketplace.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            JsonElement sources;
            if (root.ValueKind == JsonValueKind.Array)
            {
                sources = root;
            }
            else if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("marketplaces", out var wrapped)
                && wrapped.ValueKind == JsonValueKind.Array)
            {
                sources = wrapped;
            }
            else
            {
                return false;
            }

            // Counting matches matters because a second "zensavex" entry means Zensavex cannot tell
            // which source Codex uses, so it is reported as Unrelated and never replaced
            // automatically.
            var matches = 0;
            foreach (var marketplace in sources.EnumerateArray())
            {
                if (marketplace.ValueKind != JsonValueKind.Object
                    || !String.Equals(TryGetString(marketplace, "name"), MarketplaceName, StringComparison.Ordinal))
                {
                    continue;
                }

                matches++;
                if (matches > 1)
                {
                    origin = PluginMarketplaceOrigin.Unknown;
                    configuredSource = "multiple configured sources";
                    return true;
                }

                // An entry named "zensavex" whose source is missing or not an object cannot be shown
                // to be Zensavex's, so it counts as Unrelated and is left in place.
                if (!marketplace.TryGetProperty("marketplaceSource", out var source)
                    || source.ValueKind != JsonValueKind.Object)
                {
                    origin = PluginMarketplaceOrigin.Unknown;
                    return true;
                }

                configuredSource = TryGetString(source, "source");
                origin = ClassifyMarketplaceSource(
                    TryGetString(source, "sourceType"),
                    configuredSource,
                    bundledRoot);
            }

            // No entry named "zensavex" still returns true with Absent, because an empty list is a
            // valid answer; false is kept for output Zensavex cannot parse.
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Locates Zensavex's own command without letting a malformed user PATH turn a passive
    /// integrations probe into a crash.
    /// </summary>
    private Boolean IsZensavexCliOnPath()
    {
        // Any exception from the installer probe is read as "not on PATH", so a status read never
        // throws for this reason.
        try { return _cliInstaller.GetStatus().OnPath; }
        catch { return false; }
    }

    /// <summary>
    /// Runs the Codex locator without letting a locator exception turn a passive probe into
    /// a crash.
    /// </summary>
    private String? SafeLocateCodex()
    {
        // A locator that throws is treated the same as one that finds nothing.
        try { return _locateCodex(); }
        catch { return null; }
    }

    private static string? LocateCodex() => AgentCliLocator.Locate("codex");

    private Task<CodexCommandResult> RunAsync(string codexPath,
        CancellationToken cancellationToken, params string[] arguments)
        => RunInAsync(codexPath, null, ProcessTimeout, cancellationToken, arguments);

    private Task<CodexCommandResult> RunInAsync(string codexPath, string? workingDirectory,
        CancellationToken cancellationToken, params string[] arguments)
        => RunInAsync(codexPath, workingDirectory, ProcessTimeout, cancellationToken, arguments);

    /// <summary>
    /// Every Codex run gets the augmented PATH, so tools that Codex launches resolve the same way
    /// they do when Zensavex locates executables.
    /// </summary>
    private Task<CodexCommandResult> RunInAsync(string codexPath, string? workingDirectory,
        TimeSpan timeout, CancellationToken cancellationToken, params string[] arguments)
        => _runner.RunAsync(codexPath, CliInstaller.BuildAugmentedPath(), timeout, arguments,
            workingDirectory, cancellationToken);

    private static CodexPluginInstallResult Failure(string prefix, CodexCommandResult result)
        => new(false, prefix + " " + FirstLine(result.StdErr, result.StdOut));

    /// <summary>
    /// Returns the first line of the first candidate that is not blank. For example, stderr "\n
    /// error: bad\nmore" gives "error: bad". When every candidate is blank, it falls back to
    /// generic text.
    /// </summary>
    private static string FirstLine(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var trimmed = candidate?.Trim();
            if (!string.IsNullOrEmpty(trimmed))
                return trimmed.Split('\n', StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }
        return "See Codex for details.";
    }

    /// <summary>
    /// An unable probe reports Absent with no source; callers must check Outcome before trusting
    /// Origin.
    /// </summary>
    internal static CodexMarketplaceProbe Unable(String reason)
        => new(CodexMarketplaceProbeOutcome.Failed, PluginMarketplaceOrigin.Missing, null, reason);
}

/// <summary>
/// Parsed identity of an installed Zensavex Codex plugin.
/// </summary>
internal sealed record InstalledZensavexPlugin(
    string? Version,
    string? MarketplaceSourceType,
    string? MarketplaceSource);

internal readonly record struct CodexCommandResult(int ExitCode, string StdOut, string StdErr);
