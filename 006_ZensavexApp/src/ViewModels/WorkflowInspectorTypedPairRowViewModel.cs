/*
 * Edits one typed argument row, with a name draft, a type draft, an optional toggle and a list of
 * type suggestions. Every edit is passed to the owning table and does not change the row in place.
 * The name commit is a rename, the toggle renames the key with or without its trailing '?', and a
 * type choice or commit writes text at the row's path. The shown state is rebuilt in OnRowChanged
 * from whatever row comes back.
 */
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public sealed partial class WorkflowInspectorTypedPairRowViewModel : WorkflowInspectorRowViewModel
{
    private readonly WorkflowInspectorTypedPairsFieldViewModel _table;
    /// <summary>
    /// Local copy of the toggle's state, synced from the row and not from the setter's argument.
    /// </summary>
    private bool _optional;
    /// <summary>
    /// Set while the setter raises its own notifications, so that a binding writing back during
    /// them does not start a second rename.
    /// </summary>
    private bool _updating;

    [ObservableProperty]
    private IReadOnlyList<WorkflowInspectorOptionViewModel> typeSuggestions = [];

    internal WorkflowInspectorTypedPairRowViewModel(WorkflowInspectorTypedPairsFieldViewModel table, WorkflowFormRow row, int index)
        : base(table.AutomationId, row, index)
    {
        _table = table;

        // A retyped name without '?' keeps an existing optional mark, because RenameRow derives
        // optionality from both the row and the text.
        Name = new WorkflowInspectorDraftViewModel(string.Empty, "Field", NameOf(row), v => _table.RenameRow(this, v), table.HostDraftChanged);
        // SetType trims the text and ignores it when it is blank.
        Type = new WorkflowInspectorDraftViewModel(string.Empty, "Type", TypeOf(row), v => _table.SetType(this, v), table.HostDraftChanged);
        _optional = row.IsOptional;
    }

    public WorkflowInspectorDraftViewModel Name { get; }
    public WorkflowInspectorDraftViewModel Type { get; }

    public bool IsTypeEditable => Row.IsEditable;
    public string Summary => Row.Cells.Length > 1 ? Row.Cells[1] : string.Empty;

    /// <summary>
    /// Whether the name carries the optional marker. A toggle renames the key; the shown state follows the
    /// row once the change comes back.
    /// </summary>
    public bool IsOptional
    {
        get => _optional;
        set
        {
            if (_updating || value == _optional)
            {
                return;
            }

            if (IsEnabled)
            {
                _table.SetOptional(this, value);
            }
            // If the change already came back and synced _optional, nothing more happens.
            // Otherwise the toggle is made to show the new value and then the old one. For
            // example, turning it on when _optional is false raises true and then false, so the
            // view shows the row's real state.
            if (_optional != value)
            {
                _updating = true;
                _optional = value;
                OnPropertyChanged();
                _optional = !value;
                OnPropertyChanged();
                _updating = false;
            }
        }
    }

    public string OptionalAutomationId => PartId("optional");
    public string OptionalName => "Optional " + NameOf(Row);

    public string SuggestionsAutomationId => PartId("type-suggestions");

    public string RemoveAutomationId => PartId("remove");
    public string RemoveName => "Remove " + NameOf(Row);

    internal override IEnumerable<WorkflowInspectorDraftViewModel> Drafts =>
        IsTypeEditable ? [Name, Type] : [Name];

    protected override string PartOf(WorkflowInspectorDraftViewModel draft) => ReferenceEquals(draft, Name) ? "name" : "type";

    protected override void OnRowChanged()
    {
        Name.Show(NameOf(Row));
        Type.Show(TypeOf(Row));
        Name.IsEnabled = IsEnabled;
        Type.IsEnabled = IsEnabled && Row.IsEditable;
        Type.AutomationId = PartId("type");

        // Notifies only when the row's optionality actually differs from what is shown.
        if (_optional != Row.IsOptional)
        {
            _optional = Row.IsOptional;
            OnPropertyChanged(nameof(IsOptional));
        }

        var options = _table.TypeOptions;
        // Suggestions are rebuilt only when the table's option sequence differs, so the existing
        // option view models are kept when nothing changed.
        var optionsChanged = !TypeSuggestions.Select(o => o.Option).SequenceEqual(options);
        if (optionsChanged)
        {
            // Each suggestion gets an automation id built from this row's part id and the option
            // value, and picking it calls ChooseType.
            TypeSuggestions = [.. options.Select(o => new WorkflowInspectorOptionViewModel(
                o,
                PartId("type-option-" + o.Value),
                ChooseType))];
        }

        OnPropertyChanged(nameof(IsTypeEditable));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(OptionalAutomationId));
        OnPropertyChanged(nameof(OptionalName));
        OnPropertyChanged(nameof(SuggestionsAutomationId));
        OnPropertyChanged(nameof(RemoveAutomationId));
        OnPropertyChanged(nameof(RemoveName));
    }

    /// <summary>
    /// Picks a suggested type: clears the typed draft and sets the type unless the row already has it.
    /// </summary>
    public void ChooseType(WorkflowInspectorOptionViewModel option)
    {
        ArgumentNullException.ThrowIfNull(option);

        // Choices are ignored while the row is disabled or its type is not editable.
        if (!IsEnabled || !Row.IsEditable)
        {
            return;
        }

        // Drops any half-typed type text so that it cannot later commit over the chosen type.
        Type.Clear();
        // Choosing the type the row already has skips the write.
        if (!string.Equals(option.Value, TypeOf(Row), StringComparison.Ordinal))
        {
            _table.SetType(this, option.Value);
        }
    }

    [RelayCommand]
    private void Remove() => _table.RemoveRow(this);

    /// <summary>
    /// The first cell is preferred for the shown name, and the key is used when there are no cells.
    /// </summary>
    private static string NameOf(WorkflowFormRow row) => row.Cells.Length > 0 ? row.Cells[0] : row.Key;

    private static string TypeOf(WorkflowFormRow row)
    {
        // A type value that is not text is shown as an empty string.
        return row.Value is WorkflowFieldValue.Text text
            ? text.Value
            : string.Empty;
    }
}
