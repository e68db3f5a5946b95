using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.VisualTree;
using LiveMarkdown.Avalonia;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Zensavex.App.Services;

// Process-wide markdown setup: swaps the toolkit's line break and list nodes for the ones below,
// turns off the default image cache, and installs the code copy handler.
internal static class MarkdownConfiguration
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        MarkdownNode.Edit(static builder => builder
            .Unregister<LineBreakInlineNode>()
            .Register<SoftLineBreakInlineNode>()
            .Unregister<ListBlockNode>()
            .Register<TaskAwareListBlockNode>());
        // No image cache; images decode through the default bitmap decoder only.
        AsyncImageLoader.DefaultCache = null;
        AsyncImageLoader.DefaultDecoders = [DefaultBitmapDecoder.Shared];
        // The copy handler belongs to the control type, so it is installed once for the whole process.
        MarkdownCodeCopyHandler.Install();
    }
}

public sealed class SoftLineBreakInlineNode : InlineNode<LineBreakInline>
{
    private readonly Span span;

    public override Avalonia.Controls.Documents.Inline Inline => span;

    public SoftLineBreakInlineNode()
    {
        span = new Span();
        span.Classes.Add("LineBreak");
    }

    protected override bool UpdateCore(
        DocumentNode documentNode,
        LineBreakInline lineBreak,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        span.Inlines.Clear();
        // A soft break renders as a space, a hard break as a real line break.
        span.Inlines.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
        return true;
    }
}

// Wraps the toolkit's list node and tags task list items, their paragraphs and their leading
// check boxes with style classes.
public sealed class TaskAwareListBlockNode : BlockNode<ListBlock>
{
    public const string TaskListItemClass = "TaskListItem";
    public const string LeadingCheckBoxClass = "Leading";
    public const string TaskParagraphClass = "TaskParagraph";

    private readonly ListBlockNode inner = new();

    public override Control Control => inner.Control;

    protected override bool UpdateCore(
        DocumentNode documentNode,
        ListBlock listBlock,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        for (var i = 0; i < listBlock.Count; i++)
        {
            if (IsTaskItem(listBlock[i]))
            {
                // Runs before the inner update so the trimmed inlines are what the toolkit
                // renders; the casts hold because IsTaskItem checked both shapes.
                TrimSpaceAfterBox((ParagraphBlock)((ListItemBlock)listBlock[i])[0]);
            }
        }

        // On false the panel is left untagged, since its children may not match the list yet.
        if (inner.Update(documentNode, listBlock, in change, cancellationToken) == false)
        {
            return false;
        }

        // The list panel holds a marker and a content control for each item, in turn.
        var children = ((Panel)inner.Control).Children;
        // Children alternate marker, content, so item i maps to indices 2i and 2i+1; the bound
        // stops early if the panel has fewer children than the list has items.
        for (var i = 0; i < listBlock.Count && 2 * i < children.Count; i++)
        {
            var isTask = IsTaskItem(listBlock[i]);
            children[2 * i].Classes.Set(TaskListItemClass, isTask);
            if (2 * i + 1 < children.Count)
            {
                TagParagraph(children[2 * i + 1], isTask);
            }
        }

        return true;
    }

    private static bool IsTaskItem(Block item)
    {
        return item is ListItemBlock { Count: > 0 } listItem
               && listItem[0] is ParagraphBlock { Inline: { } inline }
               && inline.FirstChild is TaskList;
    }

    private static void TrimSpaceAfterBox(ParagraphBlock paragraph)
    {
        var next = paragraph.Inline?.FirstChild?.NextSibling;
        // Only a soft break right after the check box is dropped; a hard break stays as a real
        // line break.
        if (next is LineBreakInline { IsHard: false } softBreak)
        {
            next = softBreak.NextSibling;
            softBreak.Remove();
        }

        if (next is LiteralInline literal)
        {
            // Advancing Start slices the literal in place, so leading spaces before the task text
            // vanish without copying; an all-space literal ends empty.
            while (literal.Content.Length > 0 && char.IsWhiteSpace(literal.Content.CurrentChar))
            {
                literal.Content.Start++;
            }
        }
    }

    private static void TagParagraph(Control itemContent, bool isTask)
    {
        if (itemContent is not Panel panel
            || panel.Children is not { Count: > 0 } children
            || children[0] is not TextBlock paragraph)
        {
            return;
        }

        paragraph.Classes.Set(TaskParagraphClass, isTask);
        var inlines = paragraph.Inlines;
        if (inlines == null)
        {
            return;
        }

        for (var i = 0; i < inlines.Count; i++)
        {
            if (inlines[i] is InlineUIContainer { Child: CheckBox checkBox })
            {
                // Only a check box that is the first inline of a task paragraph is leading; any
                // other check box has the class cleared.
                checkBox.Classes.Set(LeadingCheckBoxClass, isTask && i == 0);
            }
        }
    }
}

// Marks a paragraph with WrappedCodeClass while one of its watched code chips wraps onto more
// than one line.
public sealed class ReadingCodeChip
{
    public const string WrappedCodeClass = "WrappedCode";

    public static readonly AttachedProperty<bool> WatchProperty =
        AvaloniaProperty.RegisterAttached<ReadingCodeChip, TextBlock, bool>("Watch", coerce: null);

    static ReadingCodeChip()
    {
        WatchProperty.Changed.AddClassHandler<TextBlock>(OnWatchChanged);
    }

    private ReadingCodeChip() { }

    public static bool GetWatch(TextBlock textBlock) => textBlock.GetValue(WatchProperty);
    public static void SetWatch(TextBlock textBlock, bool value) => textBlock.SetValue(WatchProperty, value);

    private static void OnWatchChanged(TextBlock chip, AvaloniaPropertyChangedEventArgs e)
    {
        // Always unsubscribe first so toggling Watch to true twice never attaches the handler
        // twice.
        chip.SizeChanged -= OnChipSizeChanged;
        if (e.NewValue is true)
        {
            chip.SizeChanged += OnChipSizeChanged;
        }
    }

    // SizeChanged follows a chip's own layout pass; while wrapped, the paragraph's LayoutUpdated
    // keeps judging passes that leave the chip's size unchanged.
    private static void OnChipSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is TextBlock chip && chip.FindAncestorOfType<TextBlock>() is { } paragraph)
        {
            Judge(paragraph);
        }
    }

    private static void OnParagraphLayoutUpdated(object? sender, EventArgs e)
    {
        if (sender is TextBlock paragraph)
        {
            Judge(paragraph);
        }
    }

    private static void Judge(TextBlock paragraph)
    {
        // Scans every watched chip in the paragraph, so the class stays while any one of them
        // still spans more than one line.
        var wrapped = paragraph.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => GetWatch(t) && t.TextLayout.TextLines.Count > 1);
        // Returns when the class already matches, so LayoutUpdated is subscribed once on entering
        // the wrapped state and removed once on leaving it.
        if (wrapped == paragraph.Classes.Contains(WrappedCodeClass))
        {
            return;
        }
        paragraph.Classes.Set(WrappedCodeClass, wrapped);
        if (wrapped)
        {
            paragraph.LayoutUpdated += OnParagraphLayoutUpdated;
        }
        else
        {
            paragraph.LayoutUpdated -= OnParagraphLayoutUpdated;
        }
    }
}
