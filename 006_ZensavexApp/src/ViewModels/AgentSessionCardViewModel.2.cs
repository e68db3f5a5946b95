/*
 * Presents one agent session as a card whose rows are computed on every read from the current
 * Snapshot through AgentCardFacts; only the last freshness result is stored. Assigning a new
 * snapshot runs OnSnapshotChanged, which records the current freshness and raises change
 * notifications for every derived property. Between snapshots, an outside clock calls
 * RaiseIfFreshnessFlipped, so rows appear or disappear when the statusline sample ages out. The
 * owning tab's title changes are forwarded as Title changes, and Detach unhooks that handler when
 * the card is discarded.
 */
using Avalonia.Threading;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One attached agent session's display state. The card never polls: Snapshot
/// is pushed in, and freshness is re-evaluated on a shared clock.
/// </summary>
public sealed partial class AgentSessionCardViewModel : ViewModelBase
{
    /// <summary>
    /// Kept in a field so Detach can remove this exact delegate instance, since a newly written
    /// lambda would not match the subscription.
    /// </summary>
    private readonly PropertyChangedEventHandler _onTabChanged;
    /// <summary>
    /// Whether Fresh was non-null at the last snapshot or clock check, so a tick can tell whether
    /// freshness changed.
    /// </summary>
    private bool _lastFresh;

    public AgentSessionCardViewModel(WorkspaceTerminalTabViewModel tab)
    {
        Tab = tab;
        _onTabChanged = (_, e) =>
        {
            // Both tab title properties map to the card's single Title notification, and any other
            // tab property change is ignored.
            if (e.PropertyName is nameof(WorkspaceTerminalTabViewModel.Title)
                or nameof(WorkspaceTerminalTabViewModel.SessionTitle))
                OnPropertyChanged(nameof(Title));
        };
        Tab.PropertyChanged += _onTabChanged;
    }

    public WorkspaceTerminalTabViewModel Tab { get; }
    public string TabKey => Tab.Key;
    public string Title => Tab.Title;

    /// <summary>Injectable wall clock so the staleness branch is unit-testable.</summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// The generated setter calls OnSnapshotChanged on assignment. Starting from Empty gives the
    /// derived getters a record to read before any snapshot is pushed.
    /// </summary>
    [ObservableProperty] private AgentSessionSnapshot snapshot = AgentSessionSnapshot.Empty;

    /// <summary>The statusline sample, or null once it is no longer fresh.</summary>
    internal StatuslineSnapshot? Fresh => AgentCardFacts.Fresh(Snapshot.Statusline, UtcNow());

    /// <summary>
    /// These facts are not cached: each read re-evaluates Fresh, and with it UtcNow, so one refresh
    /// can compute the same fact several times.
    /// </summary>
    private AgentCardFacts.Fact ModelFact =>
        AgentCardFacts.Model(Fresh, Snapshot.Usage, Snapshot.Launch, Snapshot.HarnessUsage);
    /// <summary>
    /// Effort is passed whether ModelFact has text, so reading EffortFact also evaluates ModelFact.
    /// </summary>
    private AgentCardFacts.Fact EffortFact =>
        AgentCardFacts.Effort(Fresh, Snapshot.Hook, Snapshot.Usage, Snapshot.Launch, Snapshot.HarnessKind,
            Snapshot.Defaults, ModelFact.Text is not null, Snapshot.HarnessUsage);
    private AgentCardFacts.Fact ContextFact => AgentCardFacts.Context(Fresh, Snapshot.Usage, Snapshot.HarnessUsage);

    /// <summary>Codex rate limits — only for a live sample (LimitsLive) of a
    /// codex session, with a real capture stamp.</summary>
    internal (IReadOnlyList<HarnessRateWindow> Windows, DateTime AtUtc)? CodexLimits
    {
        get
        {
            var s = Snapshot;
            // Returns a value only when the sample is live, the harness kind is "codex" and a
            // capture time exists; for example, a codex sample with no RateLimitsAtUtc yields
            // null.
            if (s is null || !s.LimitsLive || s.HarnessUsage is not { HarnessKind: "codex" } hu
                || hu.RateLimitsAtUtc is not { } at)
                return null;
            return (hu.RateLimits, at);
        }
    }

    public string AgentHeadingText => AgentCardFacts.Heading(Snapshot.HarnessKind, ModelFact, EffortFact);
    public string? AgentHeadingTooltip => AgentCardFacts.HeadingTooltip(Snapshot.HarnessKind, ModelFact, EffortFact);

    public string? ModelText => ModelFact.Text;
    public string? ModelTooltip => ModelFact.Tooltip;
    public bool ShowModelRow => ModelText is not null;

    public string? EffortText => EffortFact.Text;
    public string? EffortTooltip => EffortFact.Tooltip;
    public bool ShowEffortRow => EffortText is not null;

    public string? ContextText => ContextFact.Text;
    public string? ContextTooltip => ContextFact.Tooltip;
    public double? ContextUsedFraction => AgentCardFacts.ContextFraction(Fresh, Snapshot.HarnessUsage);
    public NavTone ContextBarTone => AgentCardFacts.ContextTone(ContextUsedFraction);

    private AgentCardFacts.ExactUsage Exact => AgentCardFacts.ResolveExact(Snapshot.Usage, Snapshot.Telemetry);
    public string? TokensText => AgentCardFacts.TokensText(Snapshot.Usage, Exact, Snapshot.HarnessUsage);
    public string? CacheText => AgentCardFacts.CacheText(Snapshot.Usage, Exact, Snapshot.HarnessUsage);
    public string? TokensTooltip => AgentCardFacts.TokensTooltip(Snapshot.Usage, Exact, Snapshot.TelemetryLaunch, Snapshot.HarnessUsage);
    public string? TokensRowTooltip => AgentCardFacts.TokensRowTooltip(CacheText, TokensTooltip);

    public string? CostText => AgentCardFacts.CostText(Fresh, Exact, Snapshot.HarnessUsage);
    public string? CostTooltip => AgentCardFacts.CostTooltip(Fresh, Exact, Snapshot.HarnessUsage);

    /// <summary>
    /// Only the text rows count, not tooltips, so the card reports rows whenever any one value is
    /// visible.
    /// </summary>
    public bool HasRows =>
        ShowModelRow || ShowEffortRow || ContextText is not null
        || TokensText is not null || CacheText is not null || CostText is not null;

    /// <summary>
    /// The first non-null id wins, in the order fresh statusline, hook, usage, harness usage. A
    /// whitespace winner gives null without trying later sources, so a hook id of "  " hides a
    /// usage id of "abc".
    /// </summary>
    public string? SessionId =>
        (Fresh?.SessionId ?? Snapshot.Hook?.SessionId ?? Snapshot.Usage?.SessionId ?? Snapshot.HarnessUsage?.SessionId)
            is string id && !string.IsNullOrWhiteSpace(id)
            ? id : null;

    /// <summary>Called off the shared clock: the only fact that changes without a
    /// snapshot is the sample aging past the freshness window, which flips the
    /// derived rows between shown and hidden.</summary>
    internal void RaiseIfFreshnessFlipped()
    {
        // Repeated ticks while the sample stays fresh, or stays stale, return early without
        // raising anything.
        var now = Fresh is not null;
        if (now == _lastFresh) return;
        _lastFresh = now;
        RaiseDerived();
    }

    /// <summary>Resets the freshness baseline to the new snapshot, so a clock
    /// tick compares against it.</summary>
    partial void OnSnapshotChanged(AgentSessionSnapshot value)
    {
        // Resets the baseline so the next clock tick compares against this snapshot's freshness,
        // not the previous one's.
        _lastFresh = Fresh is not null;
        RaiseDerived();
    }

    /// <summary>
    /// Each name a view binds to must be raised here, because the getters hold no state and the
    /// view refreshes only on these notifications.
    /// </summary>
    internal void RaiseDerived()
    {
        OnPropertyChanged(nameof(AgentHeadingText));
        OnPropertyChanged(nameof(AgentHeadingTooltip));
        OnPropertyChanged(nameof(ModelText));
        OnPropertyChanged(nameof(ModelTooltip));
        OnPropertyChanged(nameof(ShowModelRow));
        OnPropertyChanged(nameof(EffortText));
        OnPropertyChanged(nameof(EffortTooltip));
        OnPropertyChanged(nameof(ShowEffortRow));
        OnPropertyChanged(nameof(ContextText));
        OnPropertyChanged(nameof(ContextTooltip));
        OnPropertyChanged(nameof(ContextUsedFraction));
        OnPropertyChanged("HasContextBar");
        OnPropertyChanged(nameof(ContextBarTone));
        OnPropertyChanged(nameof(TokensText));
        OnPropertyChanged(nameof(CacheText));
        OnPropertyChanged(nameof(TokensTooltip));
        OnPropertyChanged(nameof(TokensRowTooltip));
        OnPropertyChanged(nameof(CostText));
        OnPropertyChanged(nameof(CostTooltip));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(SessionId));
    }

    /// <summary>
    /// Call this before dropping the card, or the tab's event keeps a reference to it.
    /// </summary>
    internal void Detach() => Tab.PropertyChanged -= _onTabChanged;
}
