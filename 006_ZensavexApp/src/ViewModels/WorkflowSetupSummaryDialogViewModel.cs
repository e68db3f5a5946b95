using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row of the dialog's request list: how often it came up, and its text.
/// </summary>
public sealed record WorkflowSetupSummaryRequest(string Count, string Text);

/// <summary>
/// The review shown before a setup's local history summary leaves the computer.
///
/// This dialog reads facts only: the counts, the project quick look and the recurring
/// requests all come from the digest outcome. It never changes the digest that will be
/// sent. Closing it sends nothing (<see cref="WorkflowSetupSummaryChoice.Closed"/>).
/// </summary>
public sealed partial class WorkflowSetupSummaryDialogViewModel : ViewModelBase
{
    public const string WindowTitle = "History summary";

    public const string IntroLead = "Built on this computer; nothing has been sent yet. ";
    public const string IntroTail = " sends the full summary unchanged, along with setup context.";

    public const string MasksTail = "Detection works by pattern and can miss one, so read the text before you send it.";
    public const string FooterNote = "Close sends nothing.";

    private const int ShownProjects = 3;
    private const int ShownRequests = 3;

    /// <summary>Resolves the dialog service when the full summary is opened.</summary>
    private readonly IServiceScopeFactory? _scopes;

    public WorkflowSetupSummaryDialogViewModel(
        HistoryDigestOutcome outcome,
        SetupAnalyzer? analyzer,
        WorkflowSetupAnalyzerChoices? choices,
        IServiceScopeFactory? scopes = null)
    {
        Outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        Analyzer = analyzer;
        _scopes = scopes;

        var facts = outcome.Facts;
        AgentName = analyzer is null ? "your agent" : SetupTexts.EngineName(analyzer.Engine);
        Heading = $"History summary for {AgentName}";
        SendLabel = analyzer is null ? "Send" : $"Send to {AgentName}";

        (CountsLead, CountsTail) = Counts(facts);
        // Any one of the three signals is enough for the partial-history note, so missing sources
        // still show it when the facts claim full coverage.
        if (facts.PartialCoverage || outcome.Truncated || outcome.SourcesMissing.Length > 0)
            CountsTail += " Partial history. Some sources or records could not be included.";

        // The sessions and days clause is added only when the digest carries facts, the same
        // condition that switches the request list over to facts below.
        if (!outcome.Digest.Model.Facts.IsDefaultOrEmpty)
            CountsTail += $" {Number(facts.Sessions)} sessions across {Number(facts.Days)} days.";

        MasksText = Masks(facts.Masks);
        ProjectsText = Projects(outcome.Digest.Model);

        var requests = new List<WorkflowSetupSummaryRequest>();
        requests.AddRange(outcome.Digest.Model.Clusters
            .OrderByDescending(c => c.Count)
            .Take(ShownRequests)
            .Select(c => new WorkflowSetupSummaryRequest(
                $"{c.Count.ToString(CultureInfo.InvariantCulture)}×",
                $"«{Readable(c.Pattern)}»")));
        Requests = requests;
        // When the digest carries facts, they replace the cluster list built above, so clusters
        // show only for digests without facts.
        if (!outcome.Digest.Model.Facts.IsDefaultOrEmpty)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            var evidence = new List<WorkflowSetupSummaryRequest>();
            evidence.AddRange(outcome.Digest.Model.Facts
                .OrderBy(f => f.Kind == "system" ? 1 : 0)
                .Take(ShownRequests)
                .Select(f =>
                {
                    // A fact with no project, or one missing from ProjectNames, is labelled
                    // "Unknown project" rather than dropped.
                    var scope = f.Project is not null && outcome.Digest.ProjectNames.TryGetValue(f.Project, out var name)
                        ? name
                        : "Unknown project";
                    // Only a LastSeen in exact yyyy-MM-dd form counts; anything unparsable is
                    // never marked stale. With today 15 Aug 2025, a last seen of 14 Feb 2025 is
                    // stale and 15 Feb 2025 is not.
                    var stale = DateOnly.TryParseExact(
                        f.LastSeen,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var lastSeen) && lastSeen < today.AddMonths(-6);
                    var kind = f.SystemKind is null ? "" : $"{f.SystemKind} · {f.Confidence} signal · ";
                    var text = $"{kind}{Readable(f.Name)} · {scope} · {f.Sessions} sessions on {f.Days} days · first seen {f.FirstSeen}, last seen {f.LastSeen}";

                    return new WorkflowSetupSummaryRequest(
                        $"{Number(f.Count)}×",
                        stale
                            ? $"{text} · Confirm this is still current."
                            : text);
                }));
            Requests = evidence;
        }

        FullSummaryLabel = $"Open full summary · {Number(facts.Characters)}{(facts.Characters == 1 ? " character" : " characters")}";
        // With an analyzer but no choices, the label falls back to the CLI default, the same as
        // having no analyzer.
        EffortLabel = analyzer is null ? "Effort: CLI default" : choices?.EffortLabel(analyzer) ?? "Effort: CLI default";
        IdentityLabel = analyzer is null ? "Your agent" : choices?.Label(analyzer) ?? AgentName;
        IdentityEngine = analyzer?.Engine;
        IdentityTail = analyzer is null
            ? " sends it through its configured connection."
            : choices?.Destination is string destination
                ? $" sends it through {destination}."
                : $" sends it through your configured {AgentName} connection.";
        // Change needs both a chosen analyzer and the choices to pick another from; the Change
        // command checks this again.
        CanChange = analyzer is not null && choices is not null;
    }

    public HistoryDigestOutcome Outcome { get; }

    public SetupAnalyzer? Analyzer { get; }

    public string AgentName { get; }

    public string Heading { get; }

    public string SendLabel { get; }

    public string CountsLead { get; }

    public string CountsTail { get; }

    public string MasksText { get; }

    public string? ProjectsText { get; }

    public bool HasProjects => ProjectsText is not null;

    public IReadOnlyList<WorkflowSetupSummaryRequest> Requests { get; }

    public bool HasRequests => Requests.Count > 0;

    public bool HasProjectsAndRequests => HasProjects && HasRequests;

    public string FullSummaryLabel { get; }

    public string IdentityLabel { get; }

    public string EffortLabel { get; }

    /// <summary>the agent the summary goes to, for its own colour on this dialog, or
    /// <see langword="null"/> when there is none yet</summary>
    public string? IdentityEngine { get; }

    /// <summary>the brush the view resolves for that agent's mark</summary>
    public string IdentityBrandBrushKey => IdentityEngine switch
    {
        "codex" => "BrandCodexBrush",
        _ => "BrandClaudeBrush"
    };

    public string IdentityTail { get; }

    /// <summary>false when there is no analyzer or no choices: there is nothing to pick from.</summary>
    public bool CanChange { get; }

    /// <summary>What to do when this dialog closes: <see cref="WorkflowSetupSummaryChoice.Closed"/> unless the user asked for something specific.</summary>
    public Action<WorkflowSetupSummaryChoice>? RequestClose { get; set; }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(WorkflowSetupSummaryChoice.Closed);

    [RelayCommand]
    private void Send() => RequestClose?.Invoke(WorkflowSetupSummaryChoice.Send);

    [RelayCommand]
    private void Change()
    {
        // Checked again here so an invoked command cannot report Change when the button would have
        // been disabled.
        if (CanChange)
            RequestClose?.Invoke(WorkflowSetupSummaryChoice.Change);
    }

    /// <summary>
    /// Shows the summary exactly as it will be sent.
    /// </summary>
    [RelayCommand]
    private async Task OpenFullSummaryAsync()
    {
        if (_scopes is null)
            return;

        // Any failure while resolving or showing the text window is swallowed, so this dialog
        // stays open and its choice is unaffected.
        try
        {
            using var scope = _scopes.CreateScope();
            var dialogs = scope.ServiceProvider.GetService<IDialogService>();
            if (dialogs is not null)
                await dialogs.ShowDialogAsync(new WorkflowSetupSummaryTextDialogViewModel(AgentName, Outcome.Digest.Text));
        }
        catch (Exception)
        {
            // Best effort: it only opens a window that shows text this dialog already has.
        }
    }

    internal static (string Lead, string Tail) Counts(HistoryDigestFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Example: 1,234 prompts from 3 Mar to 9 Jul 2025, or a single prompt on 9 Jul 2025.
        var lead = Number(facts.Prompts) + (facts.Prompts == 1 ? " prompt" : " prompts") + Range(facts.From, facts.To);
        var parts = new List<string>(2);
        if (facts.Claude > 0)
            parts.Add("Claude Code " + Number(facts.Claude) + ProfilesClause(facts.ClaudeProfiles));
        if (facts.Codex > 0)
            parts.Add("Codex " + Number(facts.Codex));

        // With no Claude or Codex prompts the tail is just the full stop that closes the lead.
        var tail = parts.Count == 0
            ? "."
            : " — " + string.Join(", ", parts) + ".";

        // Said plainly: Codex prompts can carry pasted content.
        if (facts.Codex > 0)
            tail += " Codex prompts can include text you pasted.";

        return (lead, tail);
    }

    /// <summary>
    /// Three profiles read as "(a, b and c profiles)"; one reads as "(a profile)".
    /// </summary>
    private static string ProfilesClause(IReadOnlyList<string> profiles) => profiles.Count switch
    {
        0 => "",
        1 => $" ({profiles[0]} profile)",
        _ => $" ({string.Join(", ", profiles.Take(profiles.Count - 1))} and {profiles[^1]} profiles)"
    };

    private static string Range(DateOnly? from, DateOnly? to)
    {
        if (from is not { } first || to is not { } last)
            return "";

        var lastText = last.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        if (first == last)
            return " on " + lastText;

        // The year is left off the first date only when both ends fall in the same year.
        var firstText = first.ToString(first.Year == last.Year ? "d MMM" : "d MMM yyyy", CultureInfo.InvariantCulture);

        return " from " + firstText + " to " + lastText;
    }

    /// <summary>The "Masked" line: what was masked, followed by <see cref="MasksTail"/>.</summary>
    internal static string Masks(HistoryMaskCounts masks)
    {
        var secrets = Number(masks.SecretsAndKeys) + (masks.SecretsAndKeys == 1 ? " detected secret" : " detected secrets");
        var emails = Number(masks.Emails) + (masks.Emails == 1 ? " e-mail address" : " e-mail addresses");

        // The tail about detection missing secrets is always appended, even when nothing was
        // masked.
        var normal = masks.SecretsAndKeys > 0 && masks.Emails > 0 ? $"Masked {secrets} and {emails}."
            : masks.SecretsAndKeys > 0 ? $"Masked {secrets}."
            : masks.Emails > 0 ? $"Masked {emails}."
            : "Found no secrets or e-mail addresses to mask.";

        return normal + " " + MasksTail;
    }

    /// <summary>The largest few projects, then the rest as one clause.</summary>
    private static string? Projects(HistoryDigestModel model)
    {
        var largest = model.Projects.Where(p => p.Prompts > 0)
            .OrderByDescending(p => p.Prompts)
            .Take(ShownProjects)
            .ToList();

        if (largest.Count == 0)
            return null;

        var parts = largest.Select(p => p.Name + " " + Number(p.Prompts)).ToList();
        // The remainder is taken from the model totals, so prompts outside any listed project also
        // count as "other". Example: totals 100, top three 40, 30, 20 gives "other 10".
        var rest = model.Totals.Prompts - largest.Sum(p => p.Prompts);
        if (rest > 0)
            parts.Add("other " + Number(rest));

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The placeholder spellings ordinary instruction text carries (<c>&lt;old slug&gt;</c>,
    /// <c>&lt;skill name&gt;</c>) would otherwise read as a machine word the user is meant
    /// to substitute.
    /// </summary>
    internal static string Readable(string pattern)
        => Placeholder().Replace(pattern ?? "", "…").Trim();

    /// <summary>
    /// Matches only letters, underscores and hyphens between angle brackets, so "&lt;old slug&gt;"
    /// with its space is not replaced; "&lt;skill_name&gt;" is.
    /// </summary>
    [GeneratedRegex(@"<[A-Za-z_\-]+>")]
    private static partial Regex Placeholder();

    /// <summary>Grouped digits in the invariant culture, whatever the UI locale.</summary>
    private static string Number(int value)
        => value.ToString("N0", CultureInfo.InvariantCulture);
}
