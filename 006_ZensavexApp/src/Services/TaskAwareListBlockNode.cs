using System.Threading;
using Avalonia.Controls;
using LiveMarkdown.Avalonia;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;

namespace Zensavex.App.Services;

/// <summary>
/// <see cref="ListBlockNode"/> that tags the item controls of task-list items
/// with <see cref="TaskListItemClass"/> so styles can space them apart.
/// </summary>
public sealed class TaskAwareListBlockNode : BlockNode<ListBlock>
{
    public const string TaskListItemClass = "TaskListItem";

    private readonly ListBlockNode inner = new();

    public override Control Control => inner.Control;

    protected override bool UpdateCore(
        DocumentNode documentNode,
        ListBlock listBlock,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        // The wrapped node builds the controls; tagging is only done when it reports a successful
        // update.
        if (inner.Update(documentNode, listBlock, in change, cancellationToken) == false)
        {
            return false;
        }

        // Item controls sit at even indexes, so item i is at child 2*i; the loop stops at
        // whichever of the two runs out first.
        var children = ((Panel)inner.Control).Children;

        for (var i = 0;
             i < listBlock.Count && 2 * i < children.Count;
             i++)
        {
            // Set rather than Add, so an item that stops being a task during live updates loses
            // the class.
            children[2 * i].Classes.Set(TaskListItemClass, IsTaskItem(listBlock[i]));
        }

        return true;
    }

    /// <summary>
    /// A task item is a list item whose first block is a paragraph whose first
    /// inline is a TaskList.
    /// </summary>
    private static bool IsTaskItem(Block item) =>
        item is ListItemBlock { Count: > 0 } listItem
        && listItem[0] is ParagraphBlock { Inline.FirstChild: TaskList };
}
