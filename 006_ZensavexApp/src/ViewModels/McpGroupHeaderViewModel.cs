/*
 * Holds the fixed text of a group heading row placed above server rows.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>A harness/scope/source group header row.</summary>
public sealed class McpGroupHeaderViewModel
{
    public McpGroupHeaderViewModel(string text)
    {
        Text = text;
    }

    public string Text { get; }
}
