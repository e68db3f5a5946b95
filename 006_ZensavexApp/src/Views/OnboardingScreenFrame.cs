/*
 * Adds a footer slot to a headered content control. The template presenter named
 * PART_FooterPresenter is kept as FooterPresenter instead of going to base registration. A static
 * handler keeps the Footer value in the control's logical children whenever it changes.
 */
using Avalonia;
using Avalonia.Controls.Presenters;
using Avalonia.LogicalTree;

namespace Zensavex.App.Views;

public class OnboardingScreenFrame : Avalonia.Controls.Primitives.HeaderedContentControl
{
    protected override bool RegisterContentPresenter(ContentPresenter presenter)
    {
        // Returning true claims this presenter, so the base class never treats it as header or
        // content.
        if (presenter.Name == "PART_FooterPresenter")
        {
            FooterPresenter = presenter;
            return true;
        }

        return base.RegisterContentPresenter(presenter);
    }

    public object Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public ContentPresenter FooterPresenter
    {
        get;
        private set;
    }

    /// <summary>
    /// Removing the old value first keeps a replaced footer from staying in the logical tree;
    /// non-logical values such as strings are skipped.
    /// </summary>
    private void FooterChanged(AvaloniaPropertyChangedEventArgs e)
    {
        // Unsubscribe from the logical tree
        if (e.OldValue is ILogical oldValueAsLogical)
        {
            LogicalChildren.Remove(oldValueAsLogical);
        }

        // Subscribe to the logical tree
        if (e.NewValue is ILogical newValueAsLogical)
        {
            LogicalChildren.Add(newValueAsLogical);
        }
    }

    public static readonly StyledProperty<object> FooterProperty =
        AvaloniaProperty.Register<OnboardingScreenFrame, object>(nameof(Footer));

    static OnboardingScreenFrame()
    {
        // Registered once for the type, so every instance runs FooterChanged on each Footer
        // change.
        FooterProperty.Changed
            .AddClassHandler<OnboardingScreenFrame>((frame, e) => frame.FooterChanged(e));
    }
}
