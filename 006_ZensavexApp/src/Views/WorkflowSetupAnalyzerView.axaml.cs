/*
 * Loads the control's XAML markup and turns a preview button click into either a PreviewRequested
 * event or, when nothing subscribes, the bound view model's PreviewCommand.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Zensavex.App.Converters;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowSetupAnalyzerView : UserControl
{
    public WorkflowSetupAnalyzerView()
    {
        InitializeComponent(loadXaml: true);
    }

    public event EventHandler? PreviewRequested;

    private void OnPreviewClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (PreviewRequested != null)
        {
            PreviewRequested(this, EventArgs.Empty);
            // Returning here means subscribers replace the command, so the view model is not
            // called.
            return;
        }
        // Nothing happens when DataContext is another type or the command cannot run now.
        if (DataContext is ViewModels.WorkflowSetupAnalyzerViewModel vm
            && vm.PreviewCommand.CanExecute(null))
        {
            vm.PreviewCommand.Execute(null);
        }
    }
}
