using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

public class IntegrationAccount
{
    /// <summary>
    /// A fresh id is generated per instance, so a row loaded or assigned later overwrites this
    /// default.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public ProviderKind Provider { get; set; }

    /// <summary>User-chosen label, e.g. "Personal GitHub".</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>API root, e.g. "https://api.github.com" or "https://your-gitea/api/v1".</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Pat is the default when no auth type is set.
    /// </summary>
    public AuthType AuthType { get; set; } = AuthType.Pat;

    /// <summary>DPAPI key name — never the token itself, per the store-secrets feature's SecretStore convention.</summary>
    public string CredentialRef { get; set; } = string.Empty;

    /// <summary>Provider's stable user id, cached at connection-test time (never empty once connected).</summary>
    public string UserExternalId { get; set; } = string.Empty;

    public string? UserLogin { get; set; }

    public string? UserEmail { get; set; }

    /// <summary>JSON array of granted scope strings, cached at connection-test time.</summary>
    public string ScopesJson { get; set; } = "[]";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastVerifiedAt { get; set; }

    /// <summary>
    /// Left at the enum's default value until something assigns a status.
    /// </summary>
    public IntegrationAccountStatus Status { get; set; }
}
