/*
 * Defines an exception that carries a string code beside its message, and an immutable positional
 * record bundling expected identifiers, an expiry and a current time.
 */
namespace Zensavex.Application.Services.Automation.Triggers;

public sealed class TriggerEnvelopeException : Exception
{
    public string Code { get; }

    public TriggerEnvelopeException(string code, string message) : base(message) => Code = code;
}

/// <summary>
/// Now is carried as a value, so the caller supplies the time alongside OpExpiresAt.
/// </summary>
public sealed record TriggerEnvelopeExpectation(
    string Issuer,
    string Kid,
    string TriggerId,
    string DeliveryId,
    DateTimeOffset OpExpiresAt,
    DateTimeOffset Now);
