/*
 * Builds part of the integrations settings view in code: one card that lists every task
 * automation, plus a template for account provider rows. The section binds an ItemsControl to
 * TaskAutomationRows on the data context it inherits from the view. Each item gets a freshly built
 * row whose relative bindings resolve against its TaskAutomationSettingsRow. A row binds its
 * status picker, remembered-status line and reset button to that item, and hands the item's
 * SaveState to a SettingsSaveStateView. While SaveState.IsSaving is true, the picker and the reset
 * button are disabled.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class IntegrationsSettingsView : UserControl {
    /// <summary>Builds the card that lists every task automation with
    /// its status picker.</summary>
    private static Border BuildTaskStatusSection() {
        var section = new Border { Name = "TaskStatusSection" };
        section.Classes.Add("account-panel");

        // The item template ignores both its arguments and builds a new row for each item, because
        // the row's bindings take the item from its data context.
        var rows = new ItemsControl {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 10 }),
            ItemTemplate = new FuncDataTemplate<TaskAutomationSettingsRow>((_, _) => BuildTaskStatusRow()),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("TaskAutomationRows"));
        section.Child = rows;
        return section;
    }

    /// <summary>One task automation: its label and status picker, the
    /// remembered status with a reset link, and the save state.</summary>
    private static Control BuildTaskStatusRow() {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("panel-text");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var status = new ComboBox { Width = 196 };
        // Column 1 is the Auto column of the header grid, so the picker keeps its 196 width on the
        // right while the label fills the star column.
        Grid.SetColumn(status, 1);
        status.Classes.Add("field");
        status.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusOptions"));
        status.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedStatus"));
        // Screen readers get the row label as the picker's name, because the visible label is a
        // separate TextBlock.
        status.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        // The leading "!" negates the bound value, so the picker is disabled while a save is in
        // progress.
        status.Bind(InputElement.IsEnabledProperty, new Binding("!SaveState.IsSaving"));

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        header.Children.Add(label);
        header.Children.Add(status);

        var remembered = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        remembered.Classes.Add("field-hint");
        // For example, a RememberedStatusLabel of "Done" shows "Remembered status: Done".
        remembered.Bind(TextBlock.TextProperty, new Binding("RememberedStatusLabel") { StringFormat = "Remembered status: {0}" });

        var reset = new Button { Content = "Reset" };
        reset.Classes.Add("link");
        reset.Classes.Add("strong");
        reset.Bind(Button.CommandProperty, new Binding("ResetRememberedStatusCommand"));
        reset.Bind(InputElement.IsEnabledProperty, new Binding("!SaveState.IsSaving"));
        AutomationProperties.SetName(reset, "Reset the remembered status");

        var rememberedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The whole line, Reset included, is hidden while RememberedStatus is null.
        rememberedRow.Bind(Visual.IsVisibleProperty, new Binding("RememberedStatus") { Converter = ObjectConverters.IsNotNull });
        rememberedRow.Children.Add(remembered);
        rememberedRow.Children.Add(reset);

        var saveState = new SettingsSaveStateView();
        // Binding DataContext to SaveState makes the child view's own bindings resolve against
        // that object instead of the row.
        saveState.Bind(StyledElement.DataContextProperty, new Binding("SaveState"));

        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(header);
        row.Children.Add(rememberedRow);
        row.Children.Add(saveState);
        return row;
    }

    /// <summary>Template for the account provider rows.</summary>
    private static IDataTemplate BuildAccountsProviderTemplate() =>
        new FuncDataTemplate<AccountsProviderRowViewModel>((_, _) => BuildAccountsProviderRow());
}
