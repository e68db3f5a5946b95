using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The editor for one workflow. One session holds the state of the file on disk: the header, a
/// name draft, the banners, the YAML tab and the canvas beside it. The palette, the inspector
/// and undo all ride the session's one edit path, so a keystroke, a drag and an inspector field
/// are the same kind of step.
/// </summary>
/// <remarks>
/// The two views are one document in two representations: the session keeps the text and the
/// document, and this view model only delegates. The name is edited in the header and goes
/// through <see cref="Dispatch" /> like any other edit; a pending YAML draft takes the rename
/// away until it is saved or reverted.
/// </remarks>
public sealed partial class WorkflowEditorViewModel : ViewModelBase
{
    /// <summary>The key the name command edits.</summary>
    private const string NameKey = "name";

    /// <summary>The words shown when the session cannot show the workflow as YAML.</summary>
    internal const string CannotShowYamlMessage = "Zensavex could not show this workflow as YAML. Open it in your default editor.";

    /// <summary>The reason the Switch to canvas button carries when the source does not open as a workflow.</summary>
    internal const string NothingToDrawReason = "Nothing to draw: this file does not open as a workflow";

    /// <summary>The action label on the delete toast.</summary>
    internal const string UndoAction = "Undo";

    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly WorkflowEditorSession _session;
    private bool _lastNeedsSaving;
    private bool _applyingRunSettings;
    private bool _yamlShown;
    private WorkflowDocument? _problemsOf;
    private WorkflowDocument? _pushedDocument;
    private WorkflowSurfaceState? _pushed;
    private WorkflowDocument? _inspectedDocument;
    private bool? _inspectedCanEdit;
    private string _shownName = string.Empty;

    public WorkflowEditorViewModel(
        IServiceScopeFactory? scopeFactory,
        WorkflowEditorSession session,
        WorkflowRunSettings runSettings,
        WorkflowSurfaceKind? surfaceKind = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(runSettings);

        _scopeFactory = scopeFactory;
        _session = session;

        startPolicy = runSettings.Start;
        background = runSettings.Background;

        // With no surface kind given, the default surface is resolved with a null language.
        SurfaceKind = surfaceKind ?? WorkflowSurfaces.Default.Resolve(language: null);

        // The body, its palette and its inspector are three view models over one edit path:
        // whatever a chrome raises is applied through Dispatch.
        Surface = SurfaceKind.CreateViewModel(new WorkflowSurfaceHost(Dispatch));
        Palette = new WorkflowPaletteViewModel(Dispatch, Surface);
        Inspector = new WorkflowInspectorViewModel(
            Dispatch,
            Surface,
            new WorkflowInspectorSuggestions(scopeFactory),
            showYaml: () => ShowYaml(),
            renameNode: id => _ = RenameNodeAsync(id));

        // The inspector's text fields keep drafts of their own; the header's Save has to know
        // about them.
        Inspector.DraftChanged += (_, _) => { UpdateSaveState(); RaiseIfNeedsSavingChanged(); };

        Yaml = new WorkflowYamlViewModel(this, session);
        // Text edits and parses arrive from the YAML view. An edit resyncs everything, while a
        // parse refreshes only the header.
        Yaml.Edited += (_, _) => Sync();
        Yaml.Parsed += (_, _) => RefreshFromParse();

        // The starting tab comes from the session, so the first Sync does not treat it as a
        // switch.
        _yamlShown = _session.IsYamlActive;

        // The first Sync fills the header, banners and both views before the view binds.
        Sync();
    }

    /// <summary>The file's stem: the workflow's identity.</summary>
    public string Id => _session.Id;

    /// <summary>The one edit path's seat; the inspector's suggestions read its element ids through it.</summary>
    internal WorkflowEditorSession Session => _session;

    /// <summary>The source-code tab.</summary>
    public WorkflowYamlViewModel Yaml { get; }

    /// <summary>The graph editor in use; <see cref="Surface" /> is its body view model.</summary>
    public WorkflowSurfaceKind SurfaceKind { get; }

    /// <summary>The graph editor's body; same seat as <see cref="Yaml" />.</summary>
    public WorkflowSurfaceViewModel Surface { get; }

    /// <summary>The chrome's node palette.</summary>
    public WorkflowPaletteViewModel Palette { get; }

    /// <summary>The chrome's node inspector.</summary>
    public WorkflowInspectorViewModel Inspector { get; }

    /// <summary>
    /// Toasts for undo on remove, reloads and restores. The view sets it once when it attaches;
    /// a null service shows nothing, and the edit still happens.
    /// </summary>
    public IToastService? Toasts { get; set; }

    /// <summary>Raised when <see cref="NeedsSaving" /> changed.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Raised when the user asks to close the editor without discarding anything.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Raised when the editor may close: a missing file being let go of.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised with the stem of a file next door: the missing-file banner's "Open <name>".</summary>
    public event EventHandler<string>? LookAlikeRequested;

    /// <summary>Raised once the user has chosen a file name in the Save as dialog and Zensavex wrote it.</summary>
    public event EventHandler<WorkflowCopySaved>? CopySaved;

    /// <summary>Raised with the id of a node a finding revealed on the canvas.</summary>
    public event EventHandler<string>? NodeRevealed;

    /// <summary>True when the name is not editable.</summary>
    public bool IsNameReadOnly => !CanRename;

    /// <summary>The header's save status line.</summary>
    public string StatusText => IsDirty ? "Unsaved changes" : "Saved";

    /// <summary>False when the name is fixed: read-only, no document, busy, or a YAML draft pending.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNameReadOnly))]
    private bool canRename;

    [ObservableProperty]
    private string? renameTooltip;

    /// <summary>True while the session's document has unsaved changes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(NeedsSaving))]
    private bool isDirty;

    /// <summary>True when the file cannot be edited here.</summary>
    [ObservableProperty]
    private bool isReadOnly;

    /// <summary>True when the save button is pressable: something to save and the open text parses.</summary>
    [ObservableProperty]
    private bool canSave;

    /// <summary>What the save button explains when it is greyed out; null stays silent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaveTooltip))]
    private string? saveTooltip;

    /// <summary>The name the header shows: the workflow's name, or the stem when it has none.</summary>
    [ObservableProperty]
    private string name = string.Empty;

    /// <summary>The header's name field.</summary>
    [ObservableProperty]
    private string nameDraft = string.Empty;

    /// <summary>The service the workflow's trigger listens to.</summary>
    [ObservableProperty]
    private WorkflowTriggerService trigger = WorkflowTriggerPresentation.Zensavex;

    /// <summary>The header's count indicator: "Valid", or the number of errors or warnings.</summary>
    [ObservableProperty]
    private string issuesText = "Valid";

    [ObservableProperty]
    private NavTone issuesTone = NavTone.Green;

    [ObservableProperty]
    private LucideIconKind issuesIcon = LucideIconKind.CircleCheckBig;

    /// <summary>
    /// False while the canvas cannot draw the document. The header's Tab switch greys out then,
    /// and its tooltip is the reason.
    /// </summary>
    [ObservableProperty]
    private bool canShowCanvas = true;

    /// <summary>The validation diagnostics of the document the canvas shows.</summary>
    public ObservableCollection<WorkflowProblemViewModel> CanvasProblems { get; } = [];

    /// <summary>What the header's canvas/YAML switch explains when it is greyed out; null stays silent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCanvasBlockedReason))]
    private string? canvasBlockedReason;

    /// <summary>True when the canvas switch has a reason to show.</summary>
    public bool HasCanvasBlockedReason => CanvasBlockedReason is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutoStart), nameof(IsAskFirst))]
    private WorkflowStartPolicy startPolicy;

    /// <summary>The "Background: On" toggle: persisted the moment it changes.</summary>
    [ObservableProperty]
    private bool background;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeRunSettings))]
    private bool isSavingRunSettings;

    /// <summary>The "Start:" segmented control's two sides. Exclusive by construction.</summary>
    public bool IsAutoStart
    {
        get => StartPolicy == WorkflowStartPolicy.Auto;
        set { if (value) _ = SetStartPolicyAsync(WorkflowStartPolicy.Auto); }
    }

    public bool IsAskFirst
    {
        get => StartPolicy == WorkflowStartPolicy.Ask;
        set { if (value) _ = SetStartPolicyAsync(WorkflowStartPolicy.Ask); }
    }

    /// <summary>Both run controls are disabled together while a setting is being saved.</summary>
    public bool CanChangeRunSettings => !IsSavingRunSettings;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowBanner), nameof(ShowReload), nameof(ShowOpenDiskText),
        nameof(ShowKeepMine), nameof(ShowOpenLookAlike), nameof(ShowSaveAgain), nameof(ShowCloseMissing))]
    private WorkflowEditorBannerKind bannerKind;

    /// <summary>The kind's explanation under the title; null when the title says it all.</summary>
    [ObservableProperty]
    private string? bannerDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOpenLookAlike), nameof(ShowSaveAgain), nameof(ShowCloseMissing), nameof(OpenLookAlikeLabel))]
    private string? lookAlikeId;

    [ObservableProperty]
    private string bannerTitle = string.Empty;

    [ObservableProperty]
    private NavTone bannerTone = NavTone.Blue;

    [ObservableProperty]
    private LucideIconKind bannerIcon = LucideIconKind.Info;

    public bool ShowBanner => BannerKind != WorkflowEditorBannerKind.None;

    public bool ShowReload => BannerKind is WorkflowEditorBannerKind.ChangedOnDisk;

    public bool ShowOpenDiskText => BannerKind is WorkflowEditorBannerKind.ChangedOnDiskInvalid;

    public bool ShowKeepMine => BannerKind is WorkflowEditorBannerKind.ChangedOnDisk or WorkflowEditorBannerKind.ChangedOnDiskInvalid;

    public bool ShowOpenLookAlike => BannerKind is WorkflowEditorBannerKind.Missing && LookAlikeId is not null;

    public bool ShowSaveAgain => BannerKind is WorkflowEditorBannerKind.Missing && LookAlikeId is null;

    public bool ShowCloseMissing => BannerKind is WorkflowEditorBannerKind.Missing && LookAlikeId is null;

    public string OpenLookAlikeLabel => $"Open {LookAlikeId}";

    /// <summary>The workflow's file name: the stem and the workflow extension.</summary>
    public string FileName => Id + ".workflow.yaml";

    /// <summary>
    /// Copies the session's state back into this view model: the body, the inspector, the header,
    /// the banners and the tabs.
    /// </summary>
    internal void Sync()
    {
        Yaml.Sync();
        PushInspector();
        SyncBody();

        Palette.CanAdd = _session.CanEdit;
        IsBusy = _session.IsBusy;
        IsReadOnly = _session.IsReadOnly;
        IsDirty = _session.IsDirty;

        // A pending YAML draft blocks renaming in the header, because a name edit would go through
        // the document the text has not replaced yet.
        CanRename = !_session.IsReadOnly && _session.HasDocument && !_session.HasPendingYaml && !_session.IsBusy;
        // The tooltip explains only the YAML-draft case. Read-only, busy or missing-document
        // states stay silent.
        RenameTooltip = _session.HasPendingYaml && !_session.IsReadOnly
            ? "Save or revert the YAML first to rename here"
            : null;

        RefreshFromParse();
        UpdateBanner();
        RaiseIfNeedsSavingChanged();
    }

    /// <summary>Raises <see cref="NeedsSaving" /> and <see cref="StateChanged" /> when the predicate flipped.</summary>
    private void RaiseIfNeedsSavingChanged()
    {
        // Only a flip is announced. Sync can call this many times in a row without raising
        // StateChanged each time.
        if (NeedsSaving == _lastNeedsSaving)
        {
            return;
        }

        _lastNeedsSaving = NeedsSaving;
        OnPropertyChanged(nameof(NeedsSaving));
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads the shown document back into the header: the name, the trigger and the issue count.
    /// In the YAML tab the last parse is shown when there is one.
    /// </summary>
    private void RefreshFromParse()
    {
        var current = _session.HasDocument ? _session.Current : null;
        // The YAML tab reports its latest parse, even one the session has not taken on. It falls
        // back to the session's document when the text has not parsed.
        var shown = _yamlShown ? Yaml.LastParse?.Document ?? current : current;

        // A blank workflow name shows the file stem instead.
        var shownName = NonBlank(shown?.Graph.Name) ?? Id;
        // The draft follows the shown name only while it still equals the name shown last time. A
        // draft the user has typed differs from that name, so a new parse or edit leaves it alone.
        if (string.Equals(NameDraft, _shownName, StringComparison.Ordinal))
        {
            NameDraft = shownName;
        }

        _shownName = shownName;
        Name = shownName;

        var triggerNode = shown?.Graph.Nodes.FirstOrDefault(n => n.Type == WorkflowNodeType.Trigger);
        // With no document the trigger shows None. A document without a trigger node passes null
        // to ServiceFor.
        Trigger = shown is null
            ? WorkflowTriggerPresentation.None
            : WorkflowTriggerPresentation.ServiceFor(triggerNode?.GetText("event"));

        // The YAML tab counts its own parse diagnostics. The canvas counts its problem list, where
        // anything that is not an error is a warning.
        var errors = _yamlShown ? Yaml.ErrorCount : CanvasProblems.Count(p => p.IsError);
        var warnings = _yamlShown ? Yaml.WarningCount : CanvasProblems.Count - errors;
        if (errors > 0)
        {
            IssuesText = Count(errors, "error");
            IssuesTone = NavTone.Red;
            IssuesIcon = LucideIconKind.CircleAlert;
        }
        else if (warnings > 0)
        {
            IssuesText = Count(warnings, "warning");
            IssuesTone = NavTone.Amber;
            IssuesIcon = LucideIconKind.TriangleAlert;
        }
        else
        {
            IssuesText = "Valid";
            IssuesTone = NavTone.Green;
            IssuesIcon = LucideIconKind.CircleCheckBig;
        }

        // On the canvas side, HasProblems is raised by SyncBody when the list is rebuilt. In the
        // YAML tab the list can change with any parse, so it is raised on every refresh.
        if (_yamlShown)
        {
            OnPropertyChanged(nameof(HasProblems));
        }

        UpdateSaveState();
        UpdateCanvasSwitch();
    }

    /// <summary>Updates the save button's state and its tooltip.</summary>
    private void UpdateSaveState()
    {
        var error = _session.TextError;
        // A text error disables Save even when there is something to save, because the open text
        // cannot be written as a document.
        CanSave = CanSaveByKey && error is null;
        SaveTooltip = _session.IsReadOnly
            ? null
            : error is not null
                ? $"Fix the YAML first · line {error.Line}"
                : _session.Banner == WorkflowDiskBanner.Missing
                    ? "The file is missing on disk — use Save again"
                    : null;
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Picks the banner from the session's disk state, then from why the file is read-only.</summary>
    private void UpdateBanner()
    {
        // The look-alike is offered only under the missing banner. Any other banner clears it.
        LookAlikeId = _session.Banner == WorkflowDiskBanner.Missing ? _session.LookAlikeId : null;

        // Disk banners take precedence over the read-only reasons. A file that is both changed on
        // disk and read-only shows the disk banner.
        var kind = _session.Banner switch
        {
            WorkflowDiskBanner.ChangedOnDisk => WorkflowEditorBannerKind.ChangedOnDisk,
            WorkflowDiskBanner.ChangedOnDiskInvalid => WorkflowEditorBannerKind.ChangedOnDiskInvalid,
            WorkflowDiskBanner.Missing => WorkflowEditorBannerKind.Missing,
            _ => _session.ReadOnlyReason switch
            {
                WorkflowReadOnlyReason.NewerSchema => WorkflowEditorBannerKind.NewerSchema,
                WorkflowReadOnlyReason.Link => WorkflowEditorBannerKind.Link,
                WorkflowReadOnlyReason.TooLarge => WorkflowEditorBannerKind.TooLarge,
                WorkflowReadOnlyReason.NotUtf8 => WorkflowEditorBannerKind.NotUtf8,
                _ => WorkflowEditorBannerKind.None,
            },
        };

        var (title, detail, tone, icon) = kind switch
        {
            WorkflowEditorBannerKind.ChangedOnDisk => (
                "Changed on disk",
                "The file was saved outside Zensavex while you have unsaved changes.",
                NavTone.Amber,
                LucideIconKind.TriangleAlert),
            WorkflowEditorBannerKind.ChangedOnDiskInvalid => (
                $"Changed on disk · line {_session.DiskTextError?.Line ?? 1} — the file no longer parses",
                _session.DiskTextError?.Message,
                NavTone.Amber,
                LucideIconKind.TriangleAlert),
            WorkflowEditorBannerKind.Missing => (
                "Missing on disk",
                LookAlikeId is { } other
                    ? $"{FileName} is gone; {other}.workflow.yaml holds the same text — renamed outside Zensavex?"
                    : $"{FileName} is no longer in the library folder. Save again writes it anew.",
                NavTone.Red,
                LucideIconKind.CircleAlert),
            WorkflowEditorBannerKind.NewerSchema => (
                "Made by a newer Zensavex — read-only",
                "This file uses a format version this Zensavex does not know. Update Zensavex to edit it.",
                NavTone.Blue,
                LucideIconKind.Lock),
            WorkflowEditorBannerKind.Link => (
                "A link — not edited by Zensavex",
                "Zensavex never replaces a linked file. Edit the file it points to.",
                NavTone.Blue,
                LucideIconKind.Link),
            WorkflowEditorBannerKind.TooLarge => (
                "Too large to edit",
                _session.TextError?.Message,
                NavTone.Blue,
                LucideIconKind.Lock),
            WorkflowEditorBannerKind.NotUtf8 => (
                "Not UTF-8 — read-only",
                "Some bytes of this file are not UTF-8 and would be replaced by a save. Save it as UTF-8 in another editor to edit it here.",
                NavTone.Blue,
                LucideIconKind.Lock),
            _ => (string.Empty, (string?)null, NavTone.Blue, LucideIconKind.Info),
        };

        BannerTitle = title;
        BannerDetail = detail;
        BannerTone = tone;
        BannerIcon = icon;
        // The kind is set last. The Show* flags it raises then read a title and detail that
        // already match.
        BannerKind = kind;
    }

    /// <summary>
    /// True while the user has something to save: an edited document, an edited name, an
    /// inspector draft, or a file that went missing on disk.
    /// </summary>
    public bool NeedsSaving => IsDirty || HasNameDraft || HasInspectorDraft || _session.Banner == WorkflowDiskBanner.Missing;

    /// <summary>True when the save button's own tooltip is worth showing.</summary>
    public bool HasSaveTooltip => SaveTooltip is not null;

    /// <summary>True when a save could do something: something to save, not busy, not read-only and not missing on disk.</summary>
    private bool CanSaveByKey => (IsDirty || HasNameDraft || HasInspectorDraft) && !_session.IsBusy && !_session.IsReadOnly && _session.Banner != WorkflowDiskBanner.Missing;

    /// <summary>True when the inspector holds a value it has not committed yet.</summary>
    private bool HasInspectorDraft => Inspector.HasPendingDraft;

    /// <summary>True while the name draft differs from the shown name.</summary>
    private bool HasNameDraft => CanRename && !string.IsNullOrWhiteSpace(NameDraft) && !string.Equals(NameDraft.Trim(), Name, StringComparison.Ordinal);

    /// <summary>True while the session has a step to take back.</summary>
    public bool CanUndo => _session.CanUndo;

    /// <summary>True while the session has a step to take back over again.</summary>
    public bool CanRedo => _session.CanRedo;

    /// <summary>True while the body shows the source: setting it to on switches.</summary>
    public bool IsYamlShown
    {
        get => _yamlShown;
        // Only a true value acts. The toggle's false half is handled by the other property, and an
        // unchanged value is ignored.
        set { if (value && !_yamlShown) ShowYaml(); }
    }

    /// <summary>The other half of the switch.</summary>
    public bool IsCanvasShown
    {
        get => !_yamlShown;
        set { if (value && _yamlShown) ShowCanvas(); }
    }

    /// <summary>Switches the body to the source.</summary>
    /// <remarks>
    /// When the session cannot enter the YAML tab, the switch is put back and the reason is
    /// shown.
    /// </remarks>
    [RelayCommand]
    private void ShowYaml()
    {
        if (_yamlShown)
        {
            return;
        }

        // The source is generated from the document the inspector holds, so its pending
        // fields are committed first.
        Inspector.CommitPending();

        // A null result means the session stayed on the canvas. The toggles are raised again so
        // the click does not appear to switch.
        if (_session.EnterYaml() is null)
        {
            RaiseTabRefused();
            _ = ShowErrorAsync("Couldn't show the YAML", CannotShowYamlMessage);
            return;
        }

        Sync();
    }

    /// <summary>Leaves the source for the canvas when the session accepts the text.</summary>
    /// <remarks>
    /// A text that cannot be applied keeps the body in the YAML tab, and the switch shows the
    /// tab that is still on.
    /// </remarks>
    [RelayCommand]
    private void ShowCanvas()
    {
        if (!_yamlShown)
        {
            return;
        }

        // The text is parsed first, so LeaveYaml judges what is in the editor now and not a stale
        // parse.
        Yaml.FlushParse();
        _session.LeaveYaml();

        Sync();

        // If the session is still in YAML after Sync, the text was not accepted.
        if (_yamlShown)
        {
            RaiseTabRefused();
        }
    }

    /// <summary>The diagnostics of the shown tab: the YAML tab's own list, or the canvas's.</summary>
    public ObservableCollection<WorkflowProblemViewModel> Problems => _yamlShown ? Yaml.Problems : CanvasProblems;

    /// <summary>True when the tab's diagnostics list has anything in it.</summary>
    public bool HasProblems => Problems.Count > 0;

    /// <summary>Shows one finding: in the source, or on the canvas when the finding has a node.</summary>
    [RelayCommand]
    private void RevealProblem(WorkflowProblemViewModel problem)
    {
        if (problem is null)
        {
            return;
        }

        if (_yamlShown)
        {
            // The source tab reveals its own rows.
            Yaml.RevealCommand.Execute(problem);
            return;
        }

        var id = problem.NodeId;
        // A finding whose node no longer exists in the current document reveals nothing on the
        // canvas.
        if (id is not null && _session.HasDocument && _session.Current.Graph.FindNode(id) is not null)
        {
            // Selected and brought in view, with the finding shown in the inspector.
            Surface.RevealNode(id);
            Inspector.RevealProblem(id, problem.Code, problem.Message);
            NodeRevealed?.Invoke(this, id);
        }
    }

    /// <summary>Puts the two toggles back where the session's state says: a click that the session refused does not switch the body.</summary>
    private void RaiseTabRefused() => RaiseTabChanged();

    /// <summary>The two toggles and the diagnostics list all read the body.</summary>
    private void RaiseTabChanged()
    {
        OnPropertyChanged(nameof(IsYamlShown));
        OnPropertyChanged(nameof(IsCanvasShown));
        OnPropertyChanged(nameof(Problems));
        OnPropertyChanged(nameof(HasProblems));
    }

    /// <summary>Shows whichever side the session's mode points at, and recomputes the canvas's diagnostics for a new document.</summary>
    private void SyncBody()
    {
        if (_session.IsYamlActive != _yamlShown)
        {
            _yamlShown = _session.IsYamlActive;
            RaiseTabChanged();
        }

        PushSurfaceState();

        // Diagnostics are rebuilt only for a new document instance, compared by reference. An
        // equal but new instance is treated as a new document.
        if (_session.HasDocument && !ReferenceEquals(_problemsOf, _session.Current))
        {
            _problemsOf = _session.Current;
            CanvasProblems.Clear();
            foreach (var problem in WorkflowProblemViewModel.From(_session.Current))
            {
                CanvasProblems.Add(problem);
            }

            // In the YAML tab, Problems points at the YAML list, so a changed canvas list is not
            // announced there.
            if (!_yamlShown)
            {
                OnPropertyChanged(nameof(HasProblems));
            }
        }
    }

    /// <summary>The state the surface renders, pushed once per document and write-access change.</summary>
    private void PushSurfaceState()
    {
        var canEdit = _session.CanEdit;
        WorkflowSurfaceState state;
        if (_session.HasDocument)
        {
            // The surface is updated only when the document instance or the write access changes.
            // Sync runs after every step, so redrawing on every call would reset the canvas for
            // nothing.
            if (ReferenceEquals(_pushedDocument, _session.Current) && _pushed?.CanEdit == canEdit)
            {
                return;
            }

            state = WorkflowSurfaceState.From(_session.Current, canEdit);
        }
        else
        {
            // Without a document the last pushed state stays on screen. Only its CanEdit flag
            // follows the session. Before anything was pushed there is nothing to carry over, so
            // nothing is sent.
            if (_pushed is null || _pushed.CanEdit == canEdit)
            {
                return;
            }

            state = _pushed with { CanEdit = canEdit };
        }

        Surface.Update(state);
        // The document is remembered only when there is one. A push made without a document leaves
        // the last document reference in place for the next comparison.
        if (_session.HasDocument)
        {
            _pushedDocument = _session.Current;
        }

        _pushed = state;
    }

    private void PushInspector()
    {
        var document = _session.HasDocument ? _session.Current : null;
        var canEdit = _session.CanEdit;
        // The inspector is refreshed only when the document instance or the write access changed.
        // A null document with unchanged access counts as no change.
        if (ReferenceEquals(document, _inspectedDocument) && _inspectedCanEdit == canEdit)
        {
            return;
        }

        _inspectedDocument = document;
        _inspectedCanEdit = canEdit;
        Inspector.Update(document, canEdit);
    }

    /// <summary>Applies whatever a text field has not committed yet.</summary>
    internal void CommitPending()
    {
        Inspector.CommitPending();
        Yaml.FlushParse();
    }

    /// <summary>The canvas switch's reason line: a YAML error, or a source that does not open as a workflow.</summary>
    private void UpdateCanvasSwitch()
    {
        string? reason = null;
        if (_yamlShown)
        {
            var last = Yaml.LastParse;
            var broken = _session.TextError;
            if (broken is not null && !_session.IsReadOnly)
            {
                reason = $"Fix the YAML first · line {broken.Line}";
            }
            else if (!_session.HasDocument)
            {
                // Without a document, the canvas can only open on a pending text that parses
                // as a workflow.
                if (!_session.HasPendingYaml || last?.Document is null)
                {
                    reason = NothingToDrawReason;
                }
            }
        }

        CanvasBlockedReason = reason;
        CanShowCanvas = reason is null;
    }

    /// <summary>Applies the name draft as a workflow-field edit, or puts the shown name back when there is nothing to apply.</summary>
    public void CommitName()
    {
        var candidate = NameDraft.Trim();
        if (!CanRename || string.Equals(candidate, Name, StringComparison.Ordinal))
        {
            NameDraft = Name;
            return;
        }

        // The name commits as an edit through the same single path as a keystroke and a drag:
        // the field follows the document that comes back.
        NameDraft = _shownName;
        Dispatch(new WorkflowEditorIntent.SetWorkflowField(NameKey, candidate));
    }

    /// <summary>
    /// The name row's escape: forget the draft and show the name again.
    /// </summary>
    public void CancelName() => NameDraft = Name;

    /// <summary>
    /// The body's one way to change the workflow, the same one the canvas's gestures take. A
    /// document that comes back changes both views; a refusal is a toast and nothing else.
    /// </summary>
    public WorkflowEditResult Dispatch(WorkflowEditorIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);

        var before = _session.Current;
        var result = _session.Apply(document => WorkflowIntents.Apply(document, intent));

        // A refusal's words are shown as they are.
        if (result.IsRefused && result.NeedsConfirmation is false)
        {
            Toasts?.Show(result.Refusal!);
        }

        Sync();

        // AfterApplied runs only when the session holds a different document instance than before.
        // An edit that applies but returns the same document selects nothing and offers no toast.
        if (!result.IsRefused && !ReferenceEquals(before, _session.Current))
        {
            AfterApplied(intent, result, before.Graph);
        }
        else if (result.NeedsConfirmation)
        {
            // A conversion that removes branches asks first; the answer only applies to the
            // document it was asked about.
            if (intent is WorkflowEditorIntent.ConvertConditionKind convert && !convert.Confirmed)
            {
                // The current document is captured so the answer can be matched against it later.
                // The call is not awaited, and its failures are handled inside it.
                _ = ConfirmConversionAsync(convert, result.RemovedBranches, _session.Current);
            }
        }

        return result;
    }

    /// <summary>Asks whether a conversion may remove branches, and applies it confirmed on yes.</summary>
    private async Task ConfirmConversionAsync(
        WorkflowEditorIntent.ConvertConditionKind convert, int removedBranches, WorkflowDocument asked)
    {
        // Without a scope factory, or once the node is gone from the asked-about document, the
        // question is skipped and nothing changes.
        if (_scopeFactory is null
            || asked.Graph.FindNode(convert.NodeId) is not { } subject)
        {
            return;
        }

        bool yes;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var dialog = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (dialog is null)
            {
                return;
            }

            yes = await dialog.ConfirmConvertSwitchToConditionAsync(
                WorkflowNodePresentation.NameLine(subject), subject.Id, removedBranches);
        }
        catch (Exception)
        {
            await ShowErrorAsync(
                "Couldn't convert the switch",
                "Zensavex could not ask about the branches the conversion removes. Nothing was changed.");
            return;
        }

        // The question was answered over a document that may have since moved on; a new
        // conversion asks again over its own list.
        if (yes && ReferenceEquals(_session.Current, asked))
        {
            // This goes back through Dispatch with Confirmed set, so the NeedsConfirmation branch
            // does not ask again.
            Dispatch(convert with { Confirmed = true });
        }
    }

    /// <summary>Asks for the node's new id and applies it as a rename.</summary>
    private async Task RenameNodeAsync(string nodeId)
    {
        // A read-only session or an unknown id ends the rename before any dialog is shown.
        if (!_session.CanEdit || _session.Current.Graph.FindNode(nodeId) is not { } node)
        {
            return;
        }

        var dialog = new RenameWorkflowNodeDialogViewModel(
            nodeId,
            node.Name,
            proposed => WorkflowIds.Validate(_session.Current, proposed, nodeId));
        try
        {
            // False here means no dialog service was there. The user's own cancel is read from
            // NewId below.
            if (!await ShowDialogAsync(dialog))
            {
                return;
            }
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't rename the node", "Zensavex could not show the Rename id dialog. Nothing was changed.");
            return;
        }

        var newId = dialog.NewId;
        // An empty answer, or the same id, is not an edit and is not dispatched.
        if (newId is not null && !string.Equals(newId, nodeId, StringComparison.Ordinal))
        {
            Dispatch(new WorkflowEditorIntent.RenameNode(nodeId, newId));
        }
    }

    /// <summary>What a canvas step asks of the body around it: select the node, connection or loop it made, or offer the Delete toast with an Undo action.</summary>
    private void AfterApplied(WorkflowEditorIntent intent, WorkflowEditResult result, WorkflowGraph before)
    {
        switch (intent)
        {
            case WorkflowEditorIntent.AddNode:
                if (result.NodeId is { } added)
                {
                    Surface.Select(new WorkflowSelection([added], Edge: null));
                    Surface.RevealNode(added);
                }

                break;

            case WorkflowEditorIntent.Connect:
                if (result.Edge is { } connection)
                {
                    Surface.Select(new WorkflowSelection([], WorkflowEdgeRef.Of(connection)));
                }

                break;

            case WorkflowEditorIntent.Delete delete:
                // The deletion confirms through a toast whose Undo button puts the whole
                // removal back; the document is captured so a toast that outlived a later edit
                // cannot undo a different one.
                var deleted = _session.Current;
                Toasts?.Show(
                    DeletedText(before, delete),
                    UndoAction,
                    () =>
                    {
                        // Only while the document is still the one that was deleted.
                        if (ReferenceEquals(_session.Current, deleted))
                        {
                            Undo();
                        }
                    });
                break;

            case WorkflowEditorIntent.RenameNode:
                if (result.NodeId is { } renamed)
                {
                    Surface.Select(new WorkflowSelection([renamed], Edge: null));
                }

                break;

            case WorkflowEditorIntent.CreateLoop:
                if (result.LoopId is { } created)
                {
                    Surface.Select(new WorkflowSelection([], Edge: null, LoopId: created));
                }

                break;
        }
    }

    /// <summary>
    /// The toast's confirmation sentence for one deletion. Edges that touch a deleted node are
    /// not counted on their own.
    /// </summary>
    internal static string DeletedText(WorkflowGraph before, WorkflowEditorIntent.Delete delete)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(delete);

        // A default ImmutableArray would throw on enumeration, so each list is read as empty
        // instead. Ids are compared ordinally and duplicates are dropped.
        var nodes = (delete.NodeIds.IsDefault ? [] : delete.NodeIds).Distinct(StringComparer.Ordinal).ToList();
        var gone = new HashSet<string>(nodes, StringComparer.Ordinal);
        // An edge attached to a deleted node goes with that node, so it is not counted. For
        // example, deleting nodes a and b plus the edges a→c and c→d counts 2 nodes and 1 edge, so
        // the text is "Deleted 3 items".
        var edges = (delete.Edges.IsDefault ? [] : delete.Edges).Distinct().Count(e => !gone.Contains(e.From) && !gone.Contains(e.To));
        var loops = (delete.LoopIds.IsDefault ? [] : delete.LoopIds).Distinct(StringComparer.Ordinal).ToList();

        // This counts how many of the three kinds are present, not the items themselves. Two or
        // more kinds fall back to a single total.
        var kinds = (nodes.Count > 0 ? 1 : 0) + (edges > 0 ? 1 : 0) + (loops.Count > 0 ? 1 : 0);
        if (kinds > 1)
        {
            return $"Deleted {nodes.Count + edges + loops.Count} items";
        }

        if (nodes.Count == 1)
        {
            // The name is read from the graph before the deletion, because the node is gone from
            // the current one.
            return before.FindNode(nodes[0]) is { } removed
                ? $"Deleted \"{WorkflowNodePresentation.NameLine(removed)}\""
                : $"Deleted \"{nodes[0]}\"";
        }

        if (nodes.Count > 1)
        {
            return $"Deleted {nodes.Count} nodes";
        }

        if (loops.Count == 1)
        {
            return $"Deleted loop \"{NonBlank(before.FindLoop(loops[0])?.Name) ?? loops[0]}\"";
        }

        if (loops.Count > 1)
        {
            return $"Deleted {loops.Count} loops";
        }

        // With nothing to count at all, this reads "Deleted 0 connections".
        return edges == 1 ? "Deleted connection" : $"Deleted {edges} connections";
    }

    /// <summary>Saves the whole document: commits pending fields and the name draft, then writes the file through the session.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveByKey))]
    private async Task SaveAsync()
    {
        // Pending inspector fields and YAML text are committed first, because they can make the
        // document dirty or clear a draft.
        Inspector.CommitPending();
        Yaml.FlushParse();
        // The guard is checked again after committing. A flushed text that fails to parse, or a
        // draft that was undone, can leave nothing to save.
        if (!CanSaveByKey)
        {
            // Committing the pending fields left nothing to save.
            return;
        }

        // The name draft is applied as an edit before the write, so the file on disk includes it.
        if (HasNameDraft)
        {
            CommitName();
        }

        // The save starts before Sync, so the header picks up the session's state while the write
        // is in progress.
        var saving = _session.SaveAsync();
        Sync();
        var result = await saving;
        await HandleSaveAsync(result);
    }

    /// <summary>"Save again": the missing-file banner's option, writing the open document to disk anew.</summary>
    [RelayCommand]
    private async Task SaveAgainAsync()
    {
        Inspector.CommitPending();
        Yaml.FlushParse();

        // Unlike Save, this has no CanSaveByKey gate. The missing-file state that blocks Save is
        // the very case this command serves.
        var saving = _session.SaveAgainAsync();
        Sync();
        var result = await saving;
        await HandleSaveAsync(result);
    }

    private async Task HandleSaveAsync(WorkflowSaveResult result)
    {
        // Every outcome first syncs the view to the session. The cases below only add a follow-up.
        Sync();

        switch (result.Outcome)
        {
            // The reveal puts the caret at the fault.
            case WorkflowSaveOutcome.InvalidText when result.TextError is { } fault:
                Yaml.RequestReveal(fault.Line, fault.Column);
                break;

            // The stamp came off the disk with the result: the conflict is resolved against it.
            case WorkflowSaveOutcome.Conflict when result.DiskStamp is { } disk:
                await ResolveConflictAsync(disk);
                break;

            // Another file took the name: the user's version is offered as a new workflow.
            case WorkflowSaveOutcome.NameTaken:
                await SaveCopyAsync($"Another file already uses the name {FileName}. Save your version as a new workflow.");
                break;

            // The file changed nature on disk: the unsaved document is offered as a new workflow.
            case WorkflowSaveOutcome.ReadOnly when _session is { IsDirty: true }:
                var reason = _session.ReadOnlyReason == WorkflowReadOnlyReason.Link
                    ? "a link"
                    : "made by a newer Zensavex";
                await SaveCopyAsync($"Zensavex can't replace {FileName} any more — it is now {reason}. Save your version as a new workflow.");
                break;

            case WorkflowSaveOutcome.CannotWrite:
                await ShowErrorAsync($"Couldn't save {Name}", "Zensavex could not write this workflow as YAML. The file on disk was not changed.");
                break;

            case WorkflowSaveOutcome.Failed:
                await ShowErrorAsync($"Couldn't save {Name}", "Zensavex could not write the file. The file on disk was not changed.");
                break;
        }
    }

    /// <summary>Asks what to do after the file was saved outside Zensavex, and acts on the answer.</summary>
    /// <remarks>
    /// Overwrite writes over, and asks again when the file changed once more in between; Reload
    /// adopts the disk's version; a copy leaves the file as it is.
    /// </remarks>
    private async Task ResolveConflictAsync(WorkflowFileStamp disk)
    {
        // Each pass shows the conflict dialog again. Closing it, or a choice that is not handled,
        // ends the loop with the document unsaved.
        while (true)
        {
            var dialog = new WorkflowSaveConflictDialogViewModel(Name, Id);
            if (!await ShowDialogAsync(dialog))
            {
                break;
            }

            switch (dialog.Choice)
            {
                case WorkflowConflictChoice.Overwrite:
                    // The overwrite is tied to the hash the user saw. If the disk moved on since
                    // then, a new Conflict comes back rather than the file being replaced
                    // silently.
                    var overwriting = await _session.OverwriteAsync(disk.Hash);

                    // The file changed again between the dialogs: the same question about the
                    // newer version.
                    if (overwriting.Outcome == WorkflowSaveOutcome.Conflict && overwriting.DiskStamp is { } newer)
                    {
                        // A conflict over a newer version loops back with that version's stamp,
                        // asking the same question again.
                        Sync();
                        disk = newer;
                        continue;
                    }

                    // Any other outcome of the overwrite goes through the ordinary save handling,
                    // errors included.
                    await HandleSaveAsync(overwriting);
                    return;

                case WorkflowConflictChoice.Reload:
                    await LoadFromDiskAsync(showText: false);
                    return;

                case WorkflowConflictChoice.SaveAsCopy:
                    await SaveCopyAsync(null);
                    return;
            }

            break;
        }
    }

    /// <summary>Asks for a name and writes the document, or the given text, as a new workflow beside the original; proposes "Name (copy)".</summary>
    private async Task SaveCopyAsync(string? note, string? text = null)
    {
        // With no scope factory no dialog can be shown, so nothing is offered. The two writer
        // methods below rely on this early return.
        if (_scopeFactory is null)
        {
            return;
        }

        var dialog = new WorkflowSaveCopyDialogViewModel(
            _scopeFactory,
            $"{Name} (copy)",
            note,
            text is null
                ? SaveCopyCoreAsync
                : copyName => SaveTextCopyAsync(text, copyName));
        await ShowDialogAsync(dialog);

        // CreatedId is set only when a copy was actually written, so a cancelled dialog raises
        // nothing.
        if (dialog.CreatedId is { } id)
        {
            CopySaved?.Invoke(this, new WorkflowCopySaved(id, dialog.Name.Trim()));
        }
    }

    private async Task<WorkflowCreationResult> SaveCopyCoreAsync(string copyName)
    {
        // This is reached only through SaveCopyAsync, after its null check.
        using var scope = _scopeFactory!.CreateScope();
        return await _session.SaveAsCopyAsync(scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>(), copyName);
    }

    private async Task<WorkflowCreationResult> SaveTextCopyAsync(string text, string copyName)
    {
        using var scope = _scopeFactory!.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>().SaveAsCopyAsync(text, copyName);
    }

    /// <summary>Asks the session whether the file changed while the editor was away, and redraws.</summary>
    internal async Task CheckDiskAsync()
    {
        // Pending YAML text is parsed first, so the disk check compares against what the user has
        // typed.
        Yaml.FlushParse();
        WorkflowDiskCheckOutcome outcome;
        try
        {
            outcome = await _session.CheckDiskAsync();
        }
        catch (Exception)
        {
            // A failed check leaves the view as it was and shows nothing.
            return;
        }

        // A Reloaded outcome is the only one announced. The other outcomes show through the banner
        // that Sync picks up.
        Sync();

        if (outcome == WorkflowDiskCheckOutcome.Reloaded)
        {
            Toasts?.Show("Reloaded from disk");
        }
    }

    /// <summary>The changed-on-disk banner's Reload: adopts the file's current text.</summary>
    [RelayCommand]
    private Task ReloadAsync() => LoadFromDiskAsync(showText: false);

    /// <summary>The changed-on-disk banner's "Open disk text": the same reload, ending on the YAML tab showing the disk's text.</summary>
    [RelayCommand]
    private Task OpenDiskTextAsync() => LoadFromDiskAsync(showText: true);

    /// <summary>Reloads from disk; an unreadable file says so and changes nothing, and edits that were set aside can be restored.</summary>
    private async Task LoadFromDiskAsync(bool showText)
    {
        // Pending text is flushed first so the session knows which edits it is replacing, and can
        // hand them back as DiscardedText.
        Yaml.FlushParse();
        var reloading = showText ? _session.OpenDiskTextAsync() : _session.ReloadFromDiskAsync();
        var result = await reloading;

        Sync();

        // A failed read changes nothing in the session, so the error is the only follow-up and no
        // restore is offered.
        if (result.Outcome == WorkflowReloadOutcome.Unreadable)
        {
            await ShowErrorAsync("Couldn't reload", "Zensavex could not read the workflow file. Nothing changed.");
        }
        else if (result.DiscardedText is { } discarded)
        {
            // The user's edits were replaced by the disk's text; they can get them back as text.
            OfferRestore("Your edits were set aside.", discarded);
        }
    }

    /// <summary>The changed-on-disk banner's "Keep mine": the session keeps the open document over the disk's version.</summary>
    [RelayCommand]
    private void KeepMine()
    {
        // Sync runs only when the session accepted Keep mine. A refusal leaves the banner up.
        if (_session.KeepMine())
        {
            Sync();
        }
    }

    /// <summary>The missing-file banner's offer: open the file next door that holds the same text.</summary>
    [RelayCommand]
    private void OpenLookAlike()
    {
        if (LookAlikeId is { } found)
        {
            LookAlikeRequested?.Invoke(this, found);
        }
    }

    /// <summary>Lets go of a missing file, with a confirmation when there are unsaved changes that would go too.</summary>
    [RelayCommand]
    private async Task CloseMissingAsync()
    {
        // The confirmation is asked only for unsaved changes. A missing dialog service, or a No,
        // keeps the editor open.
        if (_session is { IsDirty: true } && _scopeFactory is not null)
        {
            using var scope = _scopeFactory.CreateScope();
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is not { } dialog
                || !await dialog.ConfirmCloseMissingWorkflowAsync(Name, Id))
            {
                return;
            }
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Sets the YAML tab's text back to the file's, offering to restore the text it replaced.</summary>
    [RelayCommand]
    private void RevertYaml()
    {
        Yaml.FlushParse();
        // A null result means there was nothing to revert, and no toast is shown.
        if (_session.RevertYaml() is not { } discarded)
        {
            return;
        }

        Sync();
        OfferRestore("Reverted the YAML.", discarded);
    }

    /// <summary>Offers the restore toast for a text replacement; the toast's action puts the replaced text back.</summary>
    private void OfferRestore(string message, string discarded)
    {
        Toasts?.Show(
            message,
            "Restore discarded text",
            () => RestoreDiscarded(discarded));
    }

    /// <summary>Puts the discarded text back, and offers the symmetric restore for the pending text that replaced it in turn. A text the session cannot take back is offered as a new workflow.</summary>
    private void RestoreDiscarded(string discarded)
    {
        // The pending text is kept aside only when it differs from the text being restored, so
        // restoring cannot offer the same text back to itself.
        var beforeRestore = _session.HasPendingYaml && !string.Equals(_session.YamlText, discarded, StringComparison.Ordinal)
            ? _session.YamlText
            : null;

        // When the session will not take the text back, it is offered as a new workflow so it is
        // not lost. The call is not awaited.
        if (!_session.RestoreDiscarded(discarded))
        {
            _ = SaveCopyAsync("Zensavex can't put the text back into this workflow. Save it as a new workflow.", discarded);
            return;
        }

        Sync();
        if (beforeRestore is not null)
        {
            // Restoring replaces the pending text in turn. That text gets its own Restore toast,
            // so each swap can be reversed.
            OfferRestore("Restored. The text it replaced was set aside.", beforeRestore);
        }
    }

    /// <summary>Takes back the last whole edit the session took.</summary>
    internal void Undo()
    {
        if (_session.Undo())
        {
            Sync();
        }
    }

    /// <summary>Redoes the last step taken back; the same one gate as <see cref="Undo" />.</summary>
    internal void Redo()
    {
        if (_session.Redo())
        {
            Sync();
        }
    }

    /// <summary>Opens this workflow's file in the system's default program.</summary>
    [RelayCommand]
    private async Task OpenInDefaultEditorAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var path = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>().GetPath(Id);
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFileAsync(path);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the file", "Zensavex could not open the workflow in your default editor.");
        }
    }

    /// <summary>Opens the workflow library folder, creating it first when it is missing.</summary>
    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
            library.EnsureFolder();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFolderAsync(library.WorkflowsFolder);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the folder", "Zensavex could not open the workflow library folder.");
        }
    }

    /// <summary>Saves the "Start:" choice; a failed save puts the previous choice back.</summary>
    private async Task SetStartPolicyAsync(WorkflowStartPolicy policy)
    {
        // A click that matches the current policy, a save already running, or a missing scope
        // factory does nothing. The segmented control's setters call here with true only.
        if (policy == StartPolicy || IsSavingRunSettings || _scopeFactory is null)
        {
            return;
        }

        var before = StartPolicy;
        // The choice is shown at once and rolled back if the write throws.
        StartPolicy = policy;
        IsSavingRunSettings = true;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>().SetStartPolicyAsync(Id, policy);
        }
        catch (Exception)
        {
            StartPolicy = before;
            await ShowErrorAsync("Couldn't change when runs start", "Zensavex could not save the setting. Nothing changed.");
        }
        finally
        {
            IsSavingRunSettings = false;
        }
    }

    /// <summary>Takes run settings that did not come from a click here, without turning them into another save.</summary>
    internal void ApplyRunSettings(WorkflowRunSettings settings)
    {
        // The one in-flight write owns the view: a read landing mid-write could yank the
        // control back over the click.
        if (IsSavingRunSettings)
        {
            return;
        }

        // The flag keeps OnBackgroundChanged from writing a value that came from disk back to
        // disk.
        _applyingRunSettings = true;
        try
        {
            StartPolicy = settings.Start;
            Background = settings.Background;
        }
        finally
        {
            _applyingRunSettings = false;
        }
    }

    /// <summary>
    /// Typing in the name field can flip NeedsSaving without any session change, so the save state
    /// is recomputed on every keystroke.
    /// </summary>
    partial void OnNameDraftChanged(string value)
    {
        UpdateSaveState();
        RaiseIfNeedsSavingChanged();
    }

    partial void OnBackgroundChanged(bool value)
    {
        // Skipped while the value is being mirrored from settings that are already on disk.
        if (!_applyingRunSettings)
        {
            _ = SetBackgroundAsync(value);
        }
    }

    /// <summary>Persists the Background toggle the moment it changes; a failed save flips it back.</summary>
    private async Task SetBackgroundAsync(bool value)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        // Unlike the Start policy, this has no guard against a write already in progress. The
        // toggle has already changed by the time this runs.
        IsSavingRunSettings = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>().SetBackgroundAsync(Id, value);
        }
        catch (Exception)
        {
            // Flipping the toggle back goes through the same change hook. The flag stops that from
            // starting another save of the value that just failed.
            _applyingRunSettings = true;
            try
            {
                Background = !value;
            }
            finally
            {
                _applyingRunSettings = false;
            }

            await ShowErrorAsync("Couldn't change Background", "Zensavex could not save the setting. Nothing changed.");
        }
        finally
        {
            IsSavingRunSettings = false;
        }
    }

    /// <summary>Shows a dialog through the dialog service and waits for it to close.</summary>
    /// <returns>True when a dialog service was there to show it.</returns>
    private async Task<bool> ShowDialogAsync(object dialog)
    {
        if (_scopeFactory is null)
        {
            // False tells callers that nothing was shown. Dialog results are read from the dialog
            // view model itself.
            return false;
        }

        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IDialogService>() is not { } dialogs)
        {
            return false;
        }

        await dialogs.ShowDialogAsync(dialog);
        return true;
    }

    /// <summary>Reports a failure in a dialog of its own, falling back to the error message.</summary>
    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            // When no dialog can be shown, the message still reaches the user through
            // ErrorMessage. A dialog that throws does the same.
            if (!await ShowDialogAsync(new ErrorDialogViewModel(title, message)))
            {
                ErrorMessage = message;
            }
        }
        catch (Exception)
        {
            ErrorMessage = message;
        }
    }

    /// <summary>The value, or null when it is empty or whitespace.</summary>
    private static string? NonBlank(string? name) => string.IsNullOrWhiteSpace(name) ? null : name;

    /// <summary>
    /// The noun gets a plain "s". For example, 1 gives "1 error" and 3 gives "3 errors".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}
