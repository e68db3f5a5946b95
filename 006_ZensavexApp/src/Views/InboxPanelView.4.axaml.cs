/*
 * Builds in code the detail block for one inbox item: a task section with an icon, a title and a
 * link showing a short sha, then an update summary, then a project card with a workspace link.
 * Most bindings read the block's own data context, but command bindings use FromPanel to reach the
 * DataContext of the enclosing InboxPanelView, so commands come from the panel while most
 * parameters come from the item. Brushes are bound through resource observables, so a change to
 * those resources after the build still applies. The task section is registered in the name scope
 * as "DetailTask".
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views
{
    public partial class InboxPanelView : UserControl
    {
        private partial class XamlClosure_24
        {
            /// <summary>
            /// Each call creates a new control tree and returns its root. The context from
            /// CreateContext is used both for the name scope and for resolving the "Brand" static
            /// resource.
            /// </summary>
            public static object Build_17(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                // Prefixes the path with "DataContext." and binds against the nearest ancestor of
                // type InboxPanelView. For example, FromPanel("OpenWorkspaceCommand") resolves to
                // that view's DataContext.OpenWorkspaceCommand, not to a property of the item.
                Binding FromPanel(string path) => new Binding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(InboxPanelView)
                    }
                };

                var root = new StackPanel { Spacing = 12 };

                var detailTask = new StackPanel { Name = "DetailTask", Spacing = 6 };
                root.Children.Add(detailTask);
                // Registration lets a lookup by the name "DetailTask" find this panel within the
                // scope this context provides.
                context.AvaloniaNameScope.Register("DetailTask", detailTask);
                // Only the task section depends on HasTaskDetail; the update summary and project
                // card below stay visible either way.
                detailTask.Bind(Visual.IsVisibleProperty, new Binding("HasTaskDetail"));

                var taskHeader = new TextBlock { Text = "TASK" };
                taskHeader.Classes.Add("section-header");
                detailTask.Children.Add(taskHeader);

                var taskRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                detailTask.Children.Add(taskRow);

                var taskIcon = new Path
                {
                    Width = 12,
                    Height = 12,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                taskRow.Children.Add(taskIcon);
                taskIcon.Bind(Path.DataProperty, new Binding("TaskIconKind"));
                // The converter is resolved once, at build time, from the resource keyed "Brand".
                // The explicit cast throws if that resource is not an IValueConverter.
                var brandConverter = (IValueConverter)new StaticResourceExtension("Brand").ProvideValue(context);
                taskIcon.Bind(Shape.FillProperty, new Binding("TaskBrand") { Converter = brandConverter });
                // The tooltip shows the raw TaskBrand value, while the fill uses the converted
                // value.
                taskIcon.Bind(ToolTip.TipProperty, new Binding("TaskBrand"));
                // When TaskIconKind is null, the icon is hidden, so an empty path does not reserve
                // its 12-pixel slot plus the 6 of row spacing.
                taskIcon.Bind(Visual.IsVisibleProperty, new Binding("TaskIconKind") { Converter = ObjectConverters.IsNotNull });

                var taskTitle = new TextBlock
                {
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center
                };
                taskRow.Children.Add(taskTitle);
                taskTitle.Bind(TextBlock.TextProperty, new Binding("TaskTitle"));
                taskTitle.Bind(TextBlock.ForegroundProperty, taskTitle.GetResourceObservable("TextSecondaryBrush"));

                var openTaskButton = new Button { VerticalAlignment = VerticalAlignment.Center };
                openTaskButton.Classes.Add("link");
                taskRow.Children.Add(openTaskButton);
                // The tooltip and the command parameter both bind TaskOpenPath, so hovering shows
                // exactly the path the command receives.
                openTaskButton.Bind(ToolTip.TipProperty, new Binding("TaskOpenPath"));
                // The command comes from the panel, while the parameter on the next line comes
                // from the item.
                openTaskButton.Bind(Button.CommandProperty, FromPanel("OpenTaskPathCommand"));
                openTaskButton.Bind(Button.CommandParameterProperty, new Binding("TaskOpenPath"));

                var openTaskContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                openTaskButton.Content = openTaskContent;

                var taskSha = new TextBlock { FontSize = 12 };
                taskSha.Classes.Add("mono");
                taskSha.Classes.Add("secondary");
                openTaskContent.Children.Add(taskSha);
                taskSha.Bind(TextBlock.TextProperty, new Binding("TaskShaShort"));

                var externalIcon = new LucideIcon
                {
                    Kind = LucideIconKind.ExternalLink,
                    Size = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                openTaskContent.Children.Add(externalIcon);
                externalIcon.Bind(LucideIcon.ForegroundProperty, externalIcon.GetResourceObservable("TextFaintBrush"));

                var updateHeader = new TextBlock { Text = "UPDATE" };
                updateHeader.Classes.Add("section-header");
                root.Children.Add(updateHeader);

                var updateSummary = new TextBlock
                {
                    FontSize = 13.5,
                    LineHeight = 21,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, -6, 0, 0)
                };
                root.Children.Add(updateSummary);
                updateSummary.Bind(TextBlock.TextProperty, new Binding("TaskUpdateSummary"));
                updateSummary.Bind(TextBlock.ForegroundProperty, updateSummary.GetResourceObservable("TextPrimaryBrush"));

                var projectCard = new Border { HorizontalAlignment = HorizontalAlignment.Left };
                projectCard.Classes.Add("entity-card");
                root.Children.Add(projectCard);

                var projectRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                projectCard.Child = projectRow;

                var prompt = new TextBlock
                {
                    FontSize = 12,
                    Text = ">_",
                    VerticalAlignment = VerticalAlignment.Center
                };
                prompt.Classes.Add("mono");
                prompt.Classes.Add("faint");
                projectRow.Children.Add(prompt);

                var projectLabel = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                projectLabel.Classes.Add("mono");
                projectLabel.Classes.Add("secondary");
                projectRow.Children.Add(projectLabel);
                projectLabel.Bind(TextBlock.TextProperty, new Binding("ProjectPillLabel"));

                var openWorkspaceButton = new Button
                {
                    Content = "Open workspace →",
                    VerticalAlignment = VerticalAlignment.Center
                };
                openWorkspaceButton.Classes.Add("link");
                projectRow.Children.Add(openWorkspaceButton);
                // Unlike the task link, both the command and its parameter come from the panel.
                // SelectedWorkspace is read from the panel's DataContext, not from the item.
                openWorkspaceButton.Bind(Button.CommandProperty, FromPanel("OpenWorkspaceCommand"));
                openWorkspaceButton.Bind(Button.CommandParameterProperty, FromPanel("SelectedWorkspace"));

                // The caller receives the outer StackPanel; the task section, update summary and
                // project card are its three visible parts, in that order.
                return root;
            }
        }
    }
}
