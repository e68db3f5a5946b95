namespace Zensavex.Application.Dto;

/// <summary>
/// One row of a <see cref="TokenFlavorGuide"/>: a permission the user opts into for a specific
/// flavor of token, with optional hover text explaining what it's used for.
/// </summary>
public sealed record TokenPermission(string Name, string Access, string UsedFor, bool Optional = false)
{
    /// <summary>
    /// Display label combining the name and access level, for example "Contents: Read and write".
    /// When <see cref="Access"/> is empty, only the name is returned.
    /// </summary>
    public string Label => string.IsNullOrEmpty(Access) ? Name : $"{Name}: {Access}";

    /// <summary>
    /// "(optional)" when <see cref="Optional"/> is true, otherwise an empty string.
    /// </summary>
    public string OptionalNote => Optional ? " (optional)" : string.Empty;
}

/// <summary>
/// Instructions for creating a particular flavor of hosted-provider token: a title, the
/// permissions it needs and any notes about it.
/// </summary>
public sealed record TokenFlavorGuide(
    string Title,
    IReadOnlyList<TokenPermission> Permissions,
    IReadOnlyList<string> Notes);

/// <summary>
/// Provider-static snippets shown in the "create a token" help panel: one
/// <see cref="TokenFlavorGuide"/> per token flavor the provider supports, plus any notes that
/// apply to the provider as a whole (rather than a particular flavor).
/// </summary>
public sealed record ProviderTokenGuide(
    IReadOnlyList<TokenFlavorGuide> Flavors,
    IReadOnlyList<string> Notes);
