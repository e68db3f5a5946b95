/*
 * Shows a dialog for creating a workspace, backed by a view model that the constructor fills with
 * templates, workspace starters and a start command before making it the DataContext. The starter
 * chips are built in code. Each chip binds to its own item and sends its Starter to a command
 * found on the surrounding list's data context. A chip click copies the starter's title, template
 * name and description into the view model and flashes the starter card. Start and Cancel each
 * record a result and close the window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Workspaces;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class CreateWorkspaceDialog : Window
{
    private readonly CreateWorkspaceDialogViewModel _viewModel;
    private readonly IReadOnlyList<NotebookTemplateStarter> _starters;

    public CreateWorkspaceDialog()
    {
        InitializeComponent();

        StarterChips.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildStarterChip());
        StarterChips.ItemsPanel = new FuncTemplate<Panel?>(BuildStarterChipsPanel);

        _viewModel = new CreateWorkspaceDialogViewModel();
        // The lambda reads CanStart each time it is called, so whether Start is allowed follows
        // the view model's current state.
        _viewModel.StartCommand = new ZensavexCommand(Start, () => _viewModel.CanStart);
        _viewModel.AvailableTemplates = NotebookTemplateCatalog.RegularTemplates();
        _starters = NotebookTemplateStarterCatalog.WorkspaceStarters();
        DataContext = _viewModel;

        _viewModel.Title = string.Empty;
        Opened += OnOpened;
    }

    private static Control BuildStarterChip()
    {
        var chip = new Button();
        chip.Classes.Add("starter-chip");
        chip.BindClass("selected", new Binding("IsSelected"), null);
        chip.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        chip.Bind(ToolTip.TipProperty, new Binding("Starter.Description"));
        // A chip's DataContext is its own item, so this binding climbs to the nearest ItemsControl
        // to find ApplyStarterCommand there.
        chip.Bind(Button.CommandProperty, new Binding("DataContext.ApplyStarterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        chip.Bind(Button.CommandParameterProperty, new Binding("Starter"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        chip.Content = content;

        var checkIcon = new LucideIcon
        {
            Kind = LucideIconKind.Check,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        checkIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        content.Children.Add(checkIcon);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);

        return chip;
    }

    private static Panel BuildStarterChipsPanel()
    {
        var panel = new WrapPanel();
        // Leaves 4 px between chips and 4 px between wrapped rows.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 4d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
        return panel;
    }

    private void StarterChip_Click(object? sender, RoutedEventArgs e)
    {
        // Tag is checked first. CommandParameter, which is bound to Starter, is the fallback. A
        // click with neither is ignored.
        NotebookTemplateStarter? starter = (sender as Button)?.Tag as NotebookTemplateStarter
            ?? (sender as Button)?.CommandParameter as NotebookTemplateStarter;
        if (starter is null)
            return;

        _viewModel.Title = starter.Title;
        _viewModel.SelectedTemplateName = starter.TemplateName;
        _viewModel.Description = starter.Description;
        // Removing the class and adding it back on a later Background dispatcher pass lets the
        // flash play again even when the card already had it.
        StarterCard.Classes.Remove("flash");
        Dispatcher.UIThread.Post(() => StarterCard.Classes.Add("flash"),
            DispatcherPriority.Background);
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Puts focus on the name box and selects its text, so typing replaces it straight away.
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void Start()
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
