/*
 * Builds the controls for pieces of the workflow setup screen and returns each as an object. Two
 * of the builders return wrap panels with 8-pixel spacing. One builds a pill-shaped button whose
 * CSS-like classes, accessibility properties, digit badge and label are bound to a
 * WorkflowSetupItemViewModel. Another builds a bullet row that shows its data context as
 * selectable text. The two private helpers build the compiled binding paths the button uses, one
 * read from the item and one from the enclosing view's view model.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    private partial class XamlClosure_70
    {
        public static object Build_12(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            // Both spacings are set at template priority, so a local value assigned to the panel
            // later takes precedence over these defaults.
            wrapPanel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
            wrapPanel.SetValue(WrapPanel.LineSpacingProperty, 8d, BindingPriority.Template);
            return wrapPanel;
        }

        public static object Build_13(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("setup-pill");
            // The "selected" class is added while IsSelected is true and removed when it turns
            // false, so styles can highlight the chosen pill.
            button.BindClass("selected", ItemBinding(serviceProvider, "IsSelected", item => item.IsSelected), null);
            button.Bind(AutomationProperties.AutomationIdProperty, ItemBinding(serviceProvider, "AutomationIdString", item => item.AutomationIdString));
            button.Bind(AutomationProperties.NameProperty, ItemBinding(serviceProvider, "Name", item => item.Name));
            // The button's data context is the item, so the command is fetched from the enclosing
            // view's view model instead.
            button.Bind(Button.CommandProperty, SelectStatusCommandBinding(serviceProvider));
            // A compiled binding with no path binds to the data context itself, so the command
            // receives the whole item as its parameter.
            button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
            button.Content = stackPanel;

            var border = new Border();
            border.Classes.Add("kbd");
            border.Classes.Add("dim");
            border.Classes.Add("setup-digit");
            // The "has-digit" class follows HasDigit, so styles can treat the shortcut badge
            // differently when no digit is assigned.
            border.BindClass("has-digit", ItemBinding(serviceProvider, "HasDigit", item => item.HasDigit), null);
            stackPanel.Children.Add(border);

            var digitText = new TextBlock();
            digitText.Bind(TextBlock.TextProperty, ItemBinding(serviceProvider, "DigitShortcut", item => item.DigitShortcut));
            border.Child = digitText;

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, ItemBinding(serviceProvider, "Name", item => item.Name));
            nameText.VerticalAlignment = VerticalAlignment.Center;
            stackPanel.Children.Add(nameText);

            return button;
        }

        public static object Build_14(IServiceProvider serviceProvider)
        {
            var dockPanel = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 3)
            };

            var bullet = new TextBlock
            {
                Text = "\u2022",
                Margin = new Thickness(2, 0, 7, 0),
                FontSize = 12d
            };
            DockPanel.SetDock(bullet, Dock.Left);
            // A dynamic resource reference re-reads TextFaintBrush whenever the resource changes,
            // such as on a theme switch.
            bullet.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFaintBrush").ProvideValue(serviceProvider));
            dockPanel.Children.Add(bullet);

            var caption = new SelectableTextBlock();
            caption.Classes.Add("setup-cap");
            // The text binds to the row's data context itself, so each item in the list is shown
            // as the caption.
            caption.Bind(TextBlock.TextProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));
            dockPanel.Children.Add(caption);

            return dockPanel;
        }

        public static object Build_15(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            wrapPanel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
            wrapPanel.SetValue(WrapPanel.LineSpacingProperty, 8d, BindingPriority.Template);
            return wrapPanel;
        }

        private static BindingBase ItemBinding<T>(IServiceProvider serviceProvider, string name, Func<WorkflowSetupItemViewModel, T> getter)
        {
            // The property info has no setter, so the binding is read-only. The INPC accessor
            // refreshes the value when the item raises PropertyChanged. The cast throws if the
            // data context is not a WorkflowSetupItemViewModel.
            var path = new CompiledBindingPathBuilder()
                .Property(
                    new ClrPropertyInfo(name, o => getter((WorkflowSetupItemViewModel)o), null, typeof(T)),
                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
        }

        private static BindingBase SelectStatusCommandBinding(IServiceProvider serviceProvider)
        {
            // Ancestor level 0 selects the nearest WorkflowSetupView above the button. Its
            // DataContext is cast to WorkflowSetupViewModel before SelectStatusCommand is read,
            // and the command is re-read when that view model raises PropertyChanged.
            var path = new CompiledBindingPathBuilder()
                .Ancestor(typeof(WorkflowSetupView), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<WorkflowSetupViewModel>()
                .Property(
                    new ClrPropertyInfo("SelectStatusCommand", o => ((WorkflowSetupViewModel)o).SelectStatusCommand, null, typeof(ICommand)),
                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
        }
    }
}
