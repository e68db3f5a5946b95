using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

using Zensavex.App.Services.SkillCatalog;
using Zensavex.Application.Services.SkillCatalog;

/// <summary>One catalog entry in the Discover radar (ZENSAVEX-124). Everything shown comes from the feed item; nothing is fetched here.</summary>
public partial class CatalogCardViewModel : ObservableObject
{
    public CatalogCardViewModel(CatalogEntry entry, IReadOnlyList<CatalogTargetOption> targets)
    {
        Entry = entry;
        foreach (var target in targets)
        {
            Targets.Add(new CatalogTargetRowViewModel(target, this));
        }

        // The first option starts selected; with none, the card says so.
        if (Targets.Count > 0)
        {
            // Setting IsSelected on the row runs its change handler, which calls Select and so
            // sets SelectedTarget for the first option.
            Targets[0].IsSelected = true;
        }
    }

    public CatalogEntry Entry { get; }

    public string Name => Entry.Name;

    public string Subtitle => Entry.Kind switch
    {
        CatalogItemKind.McpServer => "MCP server · Anthropic Directory",
        CatalogItemKind.Skill when Entry.InstallMode == CatalogInstallMode.CopySkill => "Skill · openai/skills",
        CatalogItemKind.Skill => "Skills bundle · anthropics/skills (Claude plugin)",
        _ => $"Plugin · {Entry.MarketplaceName}",
    };

    public string TrustLabel => CatalogFormat.Trust(Entry);

    public ObservableCollection<CatalogTargetRowViewModel> Targets { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CommandPreview), nameof(SeenByText), nameof(TargetNote))]
    private CatalogTargetOption? selectedTarget;

    internal void Select(CatalogTargetRowViewModel row)
    {
        foreach (var candidate in Targets)
        {
            // Rows are set silently so each one's change handler does not call Select again and
            // recurse.
            candidate.SetSelectedSilently(ReferenceEquals(candidate, row));
        }

        SelectedTarget = row.Option;
    }

    public string? MetricText => CatalogFormat.Metric(Entry.Metric) is { } metric
        ? Entry.Metric?.AsOf is { } measured ? $"{metric} (as of {measured.ToLocalTime():d MMM})" : metric
        : null;

    public string? Description => Entry.Description;

    /// <summary>Version, freshness and publisher attestation, skipping whatever is absent: these are almost never all known.</summary>
    public string? Facts
    {
        get
        {
            var parts = new[]
            {
                Entry.Version is { } version ? $"v{version}" : null,
                Entry.UpdatedAt is { } updated ? $"updated {updated.ToLocalTime():d MMM yyyy}" : null,
                Entry.InAnthropicDirectory ? "In the Anthropic Directory" : null,
                Entry.ReviewedBy is { } reviewer ? $"reviewed by {reviewer}" : null,
                Entry.RepositoryUrl,
            }.OfType<string>().ToArray();
            // Null rather than an empty string when nothing is known, so the view can hide the
            // line.
            return parts.Length is > 0 ? string.Join(" · ", parts) : null;
        }
    }

    public string? CompositionText
    {
        get
        {
            if (Entry.Kind is CatalogItemKind.McpServer)
            {
                return McpText;
            }

            if (Entry.Components is not { } components)
            {
                return "Contents are known once it's installed.";
            }

            var parts = new List<string>();
            void Add(int count, string noun)
            {
                if (count > 0)
                {
                    parts.Add(count == 1 ? $"1 {noun}" : $"{count} {noun}s");
                }
            }

            Add(components.Skills, "skill");
            Add(components.Commands, "command");
            Add(components.Agents, "agent");
            Add(components.Hooks, "hook");
            Add(components.McpServers, "MCP server");
            Add(components.LspServers, "LSP server");

            return parts.Count is 0 ? "Nothing listed." : $"Contains {string.Join(", ", parts)}.";
        }
    }

    /// <summary>Shown before anything is sent, so an install never surprises (Design doc A.11.1, GC-009).</summary>
    public IReadOnlyList<string> Risks
    {
        get
        {
            var risks = new List<string>();
            // MCP servers count as running code even without a Components summary, since their
            // contents are never listed.
            if (Entry.Components?.RunsCode == true || Entry.Kind is CatalogItemKind.McpServer)
            {
                risks.Add("Runs code on your computer (hooks, MCP or LSP servers).");
            }

            foreach (var access in Entry.DataAccess)
            {
                // An entry of the form "sends_data_to:host" names the destination, e.g.
                // "sends_data_to:api.example" gives "Sends data to api.example."; any other value
                // is reported as acting on the computer.
                risks.Add(access.StartsWith("sends_data_to:", StringComparison.Ordinal)
                    ? $"Sends data to {access["sends_data_to:".Length..]}."
                    : access == "sends_data_to"
                        ? "Sends data to an outside service."
                        : "Acts on your computer.");
            }

            if (Entry.Trust is CatalogTrust.ThirdParty)
            {
                risks.Add("Third-party — it runs with your permissions. Install only what you trust.");
            }

            // A skill's full instruction body is loaded only when used (activation-on-demand, ZENSAVEX-254).
            // What is paid on every turn is its description alone, so that cost is what we warn about.
            if (Entry.AlwaysOnTokens is { } cost and >= 2000)
            {
                risks.Add($"Costs about {cost:N0} context tokens on every turn.");
            }

            if (Entry.AuthPolicy is { } authPolicy)
            {
                risks.Add($"Codex install policy {Entry.InstallPolicy ?? "—"}, sign-in {authPolicy}.");
            }

            return risks;
        }
    }

    /// <summary>
    /// Rebuilds the whole list on every read; it is a computed property and holds no cache.
    /// </summary>
    public bool HasRisks => Risks.Count > 0;

    /// <summary>
    /// With no targets there is nowhere to install to, even when the entry itself is installable.
    /// </summary>
    public bool CanInstall => !Entry.IsManagedByZensavex && Entry.InstallMode is not CatalogInstallMode.None && Targets.Count > 0;

    public bool CanRemove => Entry.IsInstalled
        && !Entry.IsManagedByZensavex
        && (Entry.Kind is CatalogItemKind.Plugin or CatalogItemKind.McpServer
            || Entry.InstallMode is CatalogInstallMode.CopySkill);

    public string? ShelfNote => Entry.ShelfNote;

    /// <summary>A configured MCP server is given to the agent, not spawned by Zensavex, so there may be no command to show at all.</summary>
    private string McpText => McpInstallCommandParser.Parse(Entry.McpCommandLine) is not { } spec
        ? "An MCP server the agent connects to."
        : spec.Transport switch
        {
            McpInstallTransport.Stdio => "Runs on your computer as a local server: " + string.Join(' ', spec.Command),
            _ => $"A remote server ({(spec.Transport == McpInstallTransport.Sse ? "SSE" : "HTTP")}) at " +
                (Uri.TryCreate(spec.Url, UriKind.Absolute, out var url) ? url.Host : spec.Url) +
                (Entry.Harnesses.Contains("codex") ? "." : " — Claude Code only: Codex doesn't speak SSE."),
        };

    /// <summary>Why <see cref="CanInstall"/> is false, when no target was found, so the card still explains itself.</summary>
    public string? UnavailableText => Entry.InstallMode is CatalogInstallMode.None && !Entry.IsManagedByZensavex
        ? Entry.Kind is not CatalogItemKind.McpServer
            ? "This item can't be installed from the catalog."
            : "Zensavex can't add this server for you: its install line needs your own values (keys, options) or isn't one Zensavex runs. Add it from a terminal using its documentation."
        : null;

    public string? ManagedText => Entry.IsManagedByZensavex ? "Managed by Zensavex → Settings › Agents." : null;

    public string? InstalledText => Entry.IsInstalled ? $"Installed: {string.Join(", ", Entry.InstalledIn)}" : null;

    public string? SeenByText => SelectedTarget is { } target ? $"Seen by {target.Description}" : null;

    public string? TargetNote => SelectedTarget?.Footnote;

    /// <summary>The exact command that will run, where there is one to show (NGE-1059).</summary>
    public string? CommandPreview
    {
        get
        {
            if (SelectedTarget is not { } target)
            {
                return null;
            }

            // Anything the plan cannot name (a server that wants keys, its own installer) is reported by name rather than by a command.
            var command = CatalogInstallPlanner.Install(Entry, target, null, false).DisplayCommand;
            // An empty display command becomes null so the preview is hidden instead of showing a
            // blank box.
            return command is { Length: > 0 } ? command : null;
        }
    }
}
