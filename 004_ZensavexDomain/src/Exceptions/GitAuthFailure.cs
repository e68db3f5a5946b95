namespace Zensavex.Domain.Exceptions;

public enum GitAuthFailure
{
    /// <summary>
    /// The stored secret was refused. The caller should point at re-signing
    /// in rather than at anything it did.
    /// </summary>
    SignIn = 0,

    /// <summary>
    /// Refused, and the confirm round did not change the answer. The grant is
    /// not the authority on whether its own scopes are enough.
    /// </summary>
    Denied = 1
}
