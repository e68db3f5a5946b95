using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A field that takes one of a fixed set of values: a drop-down or a segmented control.
/// </summary>
public sealed partial class WorkflowInspectorChoiceFieldViewModel : WorkflowInspectorFieldViewModel
{
    // The options, each carrying whether it is what the value reads as.
    [ObservableProperty]
    private IReadOnlyList<WorkflowInspectorOptionViewModel> options = Array.Empty<WorkflowInspectorOptionViewModel>();

    // The instruction shown when nothing has been chosen yet.
    [ObservableProperty]
    private string? placeholder;

    private WorkflowInspectorOptionViewModel? _selected;
    private bool _updating;

    internal WorkflowInspectorChoiceFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit) : base(host, field, canEdit)
    {
        ApplyField();
    }

    public bool IsSegment => Control == WorkflowFormControl.Segment;

    /// <summary>
    /// The chosen option, or null when no option matches the value. The blank entry is
    /// <see cref="WorkflowInspectorOptionViewModel.Value"/> empty, which writes as "no value".
    /// </summary>
    public WorkflowInspectorOptionViewModel? SelectedOption
    {
        get => _selected;
        set
        {
            // Setting null, or the current choice, does nothing, so a cleared selection from the
            // view never writes a blank value.
            if (_updating || value is null || ReferenceEquals(value, _selected))
            {
                return;
            }
            Choose(value);
        }
    }

    public void Choose(WorkflowInspectorOptionViewModel option)
    {
        ArgumentNullException.ThrowIfNull(option);

        // A disabled field still renders its options, so a pick can still arrive; put the displayed choice back
        // rather than letting the view show what the pattern does not hold.
        if (!IsEnabled)
        {
            Reassert();
            return;
        }

        // The blank option writes as no value rather than as empty text.
        var value = option.Value.Length == 0 ? null : option.Value;
        // Picking what is already stored writes nothing.
        if (!string.Equals(value, Field.Text, StringComparison.Ordinal))
        {
            Write(value is null ? null : WorkflowFieldValue.Of(value));
        }

        // When the pattern refuses the write (a required field asked to go blank) or is mid-edit, put the choice
        // back where it was instead of leaving the drop-down showing what the pattern does not hold.
        if (!ReferenceEquals(_selected, option))
        {
            Reassert();
        }
    }

    protected override void OnFormFieldChanged(WorkflowFormField previous) => ApplyField();

    private void ApplyField()
    {
        _updating = true;
        try
        {
            // The options only change when the field itself does, so the drop-down is rebuilt then, and otherwise the
            // current choice is simply marked - rebuilding on every pattern tick would close an open list and lose
            // the keyboard position.
            var raw = Field.Options;
            // Option lists compare by their options' equality, so an equal list keeps its rows and
            // the open drop-down with them.
            if (!Options.Select(o => o.Option).SequenceEqual(raw))
            {
                List<WorkflowInspectorOptionViewModel> options = [];
                options.AddRange(raw.Select(o => new WorkflowInspectorOptionViewModel(
                    o,
                    AutomationId + "-" + (o.Value.Length == 0 ? "none" : o.Value),
                    Choose)));
                Options = options;
            }

            var value = Field.Text;
            // An unset field selects the blank option if there is one; otherwise nothing is
            // selected and a default may be implied.
            var option = value is null
                ? Options.FirstOrDefault(o => o.Value.Length == 0)
                : Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal));

            // An unset field with a documented default reads as that, and says so, so it does not look unconfigured.
            var implied = option is null ? DefaultValue() : null;
            foreach (var candidate in Options)
            {
                candidate.IsSelected = ReferenceEquals(candidate, option);
                candidate.IsImplied = implied is not null && string.Equals(candidate.Value, implied, StringComparison.Ordinal);
            }

            // The placeholder prefers the implied option's label, then the field's placeholder,
            // then the raw default value.
            Placeholder = implied is not null
                ? Options.FirstOrDefault(o => o.IsImplied)?.Label ?? Field.Placeholder ?? implied
                : Field.Placeholder;

            // The change is raised only when the matched option differs, and while _updating is
            // set so the setter ignores the echo.
            if (!ReferenceEquals(option, _selected))
            {
                _selected = option;
                OnPropertyChanged(nameof(SelectedOption));
            }
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// The value a field with none takes, when one is documented.
    /// </summary>
    private string? DefaultValue()
    {
        // An empty default counts as none.
        if (Field.Default is { Length: > 0 } documented)
        {
            return documented;
        }

        // Otherwise the placeholder may name one of the options, by its value or its label.
        return Field.Placeholder is { } placeholder
            ? Field.Options.FirstOrDefault(o => o.Value == placeholder || o.Label == placeholder)?.Value
            : null;
    }

    // Puts the displayed choice back where the pattern is, after a pick it could not take.
    private void Reassert()
    {
        _updating = true;
        try
        {
            var chosen = _selected;
            // Raising null then the same option forces the view to reread a selection it would
            // otherwise consider unchanged.
            _selected = null;
            OnPropertyChanged(nameof(SelectedOption));
            _selected = chosen;
            OnPropertyChanged(nameof(SelectedOption));
        }
        finally
        {
            _updating = false;
        }
    }
}
