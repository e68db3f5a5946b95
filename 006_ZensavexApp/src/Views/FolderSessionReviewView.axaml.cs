/*
 * Avalonia user control whose constructor loads the layout declared in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Zensavex.Application.Services;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class FolderSessionReviewView : UserControl
{
    public FolderSessionReviewView()
    {
        // Builds the markup-defined child controls; without this call the view renders empty.
        InitializeComponent();
    }
}
