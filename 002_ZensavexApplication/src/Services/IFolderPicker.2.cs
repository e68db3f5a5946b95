namespace Zensavex.Application.Services;

/// <summary>
/// Presents a modal folder picker. Cancellation returns null. Platform implementation per-OS.
/// Title labels the picker window.
/// </summary>
public interface IFolderPicker
{
    /// <summary>
    /// Single select only; there is no multi-folder variant.
    /// </summary>
    Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default);
}
