/*
 * Lays out a label on the left and a control aligned to the right edge of the same row. Only the
 * first two children are measured and arranged, and a lone child fills the row. Under bounded
 * width the control is measured first, in the room left after the gap and LabelMinWidth, and the
 * label then gets what remains. When the control is a SettingsEditActionsView whose "Row" wrap
 * panel wants less width than the view itself, the view is measured again at that narrower width.
 * Arrange reuses the control's desired width, clamped to the final width.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Settings row shell. Normal width reserves the vertical dirty-action group's
/// exact footprint; constrained width wraps the same group at its desired width.
/// </summary>
public sealed class SettingsRowPanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<SettingsRowPanel, double>(nameof(Spacing), defaultValue: 16);

    public static readonly StyledProperty<double> LabelMinWidthProperty =
        AvaloniaProperty.Register<SettingsRowPanel, double>(nameof(LabelMinWidth));

    static SettingsRowPanel()
    {
        AffectsMeasure<SettingsRowPanel>(SpacingProperty, LabelMinWidthProperty);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public double LabelMinWidth
    {
        get => GetValue(LabelMinWidthProperty);
        set => SetValue(LabelMinWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children is [var label, var control, ..])
        {
            // The gap collapses to zero when either child is hidden.
            var gap = Gap(label, control);
            if (double.IsInfinity(availableSize.Width))
            {
                control.Measure(availableSize);
                label.Measure(availableSize);
                // With unbounded width, both children are measured at infinity and the row asks
                // for their sum plus the gap.
                return new Size(label.DesiredSize.Width + gap + control.DesiredSize.Width,
                    Math.Max(label.DesiredSize.Height, control.DesiredSize.Height));
            }

            // Example: width 400, gap 16 and LabelMinWidth 120 give the control up to 264. A
            // narrower row clamps this at 0.
            var controlAvailableWidth = Math.Max(0, availableSize.Width - gap - LabelMinWidth);
            control.Measure(availableSize.WithWidth(controlAvailableWidth));
            // SettingsEditActionsView owns the sharing wrap; same-pass measured
            // width is the controller decision point.
            if (control is SettingsEditActionsView editView
                && editView.FindControl<WrapPanel>("Row") is { DesiredSize.Width: > 0 } editActions
                && editActions.DesiredSize.Width < control.DesiredSize.Width - 0.5)
                control.Measure(availableSize.WithWidth(editActions.DesiredSize.Width));

            // ControlWidth returns 0 for a hidden control and otherwise caps its desired width at
            // the row width.
            var controlWidth = ControlWidth(control, availableSize.Width);
            // Example: width 400, control 180 and gap 16 leave the label 204.
            label.Measure(availableSize.WithWidth(Math.Max(0, availableSize.Width - gap - controlWidth)));
            // Under bounded width the row claims the full available width and the taller child's
            // height.
            return new Size(availableSize.Width, Math.Max(label.DesiredSize.Height, control.DesiredSize.Height));
        }

        if (Children is [var only])
            return MeasureOnly(only, availableSize);

        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children is [var label, var control, ..])
        {
            var controlWidth = ControlWidth(control, finalSize.Width);
            // The label's width is recomputed from the control's desired width, so it matches the
            // measure pass. Both children get the full row height.
            label.Arrange(new Rect(0, 0, Math.Max(0, finalSize.Width - Gap(label, control) - controlWidth), finalSize.Height));
            // The control is pinned to the right edge, and any space it leaves goes to the label.
            control.Arrange(new Rect(finalSize.Width - controlWidth, 0, controlWidth, finalSize.Height));
            return finalSize;
        }

        if (Children is [var only])
            only.Arrange(new Rect(finalSize));

        return finalSize;
    }

    private static Size MeasureOnly(Control child, Size availableSize)
    {
        child.Measure(availableSize);
        return child.DesiredSize;
    }

    private double Gap(Control label, Control control)
    {
        return label.IsVisible && control.IsVisible ? Spacing : 0;
    }

    private static double ControlWidth(Control control, double width)
    {
        if (!control.IsVisible)
            return 0;
        return Math.Min(control.DesiredSize.Width, width);
    }
}
