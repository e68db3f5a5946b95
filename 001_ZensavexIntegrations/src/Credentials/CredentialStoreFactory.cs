using Microsoft.Extensions.Logging;
using Zensavex.Domain;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Credentials;

/// <summary>
/// Builds the credential store this OS gets. The first commit carries no Windows Credential Manager
/// or Keychain store class (only the Keychain interop under Credentials/Interop), so every OS gets
/// the file store, under <c>secrets/credentials</c> of the data root (<c>ZENSAVEX_DATA_DIR</c> when set).
/// </summary>
public static class CredentialStoreFactory
{
    public static ICredentialStore Create(ILoggerFactory? loggerFactory)
    {
        var dataRoot = Environment.GetEnvironmentVariable("ZENSAVEX_DATA_DIR");
        if (string.IsNullOrWhiteSpace(dataRoot)) dataRoot = PlatformPaths.GetDefaultDataRoot();
        return new FileCredentialStore(
            Path.Combine(dataRoot, "secrets", "credentials"),
            loggerFactory?.CreateLogger(typeof(FileCredentialStore).FullName!));
    }
}
