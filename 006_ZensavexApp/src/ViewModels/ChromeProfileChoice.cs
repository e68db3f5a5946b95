namespace Zensavex.App.ViewModels;

/// <summary>
/// One choice in the list of Chrome profiles to put Claude in Chrome on.
/// </summary>
public sealed class ChromeProfileChoice
{
    /// <summary>The label of the choice for a new profile.</summary>
    public const string NewProfileLabel = "New Chrome profile (recommended)";

    /// <summary>
    /// Pass null as the directory for the new-profile choice; IsNew depends on it.
    /// </summary>
    public ChromeProfileChoice(string? directory, string label)
    {
        Directory = directory;
        Label = label;
    }

    /// <summary>The Chrome directory, or <c>null</c> for a new profile.</summary>
    public string? Directory { get; }

    /// <summary>The text shown for this choice.</summary>
    public string Label { get; }

    public bool IsNew => Directory == null;

    /// <summary>
    /// Lets a list with no item template show the label.
    /// </summary>
    public override string ToString() => Label;
}
