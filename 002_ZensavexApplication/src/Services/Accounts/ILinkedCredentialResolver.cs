namespace Zensavex.Application.Services.Accounts;

/// <summary>Reads the credential an external tool holds for a locator (see <see cref="LinkedCredentialCache"/>).</summary>
public interface ILinkedCredentialResolver
{
    Task<LinkedCredential> ResolveAsync(LinkedCredentialLocator locator, CancellationToken cancellationToken = default);

    void ForgetCached();
}
