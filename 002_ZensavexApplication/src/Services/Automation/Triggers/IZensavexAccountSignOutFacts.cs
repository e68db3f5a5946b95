namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// What signing out of the Zensavex server would leave behind, for the sign-out confirmation: the account's
/// webhook bindings and a delivery's answer still owed. Implemented by the trigger receiver (TriggerSignOutFacts).
/// </summary>
public interface IZensavexAccountSignOutFacts
{
    Task<ZensavexSignOutFacts> ReadAsync(CancellationToken cancellationToken = default);
}
