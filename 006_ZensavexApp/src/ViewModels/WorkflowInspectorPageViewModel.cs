using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One tab's worth of fields: an ordered list of sections, each of which lists its
/// fields. Sections, fields, and controls are built once and updated in place:
/// field views hold live references to their VMs, so rebuilding the tree on every
/// snapshot would detach any control the user is in the middle of using.
/// </summary>
public sealed partial class WorkflowInspectorPageViewModel : ObservableObject
{
    private readonly WorkflowInspectorFieldHost _host;
    private readonly Dictionary<string, WorkflowInspectorFieldViewModel> _fields = new(StringComparer.Ordinal);
    private ImmutableArray<(string Title, ImmutableArray<(string Id, WorkflowFormControl Control)> Fields)> _shape
        = ImmutableArray<(string, ImmutableArray<(string, WorkflowFormControl)>)>.Empty;
    private bool _canEdit;

    internal WorkflowInspectorPageViewModel(WorkflowInspectorFieldHost host, WorkflowFormTab tab)
    {
        _host = host;
        Tab = tab;
    }

    public WorkflowFormTab Tab { get; }

    public string AutomationId => "WorkflowInspectorPage-" + Tab;

    [ObservableProperty]
    public partial IReadOnlyList<WorkflowInspectorSectionViewModel> Sections { get; set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEmptyNote))]
    public partial string? EmptyNote { get; set; }

    public bool HasEmptyNote => !string.IsNullOrEmpty(EmptyNote);

    [ObservableProperty]
    public partial bool HasErrors { get; set; }

    /// <summary>
    /// Every field on the page, in document order.
    /// </summary>
    public IEnumerable<WorkflowInspectorFieldViewModel> AllFields() =>
        Sections.SelectMany(s => s.Fields);

    /// <summary>The view model for the field with the given id, if this page has it.</summary>
    public WorkflowInspectorFieldViewModel? FindField(string id) => _fields.GetValueOrDefault(id);

    internal bool HasPendingDraft => _fields.Values.Any(f => f.HasPendingDraft);

    internal void CommitPending()
    {
        // Iterates over a copy, so the loop does not enumerate the live dictionary while each
        // draft is committed.
        foreach (var field in _fields.Values.ToList())
        {
            field.CommitDraft();
        }
    }

    /// <summary>Detaches every field on the page.</summary>
    internal void Detach()
    {
        foreach (var field in _fields.Values)
        {
            field.Detach();
        }
    }

    /// <summary>
    /// Re-queries suggestions on every field of the page.
    /// </summary>
    internal void RefreshSuggestions()
    {
        foreach (var field in _fields.Values)
        {
            field.RefreshSuggestions();
        }
    }

    internal void Update(WorkflowFormPage? page, bool canEdit)
    {
        // A null page is treated as having no sections. Every existing field is then detached and
        // the page is left empty.
        var sections = page?.Sections ?? ImmutableArray<WorkflowFormSection>.Empty;
        var shape = sections.Select(s => (s.Title,
            Fields: s.Fields.Select(f => (f.Id, f.Control)).ToImmutableArray())).ToImmutableArray();
        EmptyNote = page?.EmptyNote;
        HasErrors = page?.HasErrors == true;

        // Same titles, ids and controls in the same order: update each field in place and keep the
        // section tree. The indexer needs every field id present in _fields, which the shape match
        // ensures.
        if (SameShape(shape, _shape))
        {
            foreach (var field in sections.SelectMany(s => s.Fields))
            {
                _fields[field.Id].Update(field, canEdit);
            }

            _canEdit = canEdit;
            return;
        }

        var kept = new Dictionary<string, WorkflowInspectorFieldViewModel>(StringComparer.Ordinal);
        var vms = new List<WorkflowInspectorSectionViewModel>();
        foreach (var section in sections)
        {
            var fields = new List<WorkflowInspectorFieldViewModel>();
            foreach (var dto in section.Fields)
            {
                // A new VM is built when the id is unknown, when its control kind changed, or when
                // the id already appeared earlier in this snapshot, so a duplicate id never shares
                // one VM between two slots.
                if (!_fields.TryGetValue(dto.Id, out var vm)
                    || vm.Control != dto.Control
                    || kept.ContainsKey(dto.Id))
                {
                    vm = WorkflowInspectorFieldViewModel.Create(_host, dto, canEdit);
                }
                else
                {
                    vm.Update(dto, canEdit);
                }

                // Lets the view hide a label that only repeats its section heading, for example
                // "Retry" under "RETRY".
                vm.RepeatsSectionTitle = string.Equals(dto.Label, section.Title, StringComparison.OrdinalIgnoreCase);
                kept[dto.Id] = vm;
                fields.Add(vm);
            }

            vms.Add(new WorkflowInspectorSectionViewModel(section.Title, fields));
        }

        // Detach VMs that were dropped or replaced; a VM that carries over into kept stays
        // attached.
        foreach (var (id, vm) in _fields)
        {
            if (!kept.TryGetValue(id, out var current) || !ReferenceEquals(current, vm))
            {
                vm.Detach();
            }
        }

        // Only the VMs of the latest snapshot stay in _fields. When an id repeats, the last
        // occurrence wins lookup.
        _fields.Clear();
        foreach (var (id, vm) in kept)
        {
            _fields[id] = vm;
        }

        _shape = shape;
        _canEdit = canEdit;
        // Sections is assigned last, so the view rebinds only after the field map and shape are
        // consistent.
        Sections = vms;
    }

    /// <summary>
    /// Compares titles, and field ids and controls in order. Labels and values are left out, so
    /// edits to them take the in-place path.
    /// </summary>
    private static bool SameShape(ImmutableArray<(string Title, ImmutableArray<(string Id, WorkflowFormControl Control)> Fields)> a,
        ImmutableArray<(string Title, ImmutableArray<(string Id, WorkflowFormControl Control)> Fields)> b) =>
        a.Length == b.Length
        && a.Zip(b).All(p => p.First.Title == p.Second.Title
            && p.First.Fields.SequenceEqual(p.Second.Fields));
}

/// <summary>One group of fields; a section with an empty title has no heading.</summary>
public sealed class WorkflowInspectorSectionViewModel
{
    public WorkflowInspectorSectionViewModel(string title, IReadOnlyList<WorkflowInspectorFieldViewModel> fields)
    {
        Title = title;
        Fields = fields;
    }

    public string Title { get; }

    public string Heading => Title.ToUpperInvariant();

    public bool HasTitle => Title.Length > 0;

    public IReadOnlyList<WorkflowInspectorFieldViewModel> Fields { get; }
}
