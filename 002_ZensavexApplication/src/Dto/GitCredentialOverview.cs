/*
 * Read-only summary of Git credential settings, SSH key path and HTTPS hosts.
 */
namespace Zensavex.Application.Dto;

public sealed record GitCredentialOverview(
    string? CredentialHelper,
    IReadOnlyList<string> CredentialHelperValues,
    string? SshKeyPath,
    IReadOnlyList<HttpsRemoteHost> HttpsHosts)
{
    /// <summary>
    /// Zero or one helper value gives false, and two or more give true.
    /// </summary>
    public bool IsCredentialHelperMultiValued => CredentialHelperValues.Count > 1;
}
