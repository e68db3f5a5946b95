namespace Zensavex.App.Services;

/// <summary>
/// The answers of the "couldn't check the first launch" prompt
/// (<c>IConfirmDialogService.ConfirmFirstLaunchCheckFailedAsync</c>); closing it answers none.
/// </summary>
public enum FirstLaunchCheckChoice
{
    TryAgain,
    StartOver,
    OpenProject,
}
