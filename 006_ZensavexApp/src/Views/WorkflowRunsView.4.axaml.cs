/*
 * Builds, in code, one row of a workflow-run list: a bordered button whose data context supplies
 * one run's fields. Clicking the row runs SelectRunCommand from the enclosing WorkflowRunsView's
 * DataContext and passes the row's own item. Badge, tile and icon colours all come from the item's
 * Tone, run through a converter resource keyed "Tone" with a parameter that picks the tint. Text
 * colours follow theme resources rather than fixed brushes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowRunsView : UserControl
{
    private partial class XamlClosure_65
    {
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var divider = new Border();
            divider.Classes.Add("workflow-run-divider");
            // The "on" class follows the bound On value, so styles can restyle the divider while
            // it is set.
            divider.BindClass("on", new Binding("On"), null);

            var row = new Button();
            divider.Child = row;
            row.Classes.Add("workflow-run-row");
            row.Bind(AutomationProperties.AutomationIdProperty, new Binding("DomId"));
            row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
            // The command sits on the view's DataContext, not on the run item, so the binding
            // climbs to the nearest WorkflowRunsView. Without the RelativeSource it would look for
            // SelectRunCommand on the item itself.
            row.Bind(Button.CommandProperty, new Binding("DataContext.SelectRunCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(WorkflowRunsView)
                }
            });
            // An empty-path binding passes the whole row item, which tells the command which run
            // was picked.
            row.Bind(Button.CommandParameterProperty, new Binding());

            var dock = new DockPanel();
            row.Content = dock;

            var arrow = new LucideIcon();
            dock.Children.Add(arrow);
            // DockPanel docks children in the order they are added. The arrow takes the far right,
            // then the time and the badge stack leftward, and the tile takes the left edge.
            DockPanel.SetDock(arrow, Dock.Right);
            arrow.Kind = LucideIconKind.CircleArrowRight;
            arrow.Size = 13;
            arrow.Margin = new Thickness(12, 0, 0, 0);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            BindResource(arrow, LucideIcon.ForegroundProperty, "TextMutedBrush");

            var time = new TextBlock();
            dock.Children.Add(time);
            DockPanel.SetDock(time, Dock.Right);
            time.Classes.Add("workflow-run-time");
            time.Bind(TextBlock.TextProperty, new Binding("StartedRelative"));

            var badge = new Border();
            dock.Children.Add(badge);
            DockPanel.SetDock(badge, Dock.Right);
            badge.Classes.Add("workflow-run-badge");
            badge.Margin = new Thickness(12, 0, 0, 0);
            // The same Tone value feeds both brushes, and only the parameter differs, so
            // background and border stay in one tint family.
            badge.Bind(Border.BackgroundProperty, ToneBinding(serviceProvider, "tint-bg"));
            badge.Bind(Border.BorderBrushProperty, ToneBinding(serviceProvider, "tint-border"));

            var label = new TextBlock();
            badge.Child = label;
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, ToneBinding(serviceProvider, "tint-text"));

            var tile = new Border();
            dock.Children.Add(tile);
            DockPanel.SetDock(tile, Dock.Left);
            tile.Classes.Add("workflow-run-tile");
            tile.Bind(Border.BackgroundProperty, ToneBinding(serviceProvider, "tint-bg"));

            var nodeIcon = new LucideIcon();
            tile.Child = nodeIcon;
            nodeIcon.Bind(LucideIcon.KindProperty, new Binding("NodeTypeIcon"));
            nodeIcon.Size = 13;
            // This call passes no parameter, unlike the tint-* calls, so the converter gets null.
            nodeIcon.Bind(LucideIcon.ForegroundProperty, ToneBinding(serviceProvider, null));

            var text = new StackPanel();
            // As the last child, the text stack fills whatever width the docked items leave,
            // because LastChildFill defaults to true.
            dock.Children.Add(text);
            text.VerticalAlignment = VerticalAlignment.Center;

            var traceId = new TextBlock();
            text.Children.Add(traceId);
            traceId.Bind(TextBlock.TextProperty, new Binding("TraceId"));
            traceId.FontSize = 13;
            traceId.LineHeight = 18;
            traceId.FontWeight = FontWeight.Medium;
            traceId.TextTrimming = TextTrimming.CharacterEllipsis;
            BindResource(traceId, TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var subLine = new TextBlock();
            text.Children.Add(subLine);
            subLine.Bind(TextBlock.TextProperty, new Binding("SubLine"));
            subLine.FontSize = 11.5;
            subLine.LineHeight = 16;
            subLine.TextTrimming = TextTrimming.CharacterEllipsis;
            BindResource(subLine, TextBlock.ForegroundProperty, "TextMutedBrush");

            // The divider is the root, so the button and all its content sit inside it.
            return divider;
        }

        /// <summary>
        /// Each call makes a fresh binding on Tone and looks up the "Tone" resource through
        /// serviceProvider. A resource that is not an IValueConverter makes the cast throw.
        /// </summary>
        private static Binding ToneBinding(IServiceProvider serviceProvider, string? parameter) => new("Tone")
        {
            Converter = (IValueConverter?)new StaticResourceExtension("Tone").ProvideValue(serviceProvider),
            ConverterParameter = parameter
        };

        /// <summary>
        /// GetResourceObservable pushes the current value and any later change, such as a theme
        /// switch, so the property tracks the resource instead of reading it once.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));
    }
}
