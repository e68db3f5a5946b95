namespace Zensavex.Application.Services.CodeHosts;

/// <summary>The URL scheme a repository is cloned over.</summary>
public enum CloneTransport
{
    Https,
    Ssh
}
