using Zensavex.Application.Services.ZensavexServer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// Reads the two trigger facts the sign-out confirmation names — the signed-in account's webhook
/// bindings and the held completion-callback session that would be left unanswered. The binding
/// store and the slot ledger read disk, so this whole read runs off the calling thread.
/// </summary>
public sealed class TriggerSignOutFacts : IZensavexAccountSignOutFacts
{
    private readonly IZensavexServerConnection _connection;
    private readonly TriggerBindingStore _bindings;
    private readonly TriggerCallbackObligations _obligations;
    private readonly ILogger _logger;

    /// <summary>Creates the sign-out facts reader.</summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="connection"/>, <paramref name="bindings"/>, or <paramref name="obligations"/> is <see langword="null"/>.
    /// </exception>
    public TriggerSignOutFacts(
        IZensavexServerConnection connection,
        TriggerBindingStore bindings,
        TriggerCallbackObligations obligations,
        ILogger<TriggerSignOutFacts>? logger = null)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        _obligations = obligations ?? throw new ArgumentNullException(nameof(obligations));
        // The cast makes both operands ILogger, so a missing logger falls back to the no-op
        // instance.
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public Task<ZensavexSignOutFacts> ReadAsync(CancellationToken cancellationToken = default)
        => Task.Run(Read, cancellationToken);

    /// <summary>
    /// Reads the signed-in account once and uses that snapshot for both facts, even if the standing
    /// changes mid-read.
    /// </summary>
    private ZensavexSignOutFacts Read()
    {
        var account = _connection.Standing.SignedIn;
        if (account is null)
        {
            // With no signed-in account there is nothing to lose, so both facts are reported as
            // absent.
            return ZensavexSignOutFacts.None;
        }

        // A read failure (a permissions error, a damaged file) is logged and reported as zero
        // bindings rather than thrown to the caller.
        bool hasBindings;
        try
        {
            // Matches on both issuer and account id with ordinal comparison, so the same account
            // id under another issuer does not count.
            hasBindings = _bindings.List()
                .Any(b => string.Equals(b.Issuer, account.Issuer, StringComparison.Ordinal)
                       && string.Equals(b.AccountId, account.AccountId, StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogInformation(
                "The webhook bindings could not be read for the sign-out confirmation ({Error})", ex.GetType().Name);
            hasBindings = false;
        }

        // An obligation counts only when it holds the slot for the signed-in session.
        var obligationHeld = TriggerFiles.IsAccountId(account.AccountId)
                             && _obligations.List(account.Issuer, account.AccountId)
                                 .Any(o => o.HoldsSlot && string.Equals(o.SessionId, account.SessionId, StringComparison.Ordinal));

        return new ZensavexSignOutFacts(hasBindings, obligationHeld);
    }
}
