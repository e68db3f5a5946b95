using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Read-only viewer for a pinned markdown document. A header shows the file name and path,
/// with buttons to reveal the file and to open it in the default app. The body goes through
/// the <see cref="LiveMarkdown.Avalonia.MarkdownRenderer"/>, and a status line stands in for
/// the rendered document when there is nothing to show.
/// </summary>
public partial class MarkdownDocumentView : UserControl
{
    /// <summary>
    /// Holds no logic of its own; all content, commands and visibility come from bindings to
    /// MarkdownDocumentViewModel set as DataContext.
    /// </summary>
    public MarkdownDocumentView()
    {
        // Must run first so the named controls from the AXAML exist before anything touches them.
        this.InitializeComponent();
    }
}
