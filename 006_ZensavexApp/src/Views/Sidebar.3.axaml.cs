/*
 * Builds the sidebar's small account avatar in code, along with a data template for account
 * status. The avatar stacks three elements in one 22-pixel panel: an initials badge when
 * HasAccount is true, a settings glyph when it is false, and a warning dot when NeedsAttention is
 * true. The property bindings use paths, so they read from the data context the panel inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views
{
    public partial class Sidebar : UserControl
    {
        private static Panel BuildAccountAvatar()
        {
            // A Panel overlays its children in the same cell, so the dot, added last, draws on top
            // of either badge.
            var panel = new Panel
            {
                Width = 22.0,
                Height = 22.0,
                VerticalAlignment = VerticalAlignment.Center
            };

            var initialsAvatar = new Border { Classes = { "avatar", "sm" } };
            panel.Children.Add(initialsAvatar);
            initialsAvatar.Bind(Visual.IsVisibleProperty, new Binding("HasAccount"));
            var initials = new TextBlock();
            initialsAvatar.Child = initials;
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

            var glyphAvatar = new Border { Classes = { "avatar", "sm", "glyph" } };
            panel.Children.Add(glyphAvatar);
            // The negated path makes the glyph and initials badges mutually exclusive.
            glyphAvatar.Bind(Visual.IsVisibleProperty, new Binding("!HasAccount"));
            glyphAvatar.Child = new LucideIcon
            {
                Kind = LucideIconKind.Settings,
                Size = 14.0
            };

            var attentionDot = new Ellipse
            {
                Classes = { "account-attention-dot" },
                Width = 8.0,
                Height = 8.0,
                Margin = new Thickness(0.0, 0.0, -2.0, -1.0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                StrokeThickness = 1.5
            };
            panel.Children.Add(attentionDot);
            // Resource observables let the dot's colors follow theme resource changes.
            attentionDot.Bind(Shape.FillProperty, attentionDot.GetResourceObservable("WarningTextBrush"));
            attentionDot.Bind(Shape.StrokeProperty, attentionDot.GetResourceObservable("ChromeBackgroundBrush"));
            attentionDot.Bind(Visual.IsVisibleProperty, new Binding("NeedsAttention"));

            return panel;
        }

        private static IDataTemplate CreateAccountStatusTemplate()
        {
            // Both lambda arguments are discarded, so every account status item gets the same
            // built content.
            return new FuncDataTemplate<ZensavexAccountStatusViewModel>((_, _) => BuildAccountStatusContent());
        }
    }
}
