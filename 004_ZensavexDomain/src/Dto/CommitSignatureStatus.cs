using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// One commit's signature-verification outcome, the form of one line of
/// the <c>--format=%G?</c> verdict stream. The per-result
/// <see cref="Sha"/> lets a consumer match each result to its commit.
/// </summary>
/// <param name="Sha">
/// The scanned commit.
/// </param>
/// <param name="Status">
/// The <c>%G?</c> letter: <c>G</c> (good signature), <c>B</c> (bad
/// signature), <c>U</c> (good signature with unknown validity), <c>X</c>
/// (expired signature), <c>Y</c> (expired key), <c>R</c> (revoked key),
/// <c>E</c> (signature that cannot be checked), or <c>N</c>
/// (no signature).
/// </param>
public record CommitSignatureStatus(Sha Sha, char Status);
