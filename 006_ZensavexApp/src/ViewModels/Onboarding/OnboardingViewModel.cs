using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// One checklist stage.
/// </summary>
public sealed partial class ChecklistItemViewModel : ObservableObject
{
    /// <summary>
    /// The key is fixed at construction, while everything shown is replaced through Set.
    /// </summary>
    internal ChecklistItemViewModel(string key) => Key = key;

    /// <summary>
    /// The step's stable identity.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// Changing State re-raises all five derived flags, so a binding on IsCurrentButton or
    /// IsCurrentPanel refreshes even though only the state changed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDone), nameof(IsCurrent),
        nameof(IsPending), nameof(IsCurrentButton), nameof(IsCurrentPanel))]
    private ChecklistItemState state;

    public bool IsDone => State == ChecklistItemState.Done;

    public bool IsCurrent => State == ChecklistItemState.Current;

    public bool IsPending => State == ChecklistItemState.Pending;

    /// <summary>
    /// Clickability only feeds the two current-stage flags; Done and Pending rows render the same
    /// whether clickable or not.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCurrentButton), nameof(IsCurrentPanel))]
    private bool isClickable = true;

    /// <summary>
    /// The stage is current and clickable - the whole segment is drawn as a button.
    /// </summary>
    public bool IsCurrentButton => IsCurrent && IsClickable;

    /// <summary>
    /// The stage is current but not clickable - a plain, non-interactive panel.
    /// </summary>
    public bool IsCurrentPanel => IsCurrent && !IsClickable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMeta))]
    private string? meta;

    /// <summary>
    /// Null and empty both count as no meta, so an empty string hides the meta text just as null
    /// does.
    /// </summary>
    public bool HasMeta => !string.IsNullOrEmpty(Meta);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    private string? detail;

    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAction))]
    private string? actionLabel;

    /// <summary>
    /// Without a label the action is hidden, even if a command is attached.
    /// </summary>
    public bool HasAction => !string.IsNullOrEmpty(ActionLabel);

    /// <summary>
    /// A blocker the user must act on, not status that merely exists.
    /// </summary>
    [ObservableProperty]
    private bool isAttention;

    /// <summary>
    /// The stage's title, painted as the row's bold sentence.
    /// </summary>
    [ObservableProperty]
    private string title = "";

    /// <summary>Invoked when the clickable segment is activated.</summary>
    public IAsyncRelayCommand? Command { get; internal set; }

    /// <summary>
    /// Applies the stage's whole state in one call; a stage is clickable unless told otherwise.
    /// </summary>
    internal void Set(ChecklistItemState state, string title, string? meta = null, string? detail = null,
        string? actionLabel = null, bool isAttention = false, bool isClickable = true)
    {
        // State is assigned before IsClickable, so for a moment the old clickability pairs with
        // the new state; the two current-stage flags settle only after the last assignment.
        State = state;
        Title = title;
        // Meta, detail and action label are always overwritten, so a call that omits them clears
        // whatever an earlier call showed.
        Meta = meta;
        Detail = detail;
        ActionLabel = actionLabel;
        IsAttention = isAttention;
        // Defaults to true on every call, so a stage made non-clickable must be told so again each
        // time it is set.
        IsClickable = isClickable;
    }
}

/// <summary>
/// One render-ready health line in the Getting-Started health strip: its own
/// <c>kind</c> for the glyph, an optional brand mark beside the state glyph, and an
/// optional retry button.
/// </summary>
public sealed partial class ChecklistStatusLineViewModel : ObservableObject
{
    /// <summary>
    /// The retry command and its visibility are passed separately, so the button can be shown with
    /// no command or hidden while a command exists.
    /// </summary>
    internal ChecklistStatusLineViewModel(string kind, string agentName, string label, string text,
        ChecklistStatusTone tone, bool showRetry, IAsyncRelayCommand? retry)
    {
        Kind = kind;
        AgentName = agentName;
        Label = label;
        Text = text;
        Tone = tone;
        ShowRetry = showRetry;
        RetryCommand = retry;
    }

    /// <summary>
    /// The agent kind key. Drives the brand-mark and glyph lookup.
    /// </summary>
    public string Kind { get; }

    /// <summary>
    /// The bold name in front of the colon - distinct from <see cref="Label"/>.
    /// </summary>
    public string AgentName { get; }

    /// <summary>The agent-kind label painted after the name.</summary>
    public string Label { get; }

    /// <summary>The status sentence painted after the colon.</summary>
    public string Text { get; }

    /// <summary>
    /// An empty sentence hides the text after the colon while the name and label stay visible.
    /// </summary>
    public bool HasText => !string.IsNullOrEmpty(Text);

    public ChecklistStatusTone Tone { get; }

    /// <summary>
    /// Good, Attention and Bad are mutually exclusive; any other tone leaves all three flags false.
    /// </summary>
    public bool IsGood => Tone == ChecklistStatusTone.Good;

    public bool IsAttention => Tone == ChecklistStatusTone.Attention;

    public bool IsBad => Tone == ChecklistStatusTone.Bad;

    /// <summary>
    /// Whether the retry button is shown.
    /// </summary>
    public bool ShowRetry { get; }

    /// <summary>
    /// The repair for this row. Null when nothing routes.
    /// </summary>
    public IAsyncRelayCommand? RetryCommand { get; }

    /// <summary>
    /// The agent's brand mark. Null when none is available - the row then shows
    /// the state glyph alone.
    /// </summary>
    public Avalonia.Media.Geometry? Brand => HarnessIcons.BrandFor(Kind);

    /// <summary>
    /// Brand lookup runs again on every read; the kind is fixed for the row's lifetime, so the
    /// answer does not change.
    /// </summary>
    public bool HasBrand => Brand is not null;

    /// <summary>
    /// The Lucide state glyph, painted beside the brand mark.
    /// </summary>
    public LucideIconKind Glyph => HarnessIcons.GlyphFor(Kind);
}

/// <summary>
/// What one status probe saw, before that is turned into a painted row.
/// </summary>
/// <param name="InstalledThisRun">True for a harness whose binary was installed during
/// this run.</param>
internal sealed record ChecklistAgentStatus(
    string Kind,
    ChecklistStatusOutcome Outcome,
    string? Message = null,
    bool InstalledThisRun = false);

/// <summary>
/// Everything the Getting-Started checklist can already see, together with the
/// <see cref="AgentStatuses"/> the probes report.
/// </summary>
internal sealed record GettingStartedChecklistFacts(
    OnboardingSetupSnapshot Setup,
    FirstLaunchStatus FirstLaunch,
    string? TargetName = null,
    bool DidNotStart = false,
    FolderSessionRefusal? Refusal = null,
    IReadOnlyList<ChecklistAgentStatus>? AgentStatuses = null,
    string? SessionName = null);
