using System;
using Avalonia.Media;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Live view model behind one agent session card: the tab's identity plus its
/// statusline/hook snapshot, with the model/effort/context/cost/limit display facts
/// derived and freshness-gated.
/// </summary>
public sealed partial class AgentSessionCardViewModel : ViewModelBase
{
    /// <summary>
    /// Held in a field because removing a lambda needs the same delegate instance that was added.
    /// </summary>
    private readonly System.ComponentModel.PropertyChangedEventHandler _onTabChanged;
    /// <summary>
    /// Freshness as of the last raise, compared against the current value to detect a staleness
    /// crossing.
    /// </summary>
    private bool _lastFresh;

    /// <summary>The clock the freshness window is measured against; seam for tests.</summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    /// <summary>The zone last-request timestamps render in; seam for tests.</summary>
    internal TimeZoneInfo LocalZone { get; set; } = TimeZoneInfo.Local;

    /// <summary>The snapshot behind every derived fact below.</summary>
    [ObservableProperty]
    private AgentSessionSnapshot snapshot = AgentSessionSnapshot.Empty;

    /// <summary>Creates the card for <paramref name="tab"/>.</summary>
    public AgentSessionCardViewModel(WorkspaceTerminalTabViewModel tab)
    {
        Tab = tab;
        // Named delegate so Detach can remove it.
        _onTabChanged = (_, e) =>
        {
            // Either tab property can change the card's Title, which only forwards Tab.Title, so
            // both are mapped to one notification.
            if (e.PropertyName is "Title" or "SessionTitle")
                OnPropertyChanged("Title");
        };
        // The tab outlives nothing here but holds this handler; without Detach the tab keeps the
        // card alive and keeps raising Title on it.
        Tab.PropertyChanged += _onTabChanged;
    }

    /// <summary>The terminal tab this session belongs to.</summary>
    public WorkspaceTerminalTabViewModel Tab { get; }
    /// <summary>Stable tab key.</summary>
    public string TabKey => Tab.Key;
    /// <summary>The tab's display title, forwarded live.</summary>
    public string Title => Tab.Title;

    /// <summary>The snapshot's statusline, gated on freshness (see <see cref="AgentCardFacts.Fresh"/>).</summary>
    internal StatuslineSnapshot? Fresh => AgentCardFacts.Fresh(Snapshot.Statusline, UtcNow());

    /// <summary>
    /// Codex's own rate-limit windows and their observation time — null when the limits are
    /// not live, there is no Codex usage block, or for any other harness.
    /// </summary>
    internal (System.Collections.Generic.IReadOnlyList<HarnessRateWindow> Windows, DateTime ObservedAt)? CodexLimits
    {
        get
        {
            // Limits are shown only while the snapshot marks them live; otherwise the harness
            // usage is ignored even when it holds windows.
            var usage = Snapshot is { LimitsLive: true } current ? current.HarnessUsage : null;
            // Both a "codex" kind and an observation time are required; windows without a
            // timestamp are never shown.
            if (usage?.HarnessKind == "codex" && usage.RateLimitsAtUtc is { } at)
                return (usage.RateLimits, at);
            return null;
        }
    }

    /// <summary>
    /// <see cref="CodexLimits"/>'s nested-subagent counterpart, gated on the nested usage's own
    /// live check.
    /// </summary>
    internal (System.Collections.Generic.IReadOnlyList<HarnessRateWindow> Windows, DateTime ObservedAt)? NestedCodexLimits
    {
        get
        {
            // Gated on NestedLimitsLive, independent of the session's own LimitsLive, so nested
            // and session limits can differ in liveness.
            var usage = Snapshot is { NestedLimitsLive: true } current ? current.NestedUsage : null;
            if (usage?.HarnessKind == "codex" && usage.RateLimitsAtUtc is { } at)
                return (usage.RateLimits, at);
            return null;
        }
    }

    private AgentCardFacts.Fact ModelFact => AgentCardFacts.Model(
        Fresh, Snapshot.Usage, Snapshot.Launch,
        Snapshot.HarnessUsage);

    /// <summary>
    /// Effort takes modelPresent, so its result depends on ModelFact; both use the same Fresh value
    /// within one read.
    /// </summary>
    private AgentCardFacts.Fact EffortFact => AgentCardFacts.Effort(
        Fresh, Snapshot.Hook, Snapshot.Usage, Snapshot.Launch, Snapshot.HarnessKind, Snapshot.Defaults,
        modelKnown: ModelFact.Text is not null,
        harness: Snapshot.HarnessUsage);

    private AgentCardFacts.Fact ContextFact => AgentCardFacts.Context(Fresh, Snapshot.Usage, Snapshot.HarnessUsage);

    /// <summary>Single derived heading for the session's harness.</summary>
    public string? AgentHeadingText => AgentCardFacts.Heading(
        Snapshot.HarnessKind,
        ModelFact, EffortFact);

    /// <summary>The heading's own hover explanation.</summary>
    public string? AgentHeadingTooltip => AgentCardFacts.HeadingTooltip(
        Snapshot.HarnessKind,
        ModelFact, EffortFact);

    /// <summary>The raw harness kind the heading is derived from.</summary>
    public string? AgentHeadingHarnessKind => Snapshot.HarnessKind;

    public string? ModelText => ModelFact.Text;
    public string? ModelTooltip => ModelFact.Tooltip;
    /// <summary>
    /// A row shows exactly when its text is non-null; there is no separate visibility state.
    /// </summary>
    public bool ShowModelRow => ModelText is not null;

    public string? EffortText => EffortFact.Text;
    public string? EffortTooltip => EffortFact.Tooltip;
    public bool ShowEffortRow => EffortText is not null;

    public string? ContextText => ContextFact.Text;
    public string? ContextTooltip => ContextFact.Tooltip;
    /// <summary>0..1 used-context fraction behind <see cref="ContextText"/>, for the shared bar.</summary>
    public double? ContextUsedFraction => AgentCardFacts.ContextFraction(Fresh, Snapshot.HarnessUsage);
    public NavTone ContextBarTone => AgentCardFacts.ContextTone(ContextUsedFraction);

    /// <summary>The exact-usage source behind the tokens/cost facts below.</summary>
    private AgentCardFacts.ExactUsage? Exact => AgentCardFacts.ResolveExact(Snapshot.Usage, Snapshot.Telemetry);

    /// <summary>Summary of the session's token usage.</summary>
    public string? TokensText => AgentCardFacts.TokensText(
        Snapshot.Usage,
        Exact,
        Snapshot.HarnessUsage);

    /// <summary>The session's cache sub-line.</summary>
    public string? CacheText => AgentCardFacts.CacheText(Snapshot.Usage, Exact, Snapshot.HarnessUsage);

    public string? TokensTooltip => AgentCardFacts.TokensTooltip(
        Snapshot.Usage,
        Exact,
        Snapshot.TelemetryLaunch,
        Snapshot.HarnessUsage);

    /// <summary>
    /// <see cref="TokensText"/>'s row-level tooltip, combining <see cref="CacheText"/> and
    /// <see cref="TokensTooltip"/>.
    /// </summary>
    public string? TokensRowTooltip => AgentCardFacts.TokensRowTooltip(CacheText, TokensTooltip);

    /// <summary>
    /// Cost, like model, effort and context, is passed the freshness-gated statusline; the tokens
    /// and cache lines are not, so they can stay visible after it goes stale.
    /// </summary>
    public string? CostText => AgentCardFacts.CostText(Fresh, Exact, Snapshot.HarnessUsage);
    public string? CostTooltip => AgentCardFacts.CostTooltip(Fresh, Exact, Snapshot.HarnessUsage);

    /// <summary>The summed nested-subagent tokens line, or null when there is none.</summary>
    public string? NestedText => AgentCardFacts.NestedTokensText(Snapshot.NestedUsage);

    /// <summary><see cref="NestedText"/>'s own explanation.</summary>
    public string? NestedTooltip => AgentCardFacts.NestedTooltip(Snapshot.NestedUsage, LocalZone);

    /// <summary>
    /// Stored rather than computed so SetProperty raises UsagePresentation only when the rebuilt
    /// value differs.
    /// </summary>
    private AgentUsagePresentation _usagePresentation = AgentUsagePresentation.Empty;

    /// <summary>
    /// This card's usage display — context/tokens/cost/nested-spawn facts — gathered into one
    /// value. Rebuilt by <see cref="RaiseDerived"/>.
    /// </summary>
    public AgentUsagePresentation UsagePresentation
    {
        get => _usagePresentation;
        private set => SetProperty(ref _usagePresentation, value);
    }

    private AgentUsagePresentation BuildUsagePresentation() => new(
        ContextText,
        ContextTooltip,
        ContextUsedFraction,
        ContextBarTone,
        TokensText,
        TokensRowTooltip,
        CostText,
        CostTooltip,
        AgentCardFacts.NestedLabel(Snapshot.NestedUsage),
        NestedText,
        NestedTooltip);

    /// <summary>True when any row shows — drives whether the caller renders its panel at all.</summary>
    public bool HasRows => ShowModelRow || ShowEffortRow || ContextText is not null || TokensText is not null
        || CacheText is not null || CostText is not null || NestedText is not null;

    /// <summary>
    /// The session id the agent last reported: the fresh statusline's, then the hook's, then
    /// the usage's, then the harness usage's. Null when none is known.
    /// </summary>
    public string? SessionId
    {
        get
        {
            // Only the statusline is gated on freshness; hook, usage and harness usage ids stay
            // available after the statusline goes stale. Order sets priority: a fresh statusline
            // id beats all others.
            var id = Fresh?.SessionId ?? Snapshot.Hook?.SessionId ?? Snapshot.Usage?.SessionId ?? Snapshot.HarnessUsage?.SessionId;
            // A blank or whitespace id is treated like a missing one, so callers see only null or
            // a real value.
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
    }

    /// <summary>
    /// Raised once per snapshot assignment; a freshness crossing without a new snapshot is
    /// <see cref="RaiseIfFreshnessFlipped"/>'s job instead.
    /// </summary>
    partial void OnSnapshotChanged(AgentSessionSnapshot value)
    {
        // Recording freshness on every assignment keeps RaiseIfFreshnessFlipped from firing a
        // second, redundant refresh right after a new snapshot lands.
        _lastFresh = Fresh is not null;
        RaiseDerived();
    }

    /// <summary>
    /// Raises the full derived set only if the statusline crossed the staleness boundary
    /// since it was last recorded.
    /// </summary>
    internal void RaiseIfFreshnessFlipped()
    {
        // Fresh reads UtcNow() on each call, so the same snapshot can turn stale with no
        // assignment; polling this method is what catches that crossing.
        var fresh = Fresh is not null;
        // No change in freshness means every derived value is unchanged, so the whole notification
        // set is skipped.
        if (fresh == _lastFresh)
            return;
        _lastFresh = fresh;
        RaiseDerived();
    }

    /// <summary>Raises property-changed for the full derived set and rebuilds the usage presentation.</summary>
    internal void RaiseDerived()
    {
        OnPropertyChanged(nameof(AgentHeadingText));
        OnPropertyChanged(nameof(AgentHeadingTooltip));
        OnPropertyChanged(nameof(AgentHeadingHarnessKind));
        OnPropertyChanged(nameof(ModelText));
        OnPropertyChanged(nameof(ModelTooltip));
        OnPropertyChanged(nameof(ShowModelRow));
        OnPropertyChanged(nameof(EffortText));
        OnPropertyChanged(nameof(EffortTooltip));
        OnPropertyChanged(nameof(ShowEffortRow));
        OnPropertyChanged(nameof(ContextText));
        OnPropertyChanged(nameof(ContextTooltip));
        OnPropertyChanged(nameof(ContextUsedFraction));
        // "HasContextBar" is raised as a bare string because no member of that name is declared in
        // this class; a rename elsewhere will not be caught here.
        OnPropertyChanged("HasContextBar");
        OnPropertyChanged(nameof(ContextBarTone));
        OnPropertyChanged(nameof(TokensText));
        OnPropertyChanged(nameof(CacheText));
        OnPropertyChanged(nameof(TokensTooltip));
        OnPropertyChanged(nameof(TokensRowTooltip));
        OnPropertyChanged(nameof(CostText));
        OnPropertyChanged(nameof(CostTooltip));
        OnPropertyChanged(nameof(NestedText));
        OnPropertyChanged(nameof(NestedTooltip));
        // The presentation is rebuilt after the individual notifications and before HasRows, so it
        // reads the same snapshot and clock as the row facts raised just above.
        UsagePresentation = BuildUsagePresentation();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(SessionId));
    }

    /// <summary>Drops the <see cref="Tab"/> subscription — called when this card is removed.</summary>
    internal void Detach() => Tab.PropertyChanged -= _onTabChanged;
}
