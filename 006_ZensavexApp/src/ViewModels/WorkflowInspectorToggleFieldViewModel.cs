using System;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A flag field, which takes one of exactly two values and writes them as "true" or "false".
/// </summary>
public sealed class WorkflowInspectorToggleFieldViewModel : WorkflowInspectorFieldViewModel
{
    private bool _checked;
    private bool _updating;

    internal WorkflowInspectorToggleFieldViewModel(
        WorkflowInspectorFieldHost host,
        WorkflowFormField field,
        bool canEdit) : base(host, field, canEdit)
    {
        _checked = CheckedOf(field);
    }

    public bool IsChecked
    {
        get => _checked;
        set
        {
            // The setter does nothing while a reassert is raising values, so those flips never
            // write.
            if (_updating || value == _checked)
            {
                return;
            }
            // A disabled toggle writes nothing and falls through to put the box back.
            if (IsEnabled)
            {
                Write(WorkflowFieldValue.Of(value ? "true" : "false"));
            }
            // A write taken by the pattern has already updated _checked through
            // OnFormFieldChanged; otherwise the click is undone.
            if (_checked != value)
            {
                Reassert();
            }
        }
    }

    // The shell draws the box beside the word, so the label does not sit above it the way it does over a control.
    public override bool IsLabelAbove => false;

    // True while the pattern spells neither value out, and the default is being shown instead - the one state a
    // flag has to report, since a default of "true" would otherwise look the same as one that is set.
    public bool IsImplied => Field.Value is null;

    protected override void OnFormFieldChanged(WorkflowFormField previous)
    {
        // IsImplied reads the pattern's raw value, which can change while the shown value does not - so it is raised
        // on every change.
        var value = CheckedOf(Field);
        // Raised before the early return, since the raw value can appear or vanish without the
        // shown state changing.
        OnPropertyChanged(nameof(IsImplied));
        if (value == _checked)
        {
            return;
        }
        _checked = value;
        OnPropertyChanged(nameof(IsChecked));
    }

    // Flips the value and back, which corrects a check box already showing a click it could not commit -
    // raising the same value again would change nothing.
    private void Reassert()
    {
        _updating = true;
        try
        {
            _checked = !_checked;
            OnPropertyChanged(nameof(IsChecked));
            _checked = !_checked;
            OnPropertyChanged(nameof(IsChecked));
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Only the exact ordinal text "true" checks the box; anything else, or no value and no
    /// default, reads as unchecked.
    /// </summary>
    private static bool CheckedOf(WorkflowFormField field)
        => string.Equals(field.Text ?? field.Default, "true", StringComparison.Ordinal);
}
