namespace Zensavex.App.Services;

/// <summary>How a catalog agent (agents.json) takes the one prompt it is started with.</summary>
public enum CatalogPromptStyle
{
    /// <summary>Typed into the agent's session once it has started.</summary>
    Typed,

    /// <summary>Passed as a positional argument, after <c>--</c> unless the entry turns that off.</summary>
    Positional,

    /// <summary>Glued to the entry's long flag, such as <c>--prompt=</c>.</summary>
    Flag,
}
