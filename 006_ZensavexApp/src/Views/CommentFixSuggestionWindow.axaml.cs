using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>The fix suggestion window PrCommentsWindow opens when a comment fix completes.</summary>
public partial class CommentFixSuggestionWindow : Window
{
    public CommentFixSuggestionWindow()
    {
        InitializeComponent();
    }
}
