namespace Zensavex.Application.Dto;

/// <summary>Read model for the Git Credentials Settings page.</summary>
public sealed record GitCredentialOverview(
    string CredentialHelper,
    string SshKeyPath,
    IReadOnlyList<HttpsRemoteCredential> HttpsRemotes);

/// <summary>One HTTPS remote in the Git Credentials UI.</summary>
public sealed record HttpsRemoteCredential(
    string Host,
    string SampleUrl,
    int RemoteCount,
    bool HasStoredPat);
