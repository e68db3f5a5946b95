/*
 * Builds in code the row template and the items panel for the dialog's option menus. Each row is a
 * button whose style classes, enabled state, accessibility text and visible parts all come from
 * bindings on the option item set as its DataContext. Its command is looked up on the enclosing
 * ItemsControl's data context. Both methods return factories, so a fresh control tree is built for
 * each item or panel.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class CreateWorkspaceDialog : Window
{
    // Row template for the menus: icon, label with an optional description,
    // and an accent check mark on the selected row.
    private IDataTemplate CreateMenuRowTemplate()
    {
        // Both lambda arguments are ignored, so nothing is read from the item while building and
        // every value arrives later through bindings.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("menu-row");
            // BindClass adds or removes the style class as the bound flag changes, which lets
            // styles target selected, action, eyebrow or warning rows.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.BindClass("action", new Binding("IsAction"), null);
            button.BindClass("eyebrow", new Binding("IsEyebrow"), null);
            button.BindClass("warning", new Binding("IsWarning"), null);
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            button.Bind(AutomationProperties.HelpTextProperty, new Binding("Description"));
            // The row's own DataContext is the option item, so the command has to come from the
            // nearest ItemsControl ancestor's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.GoToCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty Binding resolves to the row's DataContext, so the command receives the
            // option item itself.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // With handledEventsToo set to false, OnMenuRowClick runs only if nothing earlier
            // marked Click as handled.
            button.AddHandler(Button.ClickEvent, OnMenuRowClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            // Three columns: the icon, the text taking the remaining width, and the check mark.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            var icon = new LucideIcon
            {
                Size = 16,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(LucideIcon.KindProperty, new Binding("Icon"));
            // When HasIcon is false the icon drops out of layout, and the Auto column collapses to
            // zero width.
            icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
            icon.Bind(LucideIcon.ForegroundProperty, new Binding("Tone")
            {
                Converter = new OptionToneBrushConverter()
            });
            grid.Children.Add(icon);

            var text = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var label = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            label.Classes.Add("menu-row-label");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            text.Children.Add(label);

            var description = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            description.Classes.Add("menu-row-description");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            // GetResourceObservable follows the resource, so the brush updates if TextMutedBrush
            // is replaced.
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextMutedBrush"));
            // Null or empty descriptions hide the block, leaving the label alone in the row.
            description.Bind(Visual.IsVisibleProperty, new Binding("Description")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            text.Children.Add(description);

            var check = new LucideIcon
            {
                Kind = LucideIconKind.Check,
                Size = 12,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(check, 2);
            check.Bind(LucideIcon.ForegroundProperty, check.GetResourceObservable("AccentBrush"));
            // The check mark shows only on the selected row and takes no space otherwise.
            check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            grid.Children.Add(check);

            return button;
        });
    }

    // Items panel that lays the options out side by side in a single row.
    private static ITemplate<Panel?> CreateSingleRowItemsPanel()
    {
        // With only Rows set, UniformGrid puts every item in one row of equal cells, so four
        // options each get a quarter of the width.
        return new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
    }
}
