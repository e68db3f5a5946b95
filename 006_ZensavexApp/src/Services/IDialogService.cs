namespace Zensavex.App.Services;

/// <summary>
/// Presents ViewModels as modals or non-modal windows.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Presents a modal dialog and returns its result, or <c>default</c> if
    /// the host is unavailable, no owner is set, the dialog is already open,
    /// or the dialog was dismissed without a result.
    /// </summary>
    Task<TResult> ShowDialogAsync<TResult>(object viewModel);

    /// <summary>
    /// Presents a modal dialog that has no value result. No-op when the host
    /// is unavailable or a modal is already open.
    /// </summary>
    Task ShowDialogAsync(object viewModel);

    /// <summary>
    /// Shows a non-modal window; the dialog that triggered it stays open.
    /// No-op when the host is unavailable.
    /// </summary>
    void ShowWindow(object viewModel);

    /// <summary>Whether an owner window is available to host a modal dialog.</summary>
    bool HasOwner { get; }

    /// <summary>
    /// Whether a modal dialog is already hosted. Use <see cref="ShowWindow"/> for
    /// side windows that must stay open while another modal is active.
    /// </summary>
    bool IsModalOpen { get; }

    /// <summary>Raised immediately before a modal opens.</summary>
    event EventHandler? ModalOpening;
}
