using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row of a branches table: a connected branch, or an empty slot.
/// </summary>
public sealed partial class WorkflowInspectorBranchRowViewModel : WorkflowInspectorRowViewModel
{
    // The fixed transition form fields this row authors, by the id the model
    // gives them.
    private const string LabelKey = "label";
    private const string DescriptionKey = "description";

    private readonly WorkflowInspectorBranchesFieldViewModel _table;
    private readonly string _fieldAutomationId;

    internal WorkflowInspectorBranchRowViewModel(
        WorkflowInspectorBranchesFieldViewModel table,
        WorkflowFormRow row,
        int index) : base(table.AutomationId, row, index)
    {
        _table = table;
        _fieldAutomationId = table.AutomationId;
        Edge = row.Edge;

        Label = new WorkflowInspectorDraftViewModel(
            string.Empty,
            "Label",
            LabelOf(row),
            value => Send(LabelKey, value),
            table.HostDraftChanged) { Placeholder = "Label" };
    }

    /// <summary>The connected edge this branch is, or <see langword="null"/> for the empty slot.</summary>
    public WorkflowEdgeRef? Edge { get; }

    /// <summary>Whether the branch leads somewhere, as opposed to being an empty slot.</summary>
    public bool IsConnected => Edge is not null;

    /// <summary>The branch's automation id: the field's id followed by the row's key.</summary>
    public override string AutomationId => _fieldAutomationId + "-" + Row.Key;

    /// <summary>The branch as the designer labels it.</summary>
    public string BranchText => Row.Cells.Length > 0 ? Row.Cells[0] : Row.Key;

    public string TargetText => Row.Cells.Length > 1 ? Row.Cells[1] : string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiscriminator), nameof(ShowsBranchText))]
    public partial WorkflowInspectorDraftViewModel? Discriminator { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiscriminatorSuggestions))]
    public partial IReadOnlyList<WorkflowInspectorOptionViewModel> DiscriminatorSuggestions { get; set; } =
        System.Array.Empty<WorkflowInspectorOptionViewModel>();

    public bool HasDiscriminator => Discriminator is not null;

    /// <summary>The branch text is replaced by the discriminator when one is declared.</summary>
    public bool ShowsBranchText => Discriminator is null;

    public bool HasDiscriminatorSuggestions => DiscriminatorSuggestions.Count > 0;

    public WorkflowInspectorDraftViewModel Label { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDescription))]
    public partial WorkflowInspectorDraftViewModel? Description { get; set; }

    public bool HasDescription => Description is not null;

    /// <summary>The automation id of the button that shows this branch's transition.</summary>
    public string OpenAutomationId => PartId("goto");

    public string OpenName => "Show the transition to " + TargetText;

    public string DiscriminatorSuggestionsAutomationId => PartId("suggestions");

    internal override IEnumerable<WorkflowInspectorDraftViewModel> Drafts
    {
        get
        {
            // Drafts are listed discriminator, label, description; the label is left out for an
            // empty slot.
            if (Discriminator is { } discriminator)
                yield return discriminator;
            if (IsConnected)
                yield return Label;
            if (Description is { } description)
                yield return description;
        }
    }

    /// <summary>
    /// Any draft that is neither label nor description is the discriminator, sent under the row's
    /// item key, or "value" when the row has none.
    /// </summary>
    protected override string PartOf(WorkflowInspectorDraftViewModel draft) =>
        ReferenceEquals(draft, Label) ? LabelKey
        : ReferenceEquals(draft, Description) ? DescriptionKey
        : Row.ItemKey ?? "value";

    [RelayCommand]
    private void Open()
    {
        // A slot has nothing to show.
        if (Edge is { } edge)
            _table.Open(edge);
    }

    /// <summary>Clears the discriminator's draft, then records the chosen option.</summary>
    public void ChooseDiscriminator(WorkflowInspectorOptionViewModel option)
    {
        ArgumentNullException.ThrowIfNull(option);

        // Nothing happens without a discriminator or while the row is disabled; the draft is
        // cleared before sending so the chosen value replaces any typed text.
        if (Discriminator is not { } shown || !IsEnabled)
            return;
        shown.Clear();

        // The value the transition already has is not sent again.
        if (!string.Equals(option.Value, shown.Shown, StringComparison.Ordinal))
            Send(Row.ItemKey!, option.Value);
    }

    protected override void OnRowChanged()
    {
        Label.Show(LabelOf(Row));
        // The label of an empty slot stays read-only, since it has no edge to send an edit to.
        Label.IsEnabled = IsEnabled && IsConnected;

        // The transition form's own fields; an empty slot has no edge behind it,
        // so it has none.
        var own = Edge is { } edge
            ? _table.TransitionOf(edge)?.Fields ?? ImmutableArray<WorkflowFormField>.Empty
            : ImmutableArray<WorkflowFormField>.Empty;
        var fields = own;
        var itemKey = Row.ItemKey;
        // The discriminator is whichever transition field the row names by its item key; a row
        // without one shows no discriminator.
        var value = itemKey is null ? null : own.FirstOrDefault(f => f.Id == itemKey);

        Discriminator = Box(Discriminator, value);
        // The description box appears only when the description field is not already shown as the
        // discriminator, so one field never gets two boxes.
        Description = Box(Description, own.FirstOrDefault(f => f.Id == DescriptionKey && value?.Id != DescriptionKey));

        var options = value?.Options ?? ImmutableArray<WorkflowFormOption>.Empty;
        // Suggestions are rebuilt only when the field's options change, so option view models
        // survive refreshes that leave them the same.
        if (!DiscriminatorSuggestions.Select(o => o.Option).SequenceEqual(options))
        {
            // Options with an empty value are not offered as suggestions.
            DiscriminatorSuggestions = [.. options.Where(o => o.Value.Length > 0).Select(o =>
                new WorkflowInspectorOptionViewModel(o, PartId("option-" + o.Value), ChooseDiscriminator))];
        }

        // The row's own problems and those of the transition's fields, each once.
        ShowProblems(Row.Problems.Concat(fields.SelectMany(f => f.Problems)).Distinct());

        // These are computed from the row, so they are raised by hand whenever it is replaced.
        OnPropertyChanged(nameof(BranchText));
        OnPropertyChanged(nameof(TargetText));
        OnPropertyChanged(nameof(OpenAutomationId));
        OnPropertyChanged(nameof(OpenName));
        OnPropertyChanged(nameof(DiscriminatorSuggestionsAutomationId));
    }

    /// <summary>Shows a field in its box, reusing the one it already had so a draft in flight survives.</summary>
    private WorkflowInspectorDraftViewModel? Box(WorkflowInspectorDraftViewModel? shown, WorkflowFormField? field)
    {
        // A field that is gone detaches its box so the box no longer reports draft changes.
        if (field is null)
        {
            shown?.Detach();
            return null;
        }

        var text = field.Text ?? string.Empty;
        // The existing box is reused so a draft in flight survives; its send callback keeps the
        // field id it was created with.
        var draft = shown ?? new WorkflowInspectorDraftViewModel(
            string.Empty,
            field.Label,
            text,
            value => Send(field.Id, value),
            _table.HostDraftChanged,
            field.Control == WorkflowFormControl.Multiline);

        draft.Show(text);
        draft.Placeholder = field.Placeholder;
        draft.Label = field.Label;
        draft.IsEnabled = IsEnabled;
        return draft;
    }

    /// <summary>
    /// Edits on an empty slot are dropped, because there is no edge to carry them.
    /// </summary>
    private void Send(string key, string value)
    {
        if (Edge is { } edge)
            _table.SetTransition(edge, key, value);
    }

    /// <summary>
    /// The label is the third cell; rows with fewer cells show an empty label.
    /// </summary>
    private static string LabelOf(WorkflowFormRow row) => row.Cells.Length > 2 ? row.Cells[2] : string.Empty;
}
