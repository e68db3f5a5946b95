using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

/// <summary>
/// Per-folder review pane made of two halves. The master pane shows the combined file list
/// (<see cref="WorktreeDetailView"/>). The <see cref="DiffPane"/> shows the diff of whichever
/// file is currently selected.
/// </summary>
public partial class FolderSessionReviewView : UserControl
{
    /// <summary>
    /// The template builds a new WorktreeDetailView each time it is applied, so each host gets its
    /// own instance rather than sharing one control.
    /// </summary>
    private static readonly FuncTemplate<Control> FileListTemplate = new(() => new WorktreeDetailView());

    /// <summary>
    /// Same as above: each application creates a fresh DiffPane.
    /// </summary>
    private static readonly FuncTemplate<Control> DiffTemplate = new(() => new DiffPane());

    public FolderSessionReviewView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
