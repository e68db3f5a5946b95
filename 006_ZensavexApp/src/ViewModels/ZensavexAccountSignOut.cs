using Zensavex.App.Services;
using Zensavex.Application.Services.ZensavexServer;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The outcome of one Zensavex sign-out: the server's result and the line the
/// surface shows back.
/// </summary>
/// <param name="Result">How the sign-out ended.</param>
/// <param name="Line">The terse result line for the status row.</param>
public sealed record ZensavexSignOutOutcome(ZensavexSignOutResult Result, string Line);

/// <summary>
/// Runs a Zensavex sign-out: confirms it with the open webhook work named, calls
/// the server, and names the result back.
/// </summary>
public static class ZensavexAccountSignOut
{
    /// <summary>
    /// Confirms the sign-out through <paramref name="confirm"/>, then signs out
    /// and returns the outcome, or null when the user cancelled.
    /// </summary>
    /// <param name="account">The Zensavex account service.</param>
    /// <param name="facts">The open webhook work for this sign-in, when known.</param>
    /// <param name="confirm">The confirm dialog.</param>
    /// <param name="shown">The row shown.</param>
    /// <param name="isMac">True when running on macOS.</param>
    /// <param name="cancellationToken">Stops the wait.</param>
    /// <returns>The outcome, or null when the user cancelled at the confirm.</returns>
    public static async Task<ZensavexSignOutOutcome?> RunAsync(
        IZensavexServerAccountService account,
        IZensavexAccountSignOutFacts? facts,
        IConfirmDialogService confirm,
        ZensavexServerAccountView shown,
        bool isMac,
        CancellationToken cancellationToken = default)
    {
        // Checked here, before the dialog, so a missing service fails before the user is asked
        // anything.
        ArgumentNullException.ThrowIfNull(account);

        // Nothing is signed out unless the user confirms; a cancel returns null so the caller can
        // tell it apart from any sign-out result.
        if (!await ConfirmAsync(facts, confirm, shown, isMac, cancellationToken))
            return null;

        return await SignOutAsync(account, shown, isMac, cancellationToken);
    }

    /// <summary>
    /// Reads the open webhook work for the row, then confirms in the sentence
    /// the count allows.
    /// </summary>
    public static async Task<bool> ConfirmAsync(
        IZensavexAccountSignOutFacts? facts,
        IConfirmDialogService confirm,
        ZensavexServerAccountView shown,
        bool isMac,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(shown);

        var label = ZensavexAccountPresentation.ServerLabel(shown);
        // Webhook work is only read for a signed-in row with facts supplied; any other phase, or
        // no facts, confirms with no webhook work named.
        var sign = shown.Phase == ZensavexServerAccountPhase.SignedIn && facts is not null
            ? await facts.ReadAsync(cancellationToken)
            : ZensavexSignOutFacts.None;

        // The prompt gets only the two flags, never counts, so it can say whether work is open but
        // not how much.
        var prompt = new ZensavexSignOutPrompt(label, sign.HasWebhooksHere, sign.HasActiveWebhookRuns, isMac);
        return await confirm.ConfirmZensavexSignOutAsync(prompt);
    }

    /// <summary>
    /// Calls the server sign-out and names the result back.
    /// </summary>
    public static async Task<ZensavexSignOutOutcome> SignOutAsync(
        IZensavexServerAccountService account,
        ZensavexServerAccountView shown,
        bool isMac,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(shown);

        // The sign-out names the session of the row that was confirmed, so the server can report
        // Recut when the account changed since the dialog opened.
        var result = await account.SignOutAsync(shown.SessionId, cancellationToken);
        // The label is read again from the same row, so the result line names the server the user
        // confirmed.
        return new(result, ResultLine(result, ZensavexAccountPresentation.ServerLabel(shown), isMac));
    }

    /// <summary>
    /// Picks the terse line a result gets.
    /// </summary>
    public static string ResultLine(ZensavexSignOutResult result, string serverLabel, bool isMac) => result switch
    {
        ZensavexSignOutResult.SignedOut => $"Signed out of {serverLabel}.",
        ZensavexSignOutResult.AlreadyGone => $"Signed out. {serverLabel} had already ended this sign-in.",
        ZensavexSignOutResult.SignedOutLocal =>
            $"Signed out on {ZensavexAccountCopy.ThisMachine(isMac)}. {serverLabel} may still list this sign-in on its devices page until it expires.",
        ZensavexSignOutResult.Recut => "Your Zensavex account changed meanwhile, so nothing was signed out.",
        _ => "Signed out."
    };
}
