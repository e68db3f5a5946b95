using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Zensavex.App.ViewModels;

namespace Zensavex.Platform.MacOS;

/// <summary>
/// The macOS menu bar: the application menu (set on the application before any window exists)
/// and the window's own menus, whose items run the main window's commands once <see cref="Bind"/>
/// has attached them. Items are enabled only while the window is focused and the command can run.
/// </summary>
internal sealed class MacMenuBar
{
    private readonly List<(NativeMenuItem Item, Func<MainWindowViewModel, ICommand> Command)> _bound = new();
    private MainWindowViewModel? _viewModel;
    private Func<bool> _isWindowFocused = static () => false;

    private MacMenuBar()
    {
    }

    public NativeMenu AppMenu { get; } = new();

    public NativeMenu WindowMenu { get; } = new();

    public static MacMenuBar Create()
    {
        var bar = new MacMenuBar();
        bar.AppMenu.Add(bar.Item("About Zensavex", null, vm => vm.OpenAboutCommand));
        bar.AppMenu.Add(bar.Item("Check for Updates…", null, vm => vm.CheckForUpdatesCommand));
        bar.AppMenu.Add(new NativeMenuItemSeparator());
        bar.AppMenu.Add(bar.Item("Settings…", new KeyGesture(Key.OemComma, KeyModifiers.Meta), vm => vm.OpenSettingsCommand));

        var file = new NativeMenu();
        file.Add(bar.Item("Add Repository…", new KeyGesture(Key.O, KeyModifiers.Meta), vm => vm.OpenAddRepositoryCommand));
        file.Add(bar.Item("Clone Repository…", null, vm => vm.OpenCloneCommand));
        bar.WindowMenu.Add(new NativeMenuItem("File") { Menu = file });

        var view = new NativeMenu();
        view.Add(bar.Item("Toggle Sidebar", null, vm => vm.ToggleSidebarCommand));
        bar.WindowMenu.Add(new NativeMenuItem("View") { Menu = view });

        var help = new NativeMenu();
        help.Add(bar.Item("Getting Started", null, vm => vm.OpenGettingStartedCommand));
        help.Add(bar.Item("Report a Problem…", null, vm => vm.OpenReportProblemCommand));
        bar.WindowMenu.Add(new NativeMenuItem("Help") { Menu = help });
        return bar;
    }

    /// <summary>Attaches the items to <paramref name="viewModel"/>'s commands.</summary>
    public void Bind(MainWindowViewModel viewModel, Func<bool> isWindowFocused)
    {
        _viewModel = viewModel;
        _isWindowFocused = isWindowFocused;
        foreach (var (item, command) in _bound)
        {
            item.Command = command(viewModel);
        }
        Refresh();
    }

    /// <summary>Re-reads which items can run now.</summary>
    public void Refresh()
    {
        var focused = _isWindowFocused();
        foreach (var (item, _) in _bound)
        {
            item.IsEnabled = _viewModel is not null && focused && item.Command?.CanExecute(null) != false;
        }
    }

    private NativeMenuItem Item(string header, KeyGesture? gesture, Func<MainWindowViewModel, ICommand> command)
    {
        var item = new NativeMenuItem(header) { Gesture = gesture, IsEnabled = false };
        _bound.Add((item, command));
        return item;
    }
}
