using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Zensavex.App.Controls;

/// <summary>
/// Rides inline "action" links (a <c>Button</c>) on the text's baseline.
///
/// The link does its own alignment: it measures its text's baseline on every size change and
/// records it as <c>TextBlock.BaselineOffset</c> on the button, then asks the containing panel to
/// measure again so it can line the link up with the surrounding text.
///
/// The baseline is the text block's vertical position inside the button plus the first text
/// line's baseline: a property of the control alone, so every link in a row settles on the same
/// baseline regardless of what the row holds.
/// </summary>
public sealed class InlineLink
{
    /// <summary>
    /// Attached flag that opts a <c>Button</c> into inline-link behavior. When false, no further
    /// measurement happens.
    /// </summary>
    public static readonly AttachedProperty<bool> OnBaselineProperty =
        AvaloniaProperty.RegisterAttached<InlineLink, Button, bool>("OnBaseline");

    static InlineLink()
    {
        OnBaselineProperty.Changed.AddClassHandler<Button>(OnOnBaselineChanged);
    }

    private InlineLink() { }

    /// <summary>Reads the attached flag.</summary>
    public static bool GetOnBaseline(Button link) => link.GetValue(OnBaselineProperty);

    /// <summary>Writes the attached flag that opts a button into inline-link behavior.</summary>
    public static void SetOnBaseline(Button link, bool value) => link.SetValue(OnBaselineProperty, value);

    private static void OnOnBaselineChanged(Button link, AvaloniaPropertyChangedEventArgs e)
    {
        // Detaching first keeps the handler from being attached twice when the flag is set to true
        // again.
        link.SizeChanged -= OnLinkSizeChanged;
        object? newValue = e.NewValue;
        if (newValue is bool b && b)
        {
            link.SizeChanged += OnLinkSizeChanged;
        }
    }

    /// <summary>
    /// Finds the first TextBlock inside the Button and uses its position plus its first text line's
    /// baseline as the button's baseline offset, so all links sharing a panel sit on the same
    /// baseline. Recomputes every time the button's size changes; the panel handles the actual
    /// repositioning.
    /// </summary>
    private static void OnLinkSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not Button link) return;

        var textBlock = link.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
        var textLines = textBlock?.TextLayout.TextLines;
        // A button with no TextBlock, or whose layout has no lines yet, leaves its previous
        // baseline offset in place.
        if (textBlock == null || textLines is not { Count: >= 1 }) return;
        var firstLine = textLines[0];

        // Position of the text block in the button's own coordinate space.
        var textPoint = textBlock.TranslatePoint(default, link);
        // TranslatePoint returns null when the two controls share no visual root, for example
        // before the button is attached.
        if (textPoint == null) return;
        var localY = textPoint.Value.Y;
        // The button's baseline: the text block's offset inside the button plus the first line's
        // baseline. Only a real change is written back, so layout does not loop.
        var baselinePx = localY + firstLine.Baseline;
        // Skipping writes under 0.01px stops the InvalidateMeasure below from triggering another
        // size change and another measure on every pass.
        if (baselinePx <= 0 || Math.Abs(TextBlock.GetBaselineOffset(link) - baselinePx) < 0.01) return;

        TextBlock.SetBaselineOffset(link, baselinePx);
        (link.GetVisualParent() as Layoutable)?.InvalidateMeasure();
    }
}
