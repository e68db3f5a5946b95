namespace Zensavex.App.Services;

/// <summary>
/// Produces non-modal notifications: a message with an optional one-click action.
/// Useful next to <see cref="IConfirmDialogService"/>, which is for decisions.
/// </summary>
public interface IToastService
{
    /// <summary>Shows a toast. The action runs only if the user invokes it.</summary>
    void Show(string message, string? actionLabel = null, Action? action = null, TimeSpan? duration = null);
}
