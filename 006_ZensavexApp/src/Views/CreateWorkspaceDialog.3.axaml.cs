using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Modal dialog for creating a new or opening an existing workspace. On
/// confirmation it sets <see cref="ChosenWorkspacesDir"/> to the absolute
/// path the caller should subsequently activate. On cancel,
/// <see cref="ChosenWorkspacesDir"/> stays null.
/// </summary>
public partial class CreateWorkspaceDialog : Window
{
    /// <summary>
    /// Absolute path of the workspace selected via the dialog. Null when
    /// the dialog is cancelled or closed without a confirmation.
    /// </summary>
    public string? ChosenWorkspacesDir { get; private set; }

    public CreateWorkspaceDialog()
    {
        InitializeComponent();
        OptionsList.ItemsSource = CreateWorkspaceDialogViewModel.BuildOptions();

        KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marked handled so Escape does not reach other handlers after closing.
            e.Handled = true;
        }
    }

    private void OnMenuRowClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: CreateWorkspaceMenuOption option }) return;
        if (!option.Enabled || option.Action is null) return;

        var appLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // The action receives the main window as owner when the app has one, and this dialog
        // otherwise.
        var owner = appLifetime?.MainWindow ?? this;
        var result = option.Action(owner);

        // Cancel closes regardless of the action's result, so ChosenWorkspacesDir stays null.
        if (option.Kind == CreateWorkspaceMenuOptionKind.Cancel)
        {
            Close();
            return;
        }

        // A null result leaves the dialog open so another row can be chosen.
        if (result is not null)
        {
            ChosenWorkspacesDir = result;
            Close();
        }
    }
}
