/*
 * Builds the sidebar from a MainWindowViewModel whenever the DataContext changes: it refills the
 * workspace list from the view model's Workspaces using the WorkspaceItemTemplate resource, then
 * sets the header text and the project-mode icon. Button clicks and pointer hover are forwarded to
 * the view model, and mouse-wheel events are stopped here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Styling;
using Zensavex.App.ViewModels;
using Zensavex.App.Views.LeftRail;

namespace Zensavex.App.Views;

/// <summary>
/// Sidebar panel with workspaces list.
/// </summary>
public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
        // All three refreshes run only from this event, so they reflect the view model as it is
        // when it is assigned.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        PopulateWorkspaces();
        UpdateHeaderText();
        UpdateProjectToggleIcon();
    }

    private void PopulateWorkspaces()
    {
        var panel = this.FindControl<StackPanel>("WorkspacesListPanel");
        if (panel == null || DataContext is not MainWindowViewModel vm) return;

        // Clearing first keeps a repeated DataContext change from duplicating items.
        panel.Children.Clear();

        // If the resource is missing or is not an IDataTemplate, template is null and the panel
        // stays empty.
        var template = Resources["WorkspaceItemTemplate"] as IDataTemplate;

        foreach (var ws in vm.Workspaces)
        {
            var control = template?.Build(ws);
            if (control != null)
            {
                panel.Children.Add(control);
            }
        }
    }

    private void UpdateHeaderText()
    {
        var block = this.FindControl<TextBlock>("SidebarHeaderTextBlock");
        if (block == null) return;

        // Without the view model, the header falls back to the same "Zensavex" text set in XAML.
        block.Text = DataContext is MainWindowViewModel vm
            ? vm.ActiveProjectModeLabel
            : "Zensavex";
    }

    private void UpdateProjectToggleIcon()
    {
        // The icon changes only when the button's content is a Lucide icon and a view model is
        // present; otherwise it keeps its current kind.
        if (this.FindControl<Button>("ProjectToggleButton") is not { Content: Lucide.Avalonia.Lucide icon } ||
            DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        icon.Kind = vm.ActiveProjectModeIconKind;
    }

    private void OnProjectToggleButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clicks are ignored without a MainWindowViewModel.
        if (DataContext is MainWindowViewModel vm)
            vm.ToggleProjectModeCommand.Execute(null);
    }

    private void OnMainContentPointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Paired with the exit handler below, the flag is true only while the pointer is over the
        // main content.
        if (DataContext is MainWindowViewModel vm)
            vm.IsMainContentSidebarHoverActive = true;
    }

    private void OnMainContentPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.IsMainContentSidebarHoverActive = false;
    }

    private void OnScrollViewerPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        // Mark as handled so the parent window doesn't intercept it for history navigation
        e.Handled = true;
    }
}
