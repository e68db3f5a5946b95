using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>The node library: every block you can add, searchable, grouped. <see cref="Add"/> hands one edit to the host's dispatch and returns its result.</summary>
public sealed partial class WorkflowPaletteViewModel : ObservableObject
{
    private readonly Func<WorkflowEditorIntent, WorkflowEditResult?> _dispatch;
    private readonly WorkflowSurfaceViewModel _surface;
    private readonly Dictionary<string, WorkflowPaletteItemViewModel> _items;

    public WorkflowPaletteViewModel(Func<WorkflowEditorIntent, WorkflowEditResult?> dispatch, WorkflowSurfaceViewModel surface)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(surface);
        _dispatch = dispatch;
        _surface = surface;
        // Every catalog item gets its view-model once, here, keyed by its id; a search only
        // regroups these same instances, so <see cref="ItemFor"/> and the groups always hand out
        // one object per id. A catalog with two items sharing an id throws here.
        _items = WorkflowPaletteCatalog.Items.ToDictionary(i => i.Id, i => new WorkflowPaletteItemViewModel(i, this), StringComparer.Ordinal);
        // Runs the empty-query view once so the sections are filled before anything binds; <see
        // cref="OnQueryChanged"/> is only raised by a later change to the query.
        Show(WorkflowPaletteCatalog.Groups);
    }

    /// <summary>Results in palette order, each group headed.</summary>
    public IReadOnlyList<WorkflowPaletteGroupViewModel> Groups { get; private set; } = Array.Empty<WorkflowPaletteGroupViewModel>();

    /// <summary>Agent presets, in a section of their own.</summary>
    public IReadOnlyList<WorkflowPaletteItemViewModel> Presets { get; private set; } = Array.Empty<WorkflowPaletteItemViewModel>();

    /// <summary>Tools the machine's extensions offer, in a second named section.</summary>
    public IReadOnlyList<WorkflowPaletteItemViewModel> Extensions { get; private set; } = Array.Empty<WorkflowPaletteItemViewModel>();

    /// <summary>
    /// These two headings are the upper-cased forms of the titles &lt;see cref="Show"/&gt; matches
    /// on; both need to change with the catalog's titles.
    /// </summary>
    public string PresetsHeading { get; } = "Agent presets".ToUpperInvariant();

    public string ExtensionsHeading { get; } = "From extensions".ToUpperInvariant();

    public bool HasPresets => Presets.Count > 0;

    public bool HasExtensions => Extensions.Count > 0;

    public bool HasResults => Groups.Count > 0 || HasPresets || HasExtensions;

    [ObservableProperty]
    private bool canAdd;

    /// <summary>What the filter line reads; each change re-runs the search.</summary>
    [ObservableProperty]
    private string query = string.Empty;

    /// <summary>The single selected node's id — where added nodes land — or null when nothing, or more than one, is selected.</summary>
    public string? After => _surface.Selection.NodeIds.Length == 1 ? _surface.Selection.NodeIds[0] : null;

    /// <summary>Dispatches one catalog item as an edit. Returns the edit, or null when adding is off.</summary>
    public WorkflowEditResult? Add(WorkflowPaletteItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The flag is checked here as well as in each item's command, so a direct call is still
        // turned away while adding is off.
        return CanAdd ? _dispatch(item.ToIntent(After)) : null;
    }

    /// <summary>The shared view-model for one catalog item — the card content and the "+" button bind the same instance.</summary>
    public WorkflowPaletteItemViewModel ItemFor(string id) => _items[id];

    /// <summary>Partitions the found groups into the catalog's fixed sections and the two the data decides: agent presets and tools from an extension.</summary>
    private void Show(IEnumerable<WorkflowPaletteGroup> found)
    {
        var sections = new List<WorkflowPaletteGroupViewModel>();
        IReadOnlyList<WorkflowPaletteItemViewModel> presets = Array.Empty<WorkflowPaletteItemViewModel>();
        IReadOnlyList<WorkflowPaletteItemViewModel> extensions = Array.Empty<WorkflowPaletteItemViewModel>();
        foreach (var group in found)
        {
            // Every found item must come from the catalog given to the constructor; an id the
            // dictionary lacks throws.
            var items = group.Items.Select(i => _items[i.Id]).ToList();
            switch (group.Title)
            {
                // Matching is on the exact title; a group titled any other way, even one differing
                // only in case, falls through to the ordinary sections.
                case "Agent presets":
                    // If two groups share one of these titles, the last one found replaces the
                    // earlier one.
                    presets = items;
                    break;
                case "From extensions":
                    extensions = items;
                    break;
                default:
                    sections.Add(new WorkflowPaletteGroupViewModel(group.Title, items));
                    break;
            }
        }
        // All three lists are swapped before any notice is raised, so a handler reading one of
        // them never sees the others half-updated.
        Groups = sections;
        Presets = presets;
        Extensions = extensions;
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(Presets));
        OnPropertyChanged(nameof(Extensions));
        // The derived flags raise no notice of their own, so each is raised here, after the lists
        // they read.
        OnPropertyChanged(nameof(HasPresets));
        OnPropertyChanged(nameof(HasExtensions));
        OnPropertyChanged(nameof(HasResults));
    }

    /// <summary>
    /// An empty query goes through Search like any other, so the search decides what an empty
    /// filter shows.
    /// </summary>
    partial void OnQueryChanged(string value) => Show(WorkflowPaletteCatalog.Search(value));

    partial void OnCanAddChanged(bool value)
    {
        // The "+" buttons are enabled or not on the flag, so they re-query when it moves.
        foreach (var item in _items.Values)
            item.AddCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>One searchable group, its heading upper-cased.</summary>
public sealed class WorkflowPaletteGroupViewModel
{
    public WorkflowPaletteGroupViewModel(string title, IReadOnlyList<WorkflowPaletteItemViewModel> items)
    {
        Title = title;
        Heading = title.ToUpperInvariant();
        Items = items;
    }

    public string Title { get; }

    public string Heading { get; }

    public IReadOnlyList<WorkflowPaletteItemViewModel> Items { get; }
}

/// <summary>One catalog entry: what it is, how it is dressed, and the one command that adds it.</summary>
public sealed class WorkflowPaletteItemViewModel
{
    internal WorkflowPaletteItemViewModel(WorkflowPaletteItem item, WorkflowPaletteViewModel owner)
    {
        Item = item;
        // An item whose type the node catalog does not know is dressed as Unknown rather than
        // failing.
        var type = WorkflowNodeCatalog.Find(item.Type)?.Type ?? WorkflowNodeType.Unknown;
        AccentKey = WorkflowNodePresentation.AccentKeyOf(type);
        Icon = WorkflowNodePresentation.IconOf(type);
        IsRound = type == WorkflowNodeType.Trigger;
        HarnessKind = WorkflowNodePresentation.BrandedHarness(item.Harness);
        // Only a trigger item is expected to carry Uses; a trigger item without it fails here.
        Service = item.Kind == WorkflowPaletteItemKind.Trigger ? WorkflowTriggerPresentation.ServiceFor(item.Uses!) : WorkflowTriggerPresentation.Zensavex;
        // The command reads the owner's flag on each query, so it only changes state when <see
        // cref="OnCanAddChanged"/> raises the notice.
        AddCommand = new RelayCommand(() => owner.Add(Item), () => owner.CanAdd);
    }

    /// <summary>The catalog entry this item stands for.</summary>
    public WorkflowPaletteItem Item { get; }

    public string Id => Item.Id;

    public string Label => Item.Label;

    public string? Description => Item.Description;

    /// <summary>The hover line: the entry's description, else what it uses, else its label.</summary>
    public string? ToolTip => Item.Description ?? (Item.Uses is { } uses ? "Uses " + uses : Item.Label);

    /// <summary>Named so a test can find the item.</summary>
    public string AutomationId => "WorkflowPaletteItem-" + Item.Id;

    /// <summary>The resource key the card's icon and its "+" are tinted with.</summary>
    public string AccentKey { get; }

    public Lucide.Avalonia.LucideIconKind Icon { get; }

    public bool IsRound { get; }

    /// <summary>The harness's kind, for a badge and a brand mark; null when no mark is drawn.</summary>
    public string? HarnessKind { get; }

    public bool HasHarnessMark => HarnessKind is not null;

    public WorkflowTriggerService Service { get; }

    public IRelayCommand AddCommand { get; }
}
