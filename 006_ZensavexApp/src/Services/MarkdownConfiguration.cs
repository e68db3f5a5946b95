using LiveMarkdown.Avalonia;
using Markdig;

namespace Zensavex.App.Services;

/// <summary>
/// Process-wide configuration of the markdown renderer: swaps in the custom
/// line-break and list nodes, sets the image loader defaults, and installs the
/// code fence copy handler.
/// </summary>
internal static class MarkdownConfiguration
{
    /// <summary>
    /// Runs once when the module loads, ahead of any markdown view, so every document is built with
    /// the replacement nodes.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        MarkdownNode.Edit(static builder => builder
            .Unregister<LineBreakInlineNode>()
            .Register<SoftLineBreakInlineNode>()
            .Unregister<ListBlockNode>()
            .Register<TaskAwareListBlockNode>());

        // Null disables the shared image cache, so each loader decodes its image afresh.
        AsyncImageLoader.DefaultCache = null;
        AsyncImageLoader.DefaultDecoders = [DefaultBitmapDecoder.Shared];

        // Code fences: replace the upstream handler before the first render.
        MarkdownCodeCopyHandler.Install();
    }
}
