/*
 * Declares six load states of a markdown document; Empty is the default.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public enum MarkdownDocumentState
{
    Empty,
    Loading,
    Ready,
    Missing,
    TooLarge,
    Unreadable
}
