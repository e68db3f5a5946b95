/*
 * Code-behind for the workflow library view: it loads the XAML, configures the CommandEditor text
 * editor, then watches for data context changes. When the context becomes a
 * WorkflowLibraryViewModel, the view subscribes to its switch requests. It handles each request by
 * changing the parent view model's module index and asking a QSynthView found in the owning
 * MainWindow to switch instrument.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using TextMateSharp.Grammars;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Workflow Library view with shell/PowerShell editing support and AvaloniaEdit syntax highlighting.
/// </summary>
public partial class WorkflowLibraryView : UserControl
{
    private static readonly FuncTemplate<Panel?> CompactListPanelTemplate =
        new(() => new StackPanel { Spacing = 1 });

    private static readonly FuncTemplate<Panel?> SecondaryListPanelTemplate =
        new(() => new StackPanel { Spacing = 1 });

    private static readonly FuncTemplate<Panel?> CardGridPanelTemplate =
        new(() => new UniformGrid { Columns = 3, ColumnSpacing = 12, RowSpacing = 12 });

    public WorkflowLibraryView()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because the editor is looked up by name in the
        // loaded XAML.
        SetupCommandEditor();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is WorkflowLibraryViewModel vm)
        {
            vm.RequestQsynthSwitch += OnRequestQsynthSwitch;
        }
    }

    private void OnRequestQsynthSwitch(object? sender, WorkflowLibraryViewModel.QsynthSwitchEventArgs e)
    {
        var workspaceVm = DataContext as WorkflowLibraryViewModel;
        var appVm = workspaceVm?.ParentViewModel;
        var window = appVm?.OwnerWindow as Zensavex.App.Views.MainWindow;
        // Both the parent view model and a MainWindow owner are required, or the request is
        // ignored.
        if (appVm != null && window != null)
        {
            appVm.SelectedModuleIndex = 3;
            var qsynthView = window.FindDescendantOfType<QSynthView>();
            qsynthView?.SwitchToInstrument(e.InstrumentId);
        }
    }

    private void SetupCommandEditor()
    {
        var commandEditor = this.FindControl<TextEditor>("CommandEditor");
        if (commandEditor != null)
        {
            // Highlighting is always picked by the .sh extension, whatever shell the command uses.
            commandEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinitionByExtension(".sh");
            commandEditor.ShowLineNumbers = true;
            commandEditor.Options.ConvertTabsToSpaces = true;
            commandEditor.Options.IndentationSize = 2;
            commandEditor.Options.EnableHyperlinks = false;
        }
    }
}
