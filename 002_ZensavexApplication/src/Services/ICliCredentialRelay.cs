namespace Zensavex.Application.Services;

/// <summary>
/// Answers a <c>zensavex credentials get</c> with the companion's own handoff.
/// Bound to the running companion by the host that owns the store, so a one-shot CLI invocation
/// never mounts the real store.
/// </summary>
public interface ICliCredentialRelay
{
	/// <summary>The requester's stdin bytes on a Present result; ownership passes with the return.</summary>
	Task<string> ReadAsync(string key, CancellationToken cancellationToken = default);
}
