namespace Zensavex.Application.Services;

/// <summary>
/// Presents a single-select file picker. Cancellation returns null. Platform implementation
/// per-OS. Title labels the picker window.
/// </summary>
/// <remarks>
/// The typed overload accepts a free-text extension name plus a list of patterns
/// (e.g. <c>"SSH key"</c> + <c>[".pem", "id_rsa", ...]</c>) so consumers can offer
/// kind-specific filters without enumerating every possible extension. The untyped
/// overload is a convenience for "any file" pickers.
/// </remarks>
public interface IFilePicker
{
    /// <summary>
    /// The "any file" overload; no filter is applied.
    /// </summary>
    Task<string?> PickFileAsync(
        string title,
        string? suggestedDirectory = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Patterns may be extensions or whole file names, as in the "id_rsa" example, so they are not
    /// all of the form "*.ext".
    /// </summary>
    Task<string?> PickFileAsync(
        string title,
        string typeName,
        IReadOnlyList<string> patterns,
        string? suggestedDirectory = null,
        CancellationToken cancellationToken = default);

    /// <summary>Multi-select file picker. Cancellation returns an empty list.</summary>
    Task<IReadOnlyList<string>> PickFilesAsync(
        string title,
        string? suggestedDirectory = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Save-file dialog: pick a destination path (not an existing file). Cancellation returns null.
    /// <paramref name="suggestedName"/> prefills the filename field.
    /// </summary>
    Task<string?> PickSaveFileAsync(
        string title,
        string? suggestedName,
        CancellationToken cancellationToken = default);
}
