using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the two sections with problems to attend to hold, published up to the settings navigation.
/// </summary>
/// <remarks>
/// <para>
/// Agents and Accounts are where a failure actually sits. Following them lets the navigation show
/// that without the user opening anything, and says which thing needs attention in a sentence.
/// </para>
/// <para>
/// The Agents section only loads once entered, so until then what it would say is read from the
/// stored checks in settings.
/// </para>
/// </remarks>
public sealed class SettingsNavAttention : ObservableObject
{
    /// <summary>
    /// The title the Agents attention banner shows.
    /// </summary>
    public const string AgentsTitle = "Agents need you";

    private static readonly string[] AgentKeys = BuildAgentKeys();

    private readonly AgentsSettingsViewModel _agents;
    private readonly IntegrationsSettingsViewModel _accounts;

    /// <summary>
    /// Empty until the stored read finishes, so the banner starts out showing nothing.
    /// </summary>
    private IReadOnlyList<string> _storedReasons = System.Array.Empty<string>();
    private IReadOnlySet<string> _storedMissing = new HashSet<string>();

    public SettingsNavAttention(AgentsSettingsViewModel agents, IntegrationsSettingsViewModel accounts)
    {
        _agents = agents;
        _accounts = accounts;
        _accounts.PropertyChanged += OnAccountsChanged;
    }

    /// <summary>True once the Agents section has loaded and taken over from the stored result.</summary>
    public bool IsFollowingAgents { get; private set; }

    /// <summary>What Agents needs you over, as sentences.</summary>
    public IReadOnlyList<string> AgentsReasons => IsFollowingAgents ? _agents.AttentionReasons : _storedReasons;

    public bool AgentsNeedYou => AgentsReasons.Count > 0;

    /// <summary>
    /// What Agents needs you over, as one line, with the sentence's full stop back on each fact.
    /// </summary>
    /// <remarks>
    /// <see cref="AgentsReasons"/> holds clauses without a closing full stop; this is the same facts
    /// as whole sentences joined into one line.
    /// </remarks>
    public string? AgentsDetail =>
        AgentsNeedYou ? string.Join(" ", AgentsReasons.Select(Sentence)) : null;

    /// <summary>
    /// The announced reading of the Agents row, so the warning dot speaks instead of going silent
    /// behind an unnamed image.
    /// </summary>
    public string AgentsAccessibleName => AgentsNeedYou
        ? $"Agents. Needs you: {string.Join("; ", AgentsReasons)}"
        : "Agents";

    /// <summary>
    /// Whether the named CLI is something the machine does not have.
    /// </summary>
    /// <remarks>
    /// Until the Agents section loads, this is the stored result; once it does, the rows decide.
    /// </remarks>
    public bool IsAgentMissing(string kind) => IsFollowingAgents
        ? _agents.AllRows.Any(row => row.Kind == kind && row.NeedsAttention && row.IsMissing)
        : _storedMissing.Contains(kind);

    public bool AccountsNeedYou => _accounts.NeedsAttention;

    public string? AccountsTitle => _accounts.AttentionTitle;

    public string? AccountsDetail => _accounts.AttentionDetail;

    /// <summary>
    /// The announced reading of the Accounts row.
    /// </summary>
    public string AccountsAccessibleName => _accounts.AttentionAccessibleName;

    /// <summary>
    /// Reads what was learned before, from the settings store.
    /// </summary>
    /// <remarks>
    /// A failed read leaves the banner as it was, unless the read was cancelled.
    /// </remarks>
    public async Task LoadStoredAgentsAsync(IServiceScopeFactory scopes, CancellationToken cancellationToken = default)
    {
        (IReadOnlyList<string> Reasons, IReadOnlySet<string> Missing) result;

        try
        {
            // The read runs off the calling thread; the stored fields are written after the await,
            // back in the caller's context.
            result = await Task.Run(() => ReadStoredAgentsAsync(scopes, cancellationToken), cancellationToken);
        }
        catch (System.Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The section's own check may have finished while this read, in which case what it learned
        // stands and the stored result would only overwrite it with an older account.
        if (IsFollowingAgents)
        {
            return;
        }

        _storedReasons = result.Reasons;
        _storedMissing = result.Missing;
        RaiseAgents();
    }

    /// <summary>Takes the Agents rows' own account over from here on.</summary>
    public void FollowAgents()
    {
        // Subscribing to the Agents section twice would raise every change twice, so a second call
        // does nothing.
        if (IsFollowingAgents)
        {
            return;
        }

        IsFollowingAgents = true;
        _agents.PropertyChanged += OnAgentsChanged;
        RaiseAgents();
    }

    private static async Task<(IReadOnlyList<string> Reasons, IReadOnlySet<string> Missing)> ReadStoredAgentsAsync(
        IServiceScopeFactory scopes,
        CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();

        var store = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        var values = await store.GetManyAsync(AgentKeys, cancellationToken);

        var cliPresence = scope.ServiceProvider.GetService<AgentCliPresence>();
        // With no presence service registered, every kind is probed as unknown and only stored
        // records decide.
        var probe = cliPresence?.Probe() ?? InstalledHarnesses.Unknown;
        var availability = HarnessAvailability.FromValues(values, probe);

        var missing = new List<string>();
        var outdated = new List<string>();
        var missingKinds = new HashSet<string>(StringComparer.Ordinal);

        // A kind in both lists is visited twice and could be named twice in the reasons.
        foreach (var kind in AgentCheckRecord.Kinds.Concat(AiHarness.CatalogOptions.Select(option => option.Kind)))
        {
            if (!availability.IsEnabled(kind))
            {
                continue;
            }

            // Only kinds in AgentCheckRecord.Kinds have a stored check; catalog-only kinds are
            // judged by presence alone.
            var record = AgentCheckRecord.Kinds.Contains(kind)
                ? AgentCheckRecord.Parse(kind, values.GetValueOrDefault(SettingsKeys.AgentLastCheck(kind)))
                : null;

            if (IsMissing(probe.StateOf(kind), record))
            {
                missing.Add(AgentInstallHints.ProductNameFor(kind));
                missingKinds.Add(kind);
                // A missing CLI is not also reported as having an outdated plugin.
                continue;
            }

            if (record is { PluginInstalled: true, PluginOutdated: true })
            {
                outdated.Add(AgentInstallHints.ProductNameFor(kind));
            }
        }

        // The stored path never asks for a CLI repair, so that clause appears only once the
        // section's own reasons take over.
        return (AgentReasons(missing, outdated, cliRepair: false), missingKinds);
    }

    /// <summary>
    /// Whether a stored check shows a CLI the machine does not have.
    /// </summary>
    /// <remarks>
    /// An installed or missing presence decides on its own. A presence that was not found counts as
    /// missing unless the record says the CLI is installed; any other presence counts as missing only
    /// when a record says the CLI is not installed.
    /// </remarks>
    internal static bool IsMissing(AgentInstallState presence, AgentCheckRecord? record) => presence switch
    {
        AgentInstallState.Installed => false,
        AgentInstallState.Missing => true,
        AgentInstallState.NotFound => record is not { CliInstalled: true },
        _ => record is { CliInstalled: false },
    };

    /// <summary>Builds the clauses that say what the Agents section needs you over.</summary>
    internal static IReadOnlyList<string> AgentReasons(IReadOnlyList<string> missing, IReadOnlyList<string> outdated, bool cliRepair)
    {
        var reasons = new List<string>();

        if (missing.Count > 0)
        {
            // For example, three names read "A, B and C are offered but not installed"; one reads
            // "A is offered but not installed".
            reasons.Add($"{JoinNames(missing)} {(missing.Count == 1 ? "is" : "are")} offered but not installed");
        }

        if (outdated.Count == 1)
        {
            reasons.Add($"{outdated[0]}'s status plugin is out of date");
        }
        else if (outdated.Count > 1)
        {
            reasons.Add($"Status plugins for {JoinNames(outdated)} are out of date");
        }

        if (cliRepair)
        {
            reasons.Add("The zensavex CLI that status updates use needs a repair");
        }

        return reasons;
    }

    /// <summary>
    /// No Oxford comma: four names join as "A, B, C and D".
    /// </summary>
    private static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => string.Empty,
        1 => names[0],
        _ => $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}",
    };

    /// <summary>
    /// Keeps a clause that already ends with a full stop from getting a second one.
    /// </summary>
    private static string Sentence(string reason) => reason.EndsWith('.') ? reason : $"{reason}.";

    private void OnAgentsChanged(object? sender, PropertyChangedEventArgs change)
    {
        if (change.PropertyName is nameof(AgentsSettingsViewModel.NeedsAttention) or nameof(AgentsSettingsViewModel.AttentionReasons))
        {
            RaiseAgents();
        }
    }

    private void OnAccountsChanged(object? sender, PropertyChangedEventArgs change)
    {
        // Other Accounts changes are ignored, so the navigation only hears about the four values
        // it mirrors.
        if (change.PropertyName is not (nameof(IntegrationsSettingsViewModel.NeedsAttention) or nameof(IntegrationsSettingsViewModel.AttentionTitle) or nameof(IntegrationsSettingsViewModel.AttentionDetail) or nameof(IntegrationsSettingsViewModel.AttentionAccessibleName)))
        {
            return;
        }

        OnPropertyChanged(nameof(AccountsNeedYou));
        OnPropertyChanged(nameof(AccountsTitle));
        OnPropertyChanged(nameof(AccountsDetail));
        OnPropertyChanged(nameof(AccountsAccessibleName));
    }

    private void RaiseAgents()
    {
        OnPropertyChanged(nameof(AgentsReasons));
        OnPropertyChanged(nameof(AgentsNeedYou));
        OnPropertyChanged(nameof(AgentsDetail));
        OnPropertyChanged(nameof(AgentsAccessibleName));
    }

    private static string[] BuildAgentKeys()
    {
        var keys = new List<string>();
        keys.AddRange(HarnessAvailability.Keys);
        keys.AddRange(AgentCheckRecord.Kinds.Select(SettingsKeys.AgentLastCheck));
        return keys.ToArray();
    }
}
