/*
 * Holds three strings, a title, markdown text and a path, set once by the constructor and exposed
 * as change-notifying observable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class CommentFixSuggestionWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string markdownText;

    [ObservableProperty]
    private string suggestionPath;

    public CommentFixSuggestionWindowViewModel(string title, string markdownText, string suggestionPath)
    {
        // Writing the backing fields directly raises no change notifications, which is harmless
        // before any view binds.
        this.title = title;
        this.markdownText = markdownText;
        this.suggestionPath = suggestionPath;
    }
}
