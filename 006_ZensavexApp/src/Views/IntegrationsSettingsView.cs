/*
 * Builds, in code, the small controls the integrations settings view uses for hiding sources and
 * task types: checkbox chips bound to a row item, and an inline editor for hiding a task type by
 * typing its name. Every binding is a path string resolved against the control's data context; the
 * type-by-name parts go through its HiddenTaskTypes object. That object's flags decide which parts
 * show, so the add button and the text editor swap places as IsTypeByNameVisible changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using Zensavex.App.ViewModels;
using Zensavex.Domain;
using Lucide.Avalonia;
using System;

namespace Zensavex.App.Views;

public partial class IntegrationsSettingsView : UserControl
{
    /// <summary>
    /// The chip is checked when the bound item's IsHidden is true, so ticking a chip marks that
    /// source as hidden.
    /// </summary>
    private static Control BuildSourceChip()
    {
        var chip = new CheckBox
        {
            Classes = { "chip" },
        };
        chip.Bind(ContentControl.ContentProperty, new Binding("DisplayName"));
        chip.Bind(CheckBox.IsCheckedProperty, new Binding("IsHidden"));
        chip.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        return chip;
    }

    /// <summary>
    /// Same as the source chip, but the data context wraps the option, so every path goes through
    /// Option.
    /// </summary>
    private static Control BuildTypeChip()
    {
        var chip = new CheckBox
        {
            Classes = { "chip" },
        };
        chip.Bind(ContentControl.ContentProperty, new Binding("Option.DisplayName"));
        chip.Bind(CheckBox.IsCheckedProperty, new Binding("Option.IsHidden"));
        chip.Bind(AutomationProperties.NameProperty, new Binding("Option.AutomationName"));
        return chip;
    }

    /// <summary>
    /// The returned Panel stacks both children in one cell; only one shows at a time because their
    /// visibility bindings are opposite.
    /// </summary>
    private static Control BuildTypeByNameEditor()
    {
        var typeByNameButton = new Button
        {
            Name = "TypeByNameButton",
            Classes = { "add-chip" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new LucideIcon
                    {
                        Kind = LucideIconKind.Plus,
                        Size = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "Type by name",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        }.WithAutomation("Hide a type by name");
        // Building the paths with nameof means renaming a store member breaks the build instead of
        // silently breaking the binding.
        typeByNameButton.Bind(Button.CommandProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.OpenTypeByNameCommand)));
        // The leading "!" negates the bound value, so this button hides while the editor is
        // visible.
        typeByNameButton.Bind(IsVisibleProperty, new Binding("!HiddenTaskTypes." + nameof(TaskTypeHiddenStore.IsTypeByNameVisible)));

        var typeByNameBox = new TextBox
        {
            Name = "TypeByNameBox",
            Classes = { "field" },
            Width = 168,
            MinHeight = 26,
            Height = 26,
            Padding = new Thickness(8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 12,
            PlaceholderText = "Type name, then Enter",
        }.WithAutomation("Task type to hide");
        typeByNameBox.Bind(TextBox.TextProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.HiddenTypeNameDraft), BindingMode.TwoWay));
        // Bound to the same flag that shows the editor, so it turns true at the moment the box
        // appears.
        typeByNameBox.Bind(TakeFocusProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.IsTypeByNameVisible)));

        var addTypeByNameButton = new Button
        {
            Content = "Add",
            Classes = { "dialog-action", "accent", "row-button" },
            Height = 26,
        };
        addTypeByNameButton.Bind(Button.CommandProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.AddTypeByNameCommand)));
        // Add is shown only while CanAddTypeByName is true, not merely while the editor is open.
        addTypeByNameButton.Bind(IsVisibleProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.CanAddTypeByName)));

        var editor = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                typeByNameBox,
                addTypeByNameButton,
            },
        };
        editor.Bind(IsVisibleProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.IsTypeByNameVisible)));
        // Passes the store's DraftGroup to the editor panel through the attached property from
        // SettingsEditActionsView.
        editor.Bind(SettingsEditActionsView.DraftGroupProperty, new Binding("HiddenTaskTypes." + nameof(TaskTypeHiddenStore.DraftGroup)));

        return new Panel
        {
            Children =
            {
                typeByNameButton,
                editor,
            },
        };
    }
}
