using Zensavex.App.ViewModels;
using Lucide.Avalonia;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// The one thing an <see cref="UiExceptionVerdict.Recover"/> verdict shows the user.
/// </summary>
internal sealed class UiExceptionNotice
{
    private readonly IDialogService _dialogs;
    private readonly Func<Task> _openReport;
    private readonly UiExceptionRecoveryPolicy _policy;
    private readonly Func<ILogger> _log;
    private readonly Func<bool> _held;

    public UiExceptionNotice(IDialogService dialogs, Func<Task> openReport, UiExceptionRecoveryPolicy policy,
        Func<ILogger> log, Func<bool>? held = null)
    {
        _dialogs = dialogs;
        _openReport = openReport;
        _policy = policy;
        _log = log;
        // Without a hold predicate, nothing is treated as holding the shell.
        _held = held ?? (() => false);
    }

    /// <summary>
    /// Shows the notice, or quietly shows nothing:
    /// <list type="bullet">
    /// <item><description>no dialog owner yet,</description></item>
    /// <item><description>another dialog already open (and the dialog service would have dropped it anyway),</description></item>
    /// <item><description>a break or the getting-started overlay up — see <see cref="MainWindowViewModel.IsHoldingTheShell"/> for why neither
    /// may be interrupted,</description></item>
    /// <item><description>the per-interval noticing cap.</description></item>
    /// </list>
    /// Returns true iff the notice is displayed, so the caller knows whether a second notice may follow; a suppressed notice is neither shown nor counted.
    /// </summary>
    public async Task<bool> ShowAsync()
    {
        // This whole method runs on the very dispatcher turn that just faulted: an inner failure must NOT propagate into the unobserved-task path and feed
        // the policy a second opinion about the same event.
        try
        {
            // The checks run in this order so the notice cap is claimed last; a notice skipped for
            // any earlier reason does not use up the interval.
            if (!_dialogs.HasOwner)
            {
                return false;
            }
            if (_dialogs.IsModalOpen)
            {
                _log().Information("The internal-error notice was not shown: another dialog is open");
                return false;
            }
            if (_held())
            {
                _log().Information("The internal-error notice was not shown: a break or the getting-started overlay is up");
                return false;
            }
            if (!_policy.TryClaimNotice())
            {
                return false;
            }

            // The dialog returns true when the confirm button, "Report a problem", is pressed; the
            // notice counts as shown either way.
            if (await _dialogs.ShowDialogAsync<bool>(Build()))
            {
                await _openReport();
            }
            return true;
        }
        catch (Exception error)
        {
            // Logging is guarded as well, so even a failing logger cannot let the exception escape
            // this handler.
            try
            {
                _log().Warning(error, "The internal-error notice could not be shown");
            }
            catch
            {
                // Logging failed while reporting a failure; nothing more can be done.
            }
            return false;
        }
    }

    internal static ConfirmDialogViewModel Build() => new()
    {
        WindowTitle = "Internal error",
        Heading = "Zensavex ran into an internal error and kept running",
        Message = "What you were doing may not have finished. If something looks wrong, " +
                  AppLabels.QuitVerb.ToLowerInvariant() + " and reopen Zensavex.",
        CancelLabel = "Dismiss",
        ConfirmLabel = "Report a problem…",
        ConfirmOnEnter = false,
        Facts =
        {
            new ConfirmFact(NavTone.Blue, LucideIconKind.ShieldCheck,
                "Nothing is sent unless you click Send report"),
        },
    };
}
