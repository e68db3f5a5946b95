namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Key-value secret storage in which a failure to read is never reported as a missing value.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Store <paramref name="secret"/> under <paramref name="key"/>. A secret that will not fit in one revealable slot is split across numbered '&lt;key&gt;#n' slots rather than refused — a refusal turned a provider's long PAT into a save error the user had done nothing to cause (ADR-0065, Track B). No caller
    /// can tell how many slots a secret took, and the chunking does not survive its own public signature: Get and Delete reconstruct
    /// it behind the seam, which is what keeps this all-or-nothing rather than a surface leftover slots could wedge (ADR-0096). A value too large for even the total budget still refuses, and overwriting with a shorter secret releases what the earlier one took.
    /// </summary>
    Task SetAsync(string key, string secret, CancellationToken cancellationToken = default);

    /// <summary>Null when absent. A failure is a failure, never a cleared value (ADR-0132).</summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deleting removes every numbered slot belonging to the key, so leftover chunks cannot rebuild
    /// an old secret.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
