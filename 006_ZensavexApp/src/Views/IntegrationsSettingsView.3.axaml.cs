/*
 * Builds parts of the integrations settings view in code: a permission row, two hint lines, and
 * the inbox filters panel with its item list and wrapping layout. Each Build method takes a
 * service provider and returns a new control tree. Build_8 passes the provider into templates that
 * call Build_9 to Build_12 when the list needs a panel or an item. Text and state come from
 * compiled bindings on the data context, and colors come from dynamic resources, so they follow
 * resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using CompiledAvaloniaXaml;
using Lucide.Avalonia;

namespace Zensavex.App.Views
{
    public partial class IntegrationsSettingsView : UserControl
    {
        private partial class XamlClosure_28
        {
            /// <summary>
            /// Wraps one property step in a compiled binding. It reads through an
            /// INotifyPropertyChanged accessor, so the target refreshes whenever the source raises
            /// a change for that property.
            /// </summary>
            private static CompiledBinding PropertyBinding(IPropertyInfo property)
            {
                return new CompiledBinding(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            /// <summary>
            /// Returns an observable of the resource found under the key from the target's position
            /// in the tree. The bound property updates if that resource is replaced later.
            /// </summary>
            private static IObservable<object?> DynamicResource(StyledElement target, string key)
            {
                return target.GetResourceObservable(key);
            }

            public static object Build_5(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                // The icon column sizes to the icon, and the text takes the remaining width, which
                // is what lets it wrap.
                grid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
                grid.ColumnSpacing = 7d;
                grid.Margin = new Thickness(0d, 1d, 0d, 1d);

                var icon = new LucideIcon();
                grid.Children.Add(icon);
                icon.Kind = LucideIconKind.Check;
                icon.Size = 11d;
                icon.Classes.Add("permission-check");
                // Adds the "optional" class while the bound value is true and removes it
                // otherwise, so styles can show optional permissions differently from required
                // ones.
                icon.BindClass("optional", PropertyBinding(XamlIlHelpers.aiya()), null);
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Margin = new Thickness(0d, 2d, 0d, 0d);

                var textBlock = new TextBlock();
                grid.Children.Add(textBlock);
                Grid.SetColumn(textBlock, 1);
                textBlock.FontSize = 11.5d;
                textBlock.TextWrapping = TextWrapping.Wrap;
                // Every run uses the secondary brush by default. Only the name run overrides it
                // with the primary brush.
                textBlock.Bind(TextBlock.ForegroundProperty, DynamicResource(textBlock, "TextSecondaryBrush"));

                var nameRun = new Run();
                nameRun.Bind(Run.TextProperty, PropertyBinding(XamlIlHelpers.aiyc()));
                nameRun.Bind(TextElement.ForegroundProperty, DynamicResource(nameRun, "TextPrimaryBrush"));
                textBlock.Inlines!.Add(nameRun);

                // The runs join with no space added: name, status, " – ", detail. Any gap between
                // name and status must come from the bound strings themselves.
                var statusRun = new Run();
                statusRun.Bind(Run.TextProperty, PropertyBinding(XamlIlHelpers.aiye()));
                textBlock.Inlines.Add(statusRun);

                var separatorRun = new Run();
                separatorRun.Text = " – ";
                textBlock.Inlines.Add(separatorRun);

                var detailRun = new Run();
                detailRun.Bind(Run.TextProperty, PropertyBinding(XamlIlHelpers.aiyh()));
                textBlock.Inlines.Add(detailRun);

                return grid;
            }

            public static object Build_6(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // An empty path binds to the data context itself, so each item is shown as its own
                // text.
                textBlock.Bind(TextBlock.TextProperty, new CompiledBinding(new CompiledBindingPathBuilder().Build()));
                textBlock.Classes.Add("field-hint");
                textBlock.Margin = new Thickness(0d, 1d, 0d, 1d);
                return textBlock;
            }

            public static object Build_7(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // Same as Build_6: the item itself becomes the hint text.
                textBlock.Bind(TextBlock.TextProperty, new CompiledBinding(new CompiledBindingPathBuilder().Build()));
                textBlock.Classes.Add("field-hint");
                textBlock.Margin = new Thickness(0d, 1d, 0d, 1d);
                return textBlock;
            }

            public static object Build_8(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Name = "InboxFiltersSection";
                border.Classes.Add("account-panel");

                var stackPanel = new StackPanel();
                border.Child = stackPanel;

                var introText = new TextBlock();
                stackPanel.Children.Add(introText);
                introText.Classes.Add("panel-text");
                introText.Text = "Hide from your Inbox. Hidden items still sync, so you can show them again any time.";

                var emptyHint = new TextBlock();
                stackPanel.Children.Add(emptyHint);
                emptyHint.Classes.Add("field-hint");
                emptyHint.Margin = new Thickness(0d, 4d, 0d, 0d);
                // The empty-state hint shows only while the bound value is true.
                emptyHint.Bind(Visual.IsVisibleProperty, PropertyBinding(XamlIlHelpers.aiyp()));
                emptyHint.Text = "No task types synced yet. Add one by name to hide it.";

                var chips = new ItemsControl();
                stackPanel.Children.Add(chips);
                chips.Bind(ItemsControl.ItemsSourceProperty, PropertyBinding(XamlIlHelpers.aiyr()));
                chips.Margin = new Thickness(0d, 9d, 0d, 0d);
                // The path reads one property from the data context, then a second from that
                // result, and negates it. The chips are disabled while that value is true. The
                // first step is the same object used as the save-state view's data context.
                chips.Bind(InputElement.IsEnabledProperty, new CompiledBinding(new CompiledBindingPathBuilder()
                    .Not()
                    .Property(XamlIlHelpers.aiyt(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(XamlIlHelpers.aelw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
                // The template builds a fresh WrapPanel for the list through Build_9.
                chips.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_9(serviceProvider));
                // Item templates are matched by item type, so each of the three chip types gets
                // its own builder.
                chips.DataTemplates.Add(new FuncDataTemplate<InboxTypeChoice>((_, _) => (Control)Build_10(serviceProvider)));
                chips.DataTemplates.Add(new FuncDataTemplate<InboxSubtaskChip>((_, _) => (Control)Build_11(serviceProvider)));
                chips.DataTemplates.Add(new FuncDataTemplate<InboxAddTypeChip>((_, _) => (Control)Build_12(serviceProvider)));

                var saveState = new SettingsSaveStateView();
                stackPanel.Children.Add(saveState);
                // Shows save state for the same object whose property locks the chips while true.
                saveState.Bind(StyledElement.DataContextProperty, PropertyBinding(XamlIlHelpers.aiyt()));
                saveState.Margin = new Thickness(0d, 8d, 0d, 0d);

                return border;
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                var wrapPanel = new WrapPanel();
                // Sets 6-pixel gaps at template priority, so a local value set on the panel would
                // take precedence.
                wrapPanel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
                wrapPanel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
                return wrapPanel;
            }
        }
    }
}
