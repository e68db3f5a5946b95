/*
 * Builds, in code, the parts a workflow run page template uses: two brush converters, a wrapping
 * items panel and one link row per item. Each factory takes a service provider so it can be called
 * like a markup extension. The link row binds to Icon, Label, AutomationId, ToolTip, OpenCommand,
 * HasBadge and Badge on the item's data context. It takes its brushes from named resources, so
 * they update when those resources change.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.Converters;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowRunPageView : UserControl
{
    private static partial class Templates
    {
        public static object BuildNavToneBrushConverter(IServiceProvider provider)
            => new NavToneBrushConverter();

        /// <summary>
        /// Unlike the nav converter, this result is whatever ProvideValue returns for the given
        /// provider, not necessarily the new instance.
        /// </summary>
        public static object BuildWorkflowNodeBrushConverter(IServiceProvider provider)
            => new WorkflowNodeBrushConverter().ProvideValue(provider);

        public static object BuildItemsPanel(IServiceProvider provider)
        {
            var panel = new WrapPanel();
            // Template priority means a local value set on the panel still wins. Items on a line
            // sit 10 apart, and wrapped lines sit 4 apart.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 10d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        public static object BuildLinkItem(IServiceProvider provider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5d
            };

            var icon = new LucideIcon();
            panel.Children.Add(icon);
            icon.Bind(LucideIcon.KindProperty, new Binding("Icon"));
            icon.Size = 11d;
            icon.VerticalAlignment = VerticalAlignment.Center;
            // The observable resolves TextMutedBrush once the icon is in the tree and again
            // whenever that resource changes.
            icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("TextMutedBrush"));

            var button = new Button();
            panel.Children.Add(button);
            button.Classes.Add("link");
            button.FontSize = 11.5;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            // The button only shows the label; clicking runs the item's OpenCommand.
            button.Bind(Button.CommandProperty, new Binding("OpenCommand"));

            var label = new TextBlock();
            button.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            // The badge is always built and only hidden when HasBadge is false, so every row has
            // the same three children.
            var badge = new Border();
            panel.Children.Add(badge);
            badge.Classes.Add("run-badge");
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BadgeSurfaceBrush"));
            badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("BadgeBorderBrush"));

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("TextDimBrush"));

            return panel;
        }
    }
}
