namespace Zensavex.App.Services;

/// <summary>Which record replaces the draft a finished setup bound to.</summary>
public record SetupReplacement(SetupReplacementKind Kind, string? TemplateName = null)
{
    /// <summary>A record taken from history.</summary>
    public static SetupReplacement FromHistory { get; } = new(SetupReplacementKind.History);

    /// <summary>An empty record of the named template.</summary>
    public static SetupReplacement Template(string name) => new(SetupReplacementKind.Template, name);

    /// <summary>
    /// A record built from a description, carrying no template name.
    /// </summary>
    public static SetupReplacement Description { get; } = new(SetupReplacementKind.Description);
}

/// <summary>Where the record that replaces the draft comes from.</summary>
public enum SetupReplacementKind
{
    History,
    Template,
    Description
}
