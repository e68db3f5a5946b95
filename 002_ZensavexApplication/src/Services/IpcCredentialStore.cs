/*
 * Reads secrets through IPC to the GUI process and refuses writes. GetAsync checks that the
 * process is running, sends "credentials.get" with the key, and maps the reply. SetAsync and
 * DeleteAsync validate their arguments, then always throw the NotSupported exception built by
 * Unsupported.
 */
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads credentials from the running Zensavex over the local IPC. Writing and deleting
/// are not supported here.
/// </summary>
public sealed class IpcCredentialStore(IGuiClient gui) : ICredentialStore
{
    public Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(secret);
        // Arguments are checked first, so a bad call fails with an argument exception rather than
        // NotSupported.
        throw Unsupported("set", key);
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        // When the GUI client reports it is not running, this fails as NotAvailable before any IPC
        // call.
        if (!await gui.EnsureRunningAsync(cancellationToken))
        {
            throw new CredentialStoreException(
                "get", key, CredentialStoreFailure.NotAvailable,
                null, Detail: "Zensavex must be running for this command: it holds the keychain entry this needs.");
        }

        try
        {
            var response = await gui.InvokeAsync<Dto.Ipc.IpcCredentialsGetResult>(
                "credentials.get", new Dto.Ipc.IpcCredentialsGetParams(key), cancellationToken);

            // A null reply is treated as the process having stopped answering mid-call.
            if (response is null)
            {
                throw new CredentialStoreException(
                    "get", key, CredentialStoreFailure.NotAvailable,
                    null, Detail: "Zensavex stopped answering while reading the credential.");
            }

            // A found entry with a null Secret yields an empty string, while a missing entry
            // yields null.
            return response.Found ? response.Secret ?? string.Empty : null;
        }
        catch (IpcRemoteException exception)
        {
            // Only the "forbidden" code maps to AccessDenied, and every other remote code becomes
            // Unknown.
            var code = exception.Error.Code == "forbidden"
                ? CredentialStoreFailure.AccessDenied
                : CredentialStoreFailure.Unknown;
            throw new CredentialStoreException("get", key, code, Detail: exception.Error.Message);
        }
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        throw Unsupported("delete", key);
    }

    private static CredentialStoreException Unsupported(string operation, string key) => new(
        operation, key, CredentialStoreFailure.NotSupported,
        Detail: "Credentials are managed in the Zensavex app; the CLI can only read them.");
}
