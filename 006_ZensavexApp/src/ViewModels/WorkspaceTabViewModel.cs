using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A tab in the AI panel's tab strip, or a compact icon row in the collapsed rail — view models
/// are shared across both, so the tab's icon follows
/// <see cref="WorkspaceTabTemplateSelector"/>'s compact template. An agent item still dispatches an
/// explicit kind so agent tabs move per tab clicked inside the item's Harness menu; with no item
/// harness available it falls back to the shell. This keeps every workspace tab view bound to one
/// visual model.
/// </summary>
public abstract partial class WorkspaceTabViewModel : ObservableObject
{
    /// <summary>The owning panel — every workspace tab data template reads <c>Panel.Workspace</c>.</summary>
    protected AiPanelViewModel Panel { get; }

    /// <summary>The panel-only tab identity: "terminal:3" or "agent:&lt;session id&gt;".</summary>
    public string Key { get; }

    /// <summary>Visible tab text for the full rail and the tooltip in the collapsed icon rail.</summary>
    public abstract string Title { get; }

    /// <summary>Optional tooltip override. Terminal tabs expose the runtime agent's latest "Lucide
    /// name — description" line here (Home decks only — the per-repo project drawer keeps the tab
    /// title plain); when empty the view falls back to the row's
    /// <see cref="ItemAgentViewModel.Tooltip"/>. Default null, so workspace and agent tabs need no
    /// override.</summary>
    public virtual string Tooltip => null;

    /// <summary>
    /// Required on every tab because the compact rail template always draws a glyph, even when
    /// BrandIcon is set.
    /// </summary>
    public abstract LucideIconKind Glyph { get; }

    /// <summary>Optional Bootstrap brand icon override. Terminal tabs expose the selected harness
    /// here so the collapsed rail shows a filled brand mark instead of a thin generic glyph;
    /// workspace and agent tabs return null to keep their Lucide icons.</summary>
    public virtual Avalonia.Media.Geometry BrandIcon => null;

    /// <summary>Whether the compact template should show the close button. Terminal tabs return
    /// <see cref="WorkspaceTerminalTabViewModel.IsPrimary"/>'s inverse; other tabs default to false.</summary>
    public virtual bool IsCloseable => false;

    /// <summary>The Git-detail prototype's synthetic tab exposes this model so the destination body and
    /// tab manager stay in the panel's normal transient-switch shape. Null for real tabs.</summary>
    public virtual WorktreeDetailViewModel GitDetail => null;

    /// <summary>The Project Review tab projects its own node so the shared tab template can reuse
    /// the row status-badge layout without pretending the tab has a git worktree.</summary>
    public virtual WorkspaceRowViewModel ReviewBadgeNode => null;

    /// <summary>
    /// Each subclass decides where selection state lives; implementations must raise a change for
    /// IsSelected whenever the answer changes.
    /// </summary>
    public abstract bool IsSelected { get; set; }

    /// <summary>
    /// Internal so only the panel, which owns selection state, announces changes; tabs never raise
    /// this for themselves.
    /// </summary>
    internal void RaiseIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));

    protected WorkspaceTabViewModel(AiPanelViewModel panel, string key)
    {
        Panel = panel;
        Key = key;
    }

    /// <summary>
    /// The generated CloseCommand stays available on every tab; the base CloseCore does nothing, so
    /// closing has an effect only where a subclass overrides it, and IsCloseable decides whether
    /// the button appears.
    /// </summary>
    [RelayCommand]
    private void Close() => CloseCore();

    protected virtual void CloseCore()
    {
    }
}

/// <summary>One horizontal tab — a terminal or an agent — in the AI panel's tab strip. A thin
/// projection over the panel's chat server and session data (<c>Harness</c>, <c>SessionTitle</c>,
/// …): the panel's selection and summary handling already owns all of that. A terminal tab fronts
/// the panel's runtime-selected agent, with per-tab kind/title/startup data; an agent tab fronts an
/// external session's live
/// terminal. The panel builds one of this per tab on demand and caches them, so there's a
/// stable object to bind the tab content to.</summary>
public sealed class WorkspaceTerminalTabViewModel : WorkspaceTabViewModel
{
    /// <summary>When this tab was created, in UTC.</summary>
    public System.DateTime StartedAtUtc { get; } = System.DateTime.UtcNow;

    /// <summary>The working directory the panel started this tab's terminal in — also its identity
    /// for reuse: asking for a terminal tab in a directory that already has one selects that tab.
    /// (Several tabs may share a directory, but each directory's <i>first</i> tab is reused rather
    /// than duplicated.)</summary>
    public string Directory { get; }

    /// <summary>The single-line status of what this terminal's agent is doing — the agent-tab card's
    /// plain-English description of its tool calls ('Editing A.cs', 'Running dotnet test'), or the
    /// agent's own title. Null until an agent generates one (today only Copilot — Claude Code and
    /// OpenCode don't title a session until it's long gone); the card then names the harness instead.
    /// The full markdown answer is in the card's "See more" window, kept by
    /// <see cref="AiPanelViewModel.TabSummaryText"/>.</summary>
    public string SessionTitle => Panel.SessionTitleForTab(this);

    /// <summary>Primary tabs derive the project's title; opened tabs keep their explicit title.</summary>
    private string BaseTitle => IsPrimary ? Panel.BaseTitleForTab(this) : _openedTitle;
    /// <summary>
    /// Used only while IsPrimary is false; a primary tab ignores the title passed to the
    /// constructor and derives its title from the panel each time it is read.
    /// </summary>
    private readonly string _openedTitle;

    /// <summary>Rail label = the agent description when present, otherwise the base title.</summary>
    public override string Title => SessionTitle ?? BaseTitle;

    /// <summary>Collapsed-rail tooltip: the one-line agent description when present; the visible tab
    /// title remains the fallback for closeable tabs and shell primary tabs without a summary.</summary>
    public override string Tooltip => SessionTitle;

    /// <summary>True while this tab is projecting and dispatching the panel's primary slot.</summary>
    public bool IsPrimary { get; }

    /// <summary>Primary tab can never be closed — watch/graph owns that lifecycle.</summary>
    public override bool IsCloseable => !IsPrimary;

    /// <summary>When set, the terminal started in <see cref="Directory"/> is launched with this
    /// harness and system-prompt-file path instead of the panel's current harness and generic Zensavex
    /// system prompt. The external-agent panel sets this to the repo's seeded instructions file and
    /// that agent harness (<c>codex --append-system-prompt-file … -- &lt;prompt&gt;</c>,
    /// <c>claude</c>/<c>opencode</c> with the file or an optional short routing prompt, where
    /// supported), preceded by any per-repo / global "seed agent with …" construct. Null for normal
    /// project worktrees.</summary>
    public TerminalStartup? ExplicitStartup { get; }

    /// <summary>Per-tab harness kind. Terminal tabs vary independently — explicit-seed tabs carry their
    /// agent's literal kind; ordinary project worktree tabs delegate to the panel's current harness —
    /// so switching a project's harness has to restart the terminal; the panel bumps a counter each
    /// time this value changes, and <see cref="AiPanelViewModel"/>'s terminal-start path folds it into
    /// its cache key, so changing harness caches a terminal under a new key and the old one under its
    /// own (never bound to the panel's current harness) rather than retyping over it.</summary>
    public string HarnessKind => Panel.HarnessKindForTab(this);

    /// <summary>Terminal tabs take both icons from their harness: the filled brand mark and the
    /// Lucide glyph.</summary>
    public override Avalonia.Media.Geometry BrandIcon => Zensavex.App.Services.HarnessIcons.BrandFor(HarnessKind);
    /// <summary>
    /// Glyph and BrandIcon are recomputed on every read from HarnessKind, which the panel may
    /// change; there is no cached copy to keep in sync beyond the change notifications.
    /// </summary>
    public override LucideIconKind Glyph => Zensavex.App.Services.HarnessIcons.GlyphFor(HarnessKind);

    /// <summary>
    /// Selection lives in the panel, not in this tab; the getter asks the panel, so the panel must
    /// call RaiseIsSelectedChanged on each affected tab whenever its selection moves, or bound
    /// views keep a stale highlight.
    /// </summary>
    public override bool IsSelected
    {
        // Session-key dispatch applies the same route the tab selection would apply. With extra
        // terminal tabs, the panel returns this tab's project-local key while it projects the
        // primary transiently; otherwise the tab's own key stays selected.
        get => Panel.IsTabSelected(Key);
        set
        {
            // Setting false is ignored on purpose: a tab is deselected only when another is
            // selected, so a two-way binding clearing the flag cannot leave the strip with nothing
            // selected.
            if (value) Panel.SelectTab(Key);
        }
    }

    /// <summary>
    /// Key must be unique within the panel, because selection, close and the per-tab lookups all go
    /// through it; isPrimary is fixed for the tab's lifetime, so a tab never moves into or out of
    /// the primary slot.
    /// </summary>
    public WorkspaceTerminalTabViewModel(AiPanelViewModel panel, string key, string directory, string title, bool isPrimary, TerminalStartup? explicitStartup)
        : base(panel, key)
    {
        Directory = directory;
        _openedTitle = title;
        IsPrimary = isPrimary;
        ExplicitStartup = explicitStartup;
    }

    /// <summary>
    /// Tooltip and Title both read SessionTitle, so all three must be raised together when the
    /// panel's session title for this tab changes; raising only SessionTitle would leave the rail
    /// label and tooltip showing the old text.
    /// </summary>
    internal void RaiseTitleChanged()
    {
        OnPropertyChanged(nameof(SessionTitle));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Tooltip));
    }

    /// <summary>
    /// Title is raised here as well because BaseTitle for a primary tab comes from the panel and
    /// can depend on the harness; BrandIcon and Glyph are both derived from HarnessKind and go
    /// stale unless raised together.
    /// </summary>
    internal void RaiseHarnessChanged()
    {
        OnPropertyChanged(nameof(HarnessKind));
        OnPropertyChanged(nameof(BrandIcon));
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>User initiated close from the tab row.</summary>
    protected override void CloseCore() => Panel.CloseTab(Key);
}
