/*
 * Builds in code the panel and item templates the setup view uses to show tags, warnings and setup
 * issues. Each is one static template shared by every view instance. Tag and warning templates
 * render plain strings, while the issue template renders a SetupIssueRow by binding its Message,
 * FriendlyCode, Button and Remedy members. Colors come from theme resources through BindResource,
 * so they follow resource changes instead of being fixed when a template runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views {
    public partial class WorkflowSetupView : UserControl {

        private static readonly ITemplate<Panel?> TagPanelTemplate = new FuncTemplate<Panel?>(() => {
            var panel = new WrapPanel();
            // Spacing is set at template priority rather than as a local value, so a local value
            // set later on the panel replaces it.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 5.0d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 5.0d, BindingPriority.Template);
            return panel;
        });

        /// <summary>
        /// A Binding with no path binds the text to the item itself, the tag string.
        /// </summary>
        private static readonly IDataTemplate TagTemplate = new FuncDataTemplate<string>((_, _) => {
            var border = new Border {
                Classes = { "setup-tag" },
            };
            BindResource(border, Border.BorderBrushProperty, "AccentBrush");
            // Long tags are cut with an ellipsis once they pass 320 pixels.
            border.Child = new TextBlock {
                [!TextBlock.TextProperty] = new Binding(),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 320.0d,
            };
            return border;
        });

        private static readonly IDataTemplate WarningTemplate = new FuncDataTemplate<string>((_, _) => {
            var dock = new DockPanel {
                Margin = new Thickness(0.0d, 0.0d, 0.0d, 3.0d),
            };

            var icon = new LucideIcon {
                Kind = LucideIconKind.TriangleAlert,
                Size = 12.0d,
                Margin = new Thickness(0.0d, 2.0d, 6.0d, 0.0d),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The icon is docked left, and the text added after it takes the remaining width.
            DockPanel.SetDock(icon, Dock.Left);
            BindResource(icon, LucideIcon.ForegroundProperty, "ToneAmberBrush");
            dock.Children.Add(icon);

            var text = new TextBlock {
                Classes = { "setup-muted" },
                [!TextBlock.TextProperty] = new Binding(),
            };
            BindResource(text, TextBlock.ForegroundProperty, "WarningTextBrush");
            dock.Children.Add(text);

            return dock;
        });

        private static readonly ITemplate<Panel?> IssuePanelTemplate = new FuncTemplate<Panel?>(() => {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 8.0d, BindingPriority.Template);
            return panel;
        });

        /// <summary>
        /// Renders one issue row as a message line, then a line with the code and button label,
        /// then either the remedy or a placeholder.
        /// </summary>
        private static readonly IDataTemplate IssueTemplate = new FuncDataTemplate<WorkflowSetupViewModel.SetupIssueRow>((_, _) => {
            var panel = new StackPanel {
                Spacing = 2.0d,
            };

            panel.Children.Add(new TextBlock {
                Classes = { "setup-body" },
                [!TextBlock.TextProperty] = new Binding("Message"),
                FontSize = 12.0d,
            });

            var codeLine = new WrapPanel {
                ItemSpacing = 6.0d,
            };
            // The code text shows only while HasCode is true, but the button label beside it is
            // always shown.
            codeLine.Children.Add(new TextBlock {
                Classes = { "setup-muted" },
                [!TextBlock.TextProperty] = new Binding("FriendlyCode"),
                [!Visual.IsVisibleProperty] = new Binding("HasCode"),
                FontSize = 11.0d,
            });
            var buttonText = new TextBlock {
                Classes = { "setup-muted" },
                [!TextBlock.TextProperty] = new Binding("Button"),
                FontSize = 11.0d,
            };
            BindResource(buttonText, TextBlock.ForegroundProperty, "TextFaintBrush");
            codeLine.Children.Add(buttonText);
            panel.Children.Add(codeLine);

            // The 2-pixel left border draws a rule beside the remedy text.
            var remedyBorder = new Border {
                BorderThickness = new Thickness(2.0d, 0.0d, 0.0d, 0.0d),
                Padding = new Thickness(7.0d, 1.0d, 0.0d, 1.0d),
                [!Visual.IsVisibleProperty] = new Binding("HasRemedy"),
            };
            BindResource(remedyBorder, Border.BorderBrushProperty, "BorderSoftBrush");
            // SelectableTextBlock lets the user select and copy the remedy text.
            var remedy = new SelectableTextBlock {
                Classes = { "setup-muted" },
                [!TextBlock.TextProperty] = new Binding("Remedy"),
            };
            BindResource(remedy, TextBlock.ForegroundProperty, "TextDimBrush");
            remedyBorder.Child = remedy;
            panel.Children.Add(remedyBorder);

            // The negated binding shows this placeholder exactly when the remedy border is hidden,
            // so only one of the two is visible.
            var noRemedy = new TextBlock {
                Classes = { "setup-muted" },
                Text = "No example",
                FontSize = 11.0d,
                [!Visual.IsVisibleProperty] = new Binding("!HasRemedy"),
            };
            BindResource(noRemedy, TextBlock.ForegroundProperty, "TextFaintBrush");
            panel.Children.Add(noRemedy);

            return panel;
        });

        /// <summary>
        /// GetResourceObservable looks the key up from the control and pushes the value again
        /// whenever the resource changes, so the bound property tracks theme updates.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key) {
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
